/*
 * End-to-end tests of the main window. Each test opens LPGWindow the way the program starts and
 * answers its safety warning. It then drives menus, keys and fields through reflection and the
 * Dialogs helpers, and usually closes the window through File > Exit. The controller tests list
 * FakeController instances as adapters and raise the driver callback by hand, then watch what the
 * window sends and shows. All tests share the settings file, the adapter environment variable and
 * the static driver event; Start clears that event each time so a handler left by an earlier
 * window does not carry over.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using _BELDETEC;
using _cynoza;
using _lanbeTo;
using Xunit;

namespace _Tests
{
    public class WindowTests
    {
        /// <summary>
        /// The static event is private. Reading it shows whether a window is waiting for the
        /// driver, and invoking it makes that window react as if the driver had just arrived.
        /// </summary>
        private static readonly FieldInfo mDriverInstalledEvent =
            typeof(DriverInstalledCheck).GetField("DriverInstalledEvent", BindingFlags.NonPublic | BindingFlags.Static);

        static WindowTests()
        {
            // the window settings of the tests stay out of the user's own
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "lpg-tests"));
        }

        /// <summary>
        /// Opens the window as Program.Main does and answers the safety warning.
        /// </summary>
        private static LPGWindow Start(DialogResult pAnswer = DialogResult.Yes)
        {
            // Clears any handler left by an earlier window, so only the new window is subscribed.
            mDriverInstalledEvent.SetValue(null, null);
            var lWindow = new LPGWindow();
            lWindow.Show();
            bool lAnswered = false;
            // WaitFor pumps messages, so the Handle timer finds the warning even while it is shown
            // modally. Button looks for the button whose text is the enum name, such as "Yes". If
            // no warning shows within 5 s, the wait times out.
            Dialogs.Handle(() => FakeController.WaitFor(() => lAnswered), pForm =>
            {
                if (pForm is SafetyWarningDialog && pForm.Visible)
                {
                    Dialogs.Button(pForm, pAnswer.ToString()).PerformClick();
                    lAnswered = true;
                }
            });
            return lWindow;
        }

        // the driver appears: DriverInstalledCheck raises its event for the polling window
        private static void DriverAppears()
        {
            ((DriverInstalledCheck.DriverInstalled)mDriverInstalledEvent.GetValue(null))();
        }

        private static void Menu(Form pWindow, params string[] pPath)
        {
            // Walks the menu path by item text, each step going into the drop-down of the item
            // just found. First throws on a text that is missing, and only the last item is
            // clicked.
            ToolStripItemCollection lItems = ((Form)pWindow).MainMenuStrip.Items;
            ToolStripMenuItem lItem = null;
            foreach (string lText in pPath)
            {
                lItem = lItems.OfType<ToolStripMenuItem>().First(pItem => pItem.Text == lText);
                lItems = lItem.DropDownItems;
            }
            lItem.PerformClick();
        }

        private static void Key(LPGWindow pWindow, Keys pKeys)
        {
            // The window's key handler is private and takes the window as sender, so it is invoked
            // directly, with no focus or real key messages.
            typeof(LPGWindow).GetMethod("OnKeyDownEvent", BindingFlags.NonPublic | BindingFlags.Instance)
                             .Invoke(pWindow, new object[] { pWindow, new KeyEventArgs(pKeys) });
        }

        private static void Exit(LPGWindow pWindow)
        {
            Menu(pWindow, "File", "Exit");
            // Waits up to 5 s for disposal, so whatever the window does on closing is finished
            // before the test goes on.
            FakeController.WaitFor(() => pWindow.IsDisposed);
        }

        private static LPGDashboardPanel Dashboard(LPGWindow pWindow)
        {
            return (LPGDashboardPanel)Dialogs.Field(pWindow, "mDashboardPanel");
        }

        private static ModelValue Gauge(LPGWindow pWindow, int pKey)
        {
            // mValues maps each gauge to its rectangle; a key with no gauge makes First throw.
            var lValues = (Dictionary<ModelValue, Rectangle>)Dialogs.Field(Dashboard(pWindow), "mValues");
            return lValues.Keys.First(pValue => pValue.Key == pKey);
        }

        private static string Status(LPGWindow pWindow)
        {
            return (string)Dialogs.Field(Dashboard(pWindow), "mStatusMessage");
        }

        private static SmoothTextBox Field(LPGWindow pWindow, string pName)
        {
            // Fields are found by control Name anywhere in the window's control tree.
            return Dialogs.Find<SmoothTextBox>(pWindow, pBox => pBox.Name == pName);
        }

        // clicks the field and types the keys into the window, which hands them on to it
        private static void Type(LPGWindow pWindow, SmoothTextBox pBox, params Keys[] pKeys)
        {
            Dialogs.Click(pBox);
            foreach (Keys lKey in pKeys)
            {
                Key(pWindow, lKey);
            }
        }

        [Fact]
        public void Start_RestoresSavedWindowSettingsOrDefaults()
        {
            // Without a settings file, ReadSettings gives the defaults: 1024 by 600, normal state,
            // MetricOrImperial false and windowed.
            File.Delete(LPGWindowSettingsParser.SettingsFile);
            LPGWindowSettings lDefaults = LPGWindowSettingsParser.ReadSettings();
            Assert.Equal(new Size(1024, 600), lDefaults.WindowSize);
            Assert.Equal(FormWindowState.Normal, lDefaults.WindowState);
            Assert.False(lDefaults.MetricOrImperial);
            Assert.False(lDefaults.Fullscreen);

            LPGWindowSettingsParser.WriteSettings(new LPGWindowSettings
            {
                MetricOrImperial = true, WindowSize = new Size(900, 650), WindowLocation = new Point(30, 40)
            });
            // Start applies the saved size and location. MetricOrImperial true, which the units
            // test below shows is Imperial, puts the vacuum gauge on its alternate face.
            LPGWindow lWindow = Start();
            Assert.Equal("123\\LPG - version 1.0.0", lWindow.Text);
            Assert.Equal(new Size(900, 650), lWindow.Size);
            Assert.Equal(new Point(30, 40), lWindow.Location);
            Assert.True(((FloatValue)Gauge(lWindow, LPGDashboardPanel.KEY_VACUUM)).ShowAlternateBackground);
            Exit(lWindow);
        }

        [Fact]
        public void SafetyWarning_NoClosesTheProgramAndSavesWindowSettings()
        {
            File.Delete(LPGWindowSettingsParser.SettingsFile);
            // Answering No closes the window by itself. The settings file, deleted just before, is
            // written on the way out, and the driver event is left null.
            LPGWindow lWindow = Start(DialogResult.No);
            FakeController.WaitFor(() => lWindow.IsDisposed);
            Assert.True(File.Exists(LPGWindowSettingsParser.SettingsFile));
            Assert.Null(mDriverInstalledEvent.GetValue(null));

            // a start whose UI thread is busy for a while still warns once
            mDriverInstalledEvent.SetValue(null, null);
            lWindow = new LPGWindow();
            lWindow.Show();
            // Sleeping blocks the UI thread for 700 ms without handling messages. Pump then runs
            // 1.5 s of messages while Handle answers each warning that appears.
            Thread.Sleep(700);
            var lWarnings = new HashSet<Form>();
            Dialogs.Handle(() => FakeController.Pump(1500), pForm =>
            {
                // the newest first, as modal dialogs close
                if (pForm == Application.OpenForms.OfType<SafetyWarningDialog>().LastOrDefault(pDialog => pDialog.Visible))
                {
                    lWarnings.Add(pForm);
                    Dialogs.Button(pForm, "Yes").PerformClick();
                }
            });
            Assert.Single(lWarnings);
            Exit(lWindow);
        }

        [Fact]
        public void Units_MenuSwitchesTheFacesAndIsKeptForNextStart()
        {
            File.Delete(LPGWindowSettingsParser.SettingsFile);
            LPGWindow lWindow = Start();
            var lVacuum = (FloatValue)Gauge(lWindow, LPGDashboardPanel.KEY_VACUUM);
            Assert.False(lVacuum.ShowAlternateBackground);
            // Choosing Imperial switches the face at once, and Exit saves the choice in the
            // settings file.
            Menu(lWindow, "Settings", "Meter units", "Imperial");
            Assert.True(lVacuum.ShowAlternateBackground);
            Exit(lWindow);
            Assert.True(LPGWindowSettingsParser.ReadSettings().MetricOrImperial);
        }

        [Fact]
        public void Dashboard_TokensReachTheirGaugesAndResetToDefaults()
        {
            LPGWindow lWindow = Start();
            ModelValue lValve = Gauge(lWindow, LPGDashboardPanel.KEY_VALVE);
            ModelValue lLights = Gauge(lWindow, LPGDashboardPanel.KEY_LIGHTS);

            // as the reader thread hands them on: in pieces, separated by spaces or CR
            lWindow.OnCharacterReceived("36");
            lWindow.OnCharacterReceived("4 40");
            lWindow.OnCharacterReceived("3\r9");
            FakeController.WaitFor(() => lValve.CurrentInputValue == 100);
            Assert.Equal(3, lLights.CurrentValue);

            // a separator after fewer than 3 characters stays in the token
            lWindow.OnCharacterReceived("5 ");
            // "9" plus "5 " gives "95 ". The space arrives before a third character, so it stays
            // in the token instead of ending it.
            Assert.Equal("95 ", Dialogs.Field(lWindow, "mCurrentData"));

            // ResetModel puts the valve input and the lights back to 0.
            Dashboard(lWindow).ResetModel();
            FakeController.WaitFor(() => lValve.CurrentInputValue == 0);
            Assert.Equal(0, lLights.CurrentValue);
            Exit(lWindow);
        }

        [Fact]
        public void Dashboard_SettingsPanelPicturesAndResize()
        {
            LPGWindow lWindow = Start();
            LPGDashboardPanel lDashboard = Dashboard(lWindow);

            // The settings panel starts visible, so the first menu click hides it.
            Menu(lWindow, "Settings", "Show LPG settings");
            Assert.False(lDashboard.SettingsPanel.Visible);
            Menu(lWindow, "Settings", "Show LPG settings");
            Assert.True(lDashboard.SettingsPanel.Visible);

            // F5 switches picture drawing off and on for the gauges.
            Key(lWindow, Keys.F5);
            Assert.False(Gauge(lWindow, LPGDashboardPanel.KEY_RPM).DrawPicture);
            Key(lWindow, Keys.F5);
            Assert.True(Gauge(lWindow, LPGDashboardPanel.KEY_RPM).DrawPicture);

            // 4:3, as high as the dock panel and centred in it
            var lDock = (Panel)Dialogs.Field(lWindow, "mDockPanel");
            // The dock sets the height, and the width follows the 800 by 600 design. For example,
            // a 500 high dock would give a width of 800 x 500 / 600 = 667.
            lWindow.ClientSize = new Size(1100, 524);
            FakeController.WaitFor(() => lDashboard.Height == lDock.Height);
            float lScale = lDock.Height / 600f;
            Assert.Equal((int)Math.Round(800 * lScale), lDashboard.Width);
            Assert.Equal((lDock.Width - lDashboard.Width) / 2, lDashboard.Left);
            // the parts scale with the dashboard
            lScale = lDashboard.Width / 800f;
            Assert.Equal(new Size((int)(210 * lScale), (int)(110 * lScale)), lDashboard.SettingsPanel.Size);
            Assert.Equal(new Size((int)(240 * lScale), (int)(240 * lScale)), Gauge(lWindow, LPGDashboardPanel.KEY_RPM).Size);
            Exit(lWindow);
        }

        [Fact]
        public void Fullscreen_TogglesRestoresAndOnlyThenTheCloseButtonCloses()
        {
            File.Delete(LPGWindowSettingsParser.SettingsFile);
            LPGWindow lWindow = Start();
            // Sets a known windowed rectangle to compare with after leaving fullscreen.
            lWindow.Bounds = new Rectangle(50, 60, 900, 620);
            Rectangle lWindowed = lWindow.Bounds;
            // Takes the first CloseButton2 in the window.
            var lCloseButton = Dialogs.Find<CloseButton2>(lWindow, pButton => true);

            // F11 and Alt+Enter both enter fullscreen: no border, the full screen, and a close
            // button that shows on mouse-over; Escape leaves fullscreen.
            Key(lWindow, Keys.F11);
            Assert.Equal(FormBorderStyle.None, lWindow.FormBorderStyle);
            Assert.Equal(Screen.FromControl(lWindow).Bounds, lWindow.Bounds);
            Assert.True(lCloseButton.ShowWhenMouseOver);

            Key(lWindow, Keys.Escape);
            Assert.Equal(FormBorderStyle.Sizable, lWindow.FormBorderStyle);
            Assert.Equal(lWindowed, lWindow.Bounds);

            // windowed, the close button does nothing
            Dialogs.Click(lCloseButton);
            Assert.False(lWindow.IsDisposed);

            Key(lWindow, Keys.Alt | Keys.Enter);
            Assert.Equal(FormBorderStyle.None, lWindow.FormBorderStyle);
            Dialogs.Click(lCloseButton);
            FakeController.WaitFor(() => lWindow.IsDisposed);

            // the size from before fullscreen is kept, with fullscreen for the next start
            LPGWindowSettings lSaved = LPGWindowSettingsParser.ReadSettings();
            // Closing from fullscreen saves Fullscreen as true but keeps the windowed size, not
            // the screen size.
            Assert.True(lSaved.Fullscreen);
            Assert.Equal(lWindowed.Size, lSaved.WindowSize);

            // started in fullscreen, leaving it gives back the saved size and place
            lWindow = Start();
            Assert.Equal(FormBorderStyle.None, lWindow.FormBorderStyle);
            Key(lWindow, Keys.Escape);
            Assert.Equal(lWindowed, lWindow.Bounds);
            Exit(lWindow);
            lSaved = LPGWindowSettingsParser.ReadSettings();
            // Exit from windowed mode saves the same rectangle that was restored.
            Assert.Equal(lWindowed, new Rectangle(lSaved.WindowLocation, lSaved.WindowSize));
        }

        [Fact]
        public void About_ShowsVersionAndStartsAndStopsTheConnectionLog()
        {
            // The connection log is kept in the user's documents folder. Deleting it first lets
            // File.Exists prove that the button created it.
            string lLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "123connection.log");
            File.Delete(lLog);
            LPGWindow lWindow = Start();
            Menu(lWindow, "Help", "About");
            AboutWindow lAbout = Application.OpenForms.OfType<AboutWindow>().Single();
            Assert.NotNull(Dialogs.Find<Label>(lAbout, pLabel => pLabel.Text == "Version 1.0.0"));

            Dialogs.Button(lAbout, "Start connection log").PerformClick();
            Assert.True(File.Exists(lLog));
            Dialogs.Button(lAbout, "Stop connection log").PerformClick();
            Dialogs.Button(lAbout, "OK").PerformClick();
            Exit(lWindow);
        }

        [Fact]
        public void ReleaseNotes_ShipBesideTheProgram()
        {
            string lFolder = Path.GetDirectoryName(typeof(LPGWindow).Assembly.Location);
            // The notes are read from the folder of the program's assembly, so they must sit in
            // the build output.
            Assert.Contains("release notes", File.ReadAllText(Path.Combine(lFolder, "ReleaseNotes.txt")));
        }

        [Fact]
        public void CheckForNewVersion_ReportsANewerVersion()
        {
            using (var lListener = new HttpListener())
            {
                // versionUrl points at port 8080 of this machine
                lListener.Prefixes.Add("http://127.0.0.1:8080/");
                LPGWindow lWindow = Start();
                // Serving starts after the window is up; 99.0.0 is newer than the 1.0.0 that the
                // window's title shows.
                LanbeToTests.Serve(lListener, "99.0.0");
                List<string> lMessages = Dialogs.AnswerMessageBoxes(pShown => Menu(lWindow, "Help", "Check for New Version"), DialogResult.No);
                Assert.Contains("There is a newer version available", Assert.Single(lMessages));

                // Once the listener is stopped, the next request fails, so the check reports that
                // it could not decide.
                lListener.Stop();
                lMessages = Dialogs.AnswerMessageBoxes(pShown => Menu(lWindow, "Help", "Check for New Version"));
                Assert.Contains("Could not determine if a newer version exists", Assert.Single(lMessages));
                Exit(lWindow);
            }
        }

        [Fact]
        public void Controller_ConnectsStreamsReadsAndChangesSettingsThenExitDisconnects()
        {
            // The program's settings object is reached through reflection. debugOutput is on only
            // during Start and is reset in finally, so later tests do not inherit it.
            var lSettings = (System.Configuration.ApplicationSettingsBase)typeof(LPGWindow).Assembly
                .GetType("_BELDETEC.Properties.Settings").GetProperty("Default").GetValue(null);
            string lLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "123connection.log");
            using (var lOther = new FakeController())
            using (var lController = new FakeController())
            {
                // Two adapters are listed. After a 500 ms wait, the zero count on lOther shows
                // that only the second one was opened.
                FakeController.Plug("O1", "Other adapter", lOther, "L1", "123\\LPG", lController);
                // Going by the assertions below, the reply fields give version 1.2, 4 cylinders,
                // and valve minimum 20, default 45 and maximum 80.
                lController.Replies["\rv@\r"] = "12-4-20-45-80\r";
                lSettings["debugOutput"] = true;
                LPGWindow lWindow;
                try
                {
                    lWindow = Start();
                }
                finally
                {
                    lSettings["debugOutput"] = false;
                }

                // no driver on this system: the window polls for it
                Assert.NotNull(mDriverInstalledEvent.GetValue(null));
                // Raising the event by hand acts as the driver install, after which the window
                // connects to the listed adapter.
                DriverAppears();
                Assert.Equal("Device succesfully installed, connecting...", Status(lWindow));
                FakeController.WaitFor(() => lController.Connections == 1);
                FakeController.Pump(500);
                Assert.Equal(0, lOther.Connections);

                // "1A0 " is key 1 with hex A0 = 160, which the RPM gauge shows as 8000.
                lController.Send("1A0 ");
                FakeController.WaitFor(() => Gauge(lWindow, LPGDashboardPanel.KEY_RPM).CurrentValue == 8000);

                // quiet for 3 s: the settings are read, shown and enabled
                SmoothTextBox lCylinders = Field(lWindow, "NrCylinders TextBox");
                // The 8 s limit leaves room for the 3 s quiet period plus the read exchange.
                FakeController.WaitFor(() => lCylinders.Enabled, 8000);
                Assert.Equal(4, lCylinders.Value);
                Assert.Equal(20, Field(lWindow, "Minimum TextBox").Value);
                Assert.Equal(45, Field(lWindow, "Default TextBox").Value);
                Assert.Equal(80, Field(lWindow, "Maximum TextBox").Value);
                Assert.Equal("1.2", Dialogs.Field(Dashboard(lWindow), "mVersion"));
                FakeController.WaitFor(() => Gauge(lWindow, LPGDashboardPanel.KEY_RPM).CurrentInputValue == 0);

                // a count the controller can't take is refused by the window
                Type(lWindow, lCylinders, Keys.D5, Keys.Return);
                Assert.Equal("Number of cylinders must be 2,3,4,6 or 8", Status(lWindow));
                // The minimum handler is private, so it is invoked with 50, which is above the
                // default of 45, to reach the order check.
                typeof(SettingsPanel).GetMethod("OnMinUpdateEvent", BindingFlags.NonPublic | BindingFlags.Instance)
                                     .Invoke(Dashboard(lWindow).SettingsPanel, new object[] { 50 });
                Assert.Equal("Minimum must be less than default position", Status(lWindow));
                Assert.DoesNotContain("\rl", lController.Received);
                Assert.DoesNotContain("\rc", lController.Received);

                // a good one is written, echoed and read back
                lController.Replies["\rv@\r"] = "12-6-20-45-80\r";
                Type(lWindow, lCylinders, Keys.D6, Keys.Return);
                FakeController.WaitFor(() => Status(lWindow) == "Settings stored in the controller", 8000);
                Assert.Contains("\rc6@\r", lController.Received);
                Assert.Equal(6, lCylinders.Value);
                // The connection log records the successful read.
                Assert.Contains("Settings read succesfully: 1.2", File.ReadAllText(lLog));

                // a valve position takes all three digits of 100
                lController.Replies["\rv@\r"] = "12-6-20-45-100\r";
                SmoothTextBox lMaximum = Field(lWindow, "Maximum TextBox");
                // Any box that opened would put its text in the list, so Empty shows the window
                // took 100 without complaint.
                Assert.Empty(Dialogs.AnswerMessageBoxes(pShown => Type(lWindow, lMaximum, Keys.D1, Keys.D0, Keys.D0, Keys.Return)));
                FakeController.WaitFor(() => lController.Received.Contains("\rh100@\r") && lMaximum.Enabled, 8000);
                Assert.Equal(100, lMaximum.Value);

                // the controller is let go before the program ends
                Exit(lWindow);
                // Closed counts the end of the controller's read loop, which shows the window
                // closed its side of the connection on exit.
                FakeController.WaitFor(() => lController.Closed == 1);
            }
        }

        [Fact]
        public void Controller_FailedReadWaitsForDataAndUnplugLocksTheSettings()
        {
            using (var lController = new FakeController())
            {
                FakeController.Plug("L1", "123 LPG", lController);
                LPGWindow lWindow = Start();
                DriverAppears();
                // With no Replies set, the controller only echoes, so the settings read gets no
                // answer.
                FakeController.WaitFor(() => lController.Received.Contains("\rv@\r"), 8000);
                FakeController.Pump(5000);
                // Splitting on the read command and skipping the first piece counts how often the
                // command was sent. Exactly one in 5 s of quiet shows that a failed read is not
                // repeated while no data comes.
                Assert.Single(lController.Received.Split(new[] { "\rv@\r" }, StringSplitOptions.None).Skip(1));

                // live data again, then quiet: read once more
                lController.Send("320 ");
                lController.Replies["\rv@\r"] = "12-4-20-45-80\r";
                SmoothTextBox lCylinders = Field(lWindow, "NrCylinders TextBox");
                FakeController.WaitFor(() => lCylinders.Enabled, 8000);

                // Dropping the connection disables the settings fields and clears the dashboard's
                // connected flag.
                lController.Unplug();
                FakeController.WaitFor(() => !lCylinders.Enabled);
                Assert.False((bool)Dialogs.Field(Dashboard(lWindow), "mConnected"));
                Exit(lWindow);
            }
        }

        [Fact]
        public void LPGSettings_ReadsAndUpdatesEndingEachCommandOnce()
        {
            using (var lController = new FakeController())
            {
                FakeController.Plug("L1", "123 LPG", lController);
                lController.Replies["\rv@\r"] = "21-8-10-40-90\r";
                var lConnection = new DeviceConnection();
                Device lDevice = CynozaTests.Connect(lConnection);
                var lSettings = new LPGSettings();
                int lRead = 0, lFailed = 0, lUpdated = 0;
                lSettings.SettingsReadEvent += (pDevice, pSettings) => lRead++;
                lSettings.SettingsReadFailureEvent += (pDevice, pSettings) => lFailed++;
                lSettings.ValueUpdatedEvent += (pDevice, pSettings) => lUpdated++;

                // The read completes in the background; the wait counts the SettingsReadEvent.
                lSettings.ReadSettings(lConnection, lDevice);
                FakeController.WaitFor(() => lRead == 1);
                Assert.Equal(new object[] { "2.1", 8, 10, 40, 90 }, new object[] { lSettings.Version, lSettings.NrCylinders,
                             lSettings.MinValvePosition, lSettings.DefaultValvePosition, lSettings.MaxValvePosition });

                lSettings.UpdateMax(95);
                FakeController.WaitFor(() => lUpdated == 1);
                // EndsWith shows that the write for the maximum was the last thing sent, with
                // nothing appended after it.
                Assert.EndsWith("\rh95@\r", lController.Received);

                // silence: one failure, and an update still ends
                lController.Echo = false;
                lController.Replies.Clear();
                lSettings.ReadSettings(lConnection, lDevice);
                FakeController.WaitFor(() => lFailed == 1, 5000);
                lSettings.UpdateMin(5);
                FakeController.WaitFor(() => lUpdated == 2, 5000);
                // A further 3.5 s shows that no event fires again late: the counts stay 1, 1 and
                // 2.
                FakeController.Pump(3500);
                Assert.Equal(new[] { 1, 1, 2 }, new[] { lRead, lFailed, lUpdated });
                // Discovery is stopped and the device disconnected by hand, because no window owns
                // this connection.
                lConnection.StopDiscovering();
                lConnection.Disconnect(lDevice);
            }
        }

        [Fact]
        public void VacuumLimit_ReadFromTheControllerAndWrittenBack()
        {
            using (var lController = new FakeController())
            {
                FakeController.Plug("L1", "BELDETEC", lController);
                lController.Replies["\rv@\r"] = "12-4-20-45-80\r";
                LPGWindow lWindow = Start();
                DriverAppears();
                FakeController.WaitFor(() => Field(lWindow, "NrCylinders TextBox").Enabled, 8000);

                // no answer: the dialog says so
                string lMessage = null;
                // The click waits on the dialog, so the Handle timer answers it before Handle
                // returns.
                Dialogs.Handle(() => Menu(lWindow, "Settings", "Set manifold vacuum limit"), pForm =>
                {
                    var lDialog = pForm as AutoCloseDialog;
                    // On each tick the AutoCloseDialog forms are searched for a label starting
                    // with "No answer". Until that label appears, the dialog is left open.
                    Label lLabel = lDialog == null ? null : Dialogs.Find<Label>(lDialog, pLabel => pLabel.Text.StartsWith("No answer"));
                    if (lLabel != null)
                    {
                        lMessage = lLabel.Text;
                        Dialogs.Button(lDialog, "Cancel").PerformClick();
                    }
                });
                Assert.Equal("No answer from the controller.", lMessage);

                // Now the vacuum read gets 35. Matching the box by value 35 waits until the dialog
                // has filled it in.
                lController.Replies["\ra@\r"] = "35\r";
                Dialogs.Handle(() => Menu(lWindow, "Settings", "Set manifold vacuum limit"), pForm =>
                {
                    var lDialog = pForm as AutoCloseDialog;
                    SmoothTextBox lLimit = lDialog == null ? null : Dialogs.Find<SmoothTextBox>(lDialog, pBox => pBox.Value == 35);
                    if (lLimit != null)
                    {
                        Dialogs.Click(lLimit);
                        foreach (Keys lKey in new[] { Keys.D4, Keys.D0, Keys.Return })
                        {
                            // After the field is clicked, the keys go through the dialog's
                            // protected OnKeyDown to enter 40.
                            typeof(Form).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
                                        .Invoke(lDialog, new object[] { new KeyEventArgs(lKey) });
                        }
                        Dialogs.Button(lDialog, "OK").PerformClick();
                    }
                });
                // The write command carrying 40 shows that OK stored the new limit.
                FakeController.WaitFor(() => lController.Received.Contains("\ra40@\r"));
                Exit(lWindow);
            }
        }

        [Fact]
        public void DeviceError_ShowsAMessage()
        {
            // Finds a free port and releases it, so the listed adapter points at a port where
            // nothing listens.
            var lListener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            lListener.Start();
            int lPort = ((IPEndPoint)lListener.LocalEndpoint).Port;
            lListener.Stop();
            // Listed by port number rather than by a FakeController, so opening the device fails.
            FakeController.Plug("L1", "123 CNG", lPort);
            LPGWindow lWindow = Start();
            List<string> lMessages = Dialogs.AnswerMessageBoxes(pShown =>
            {
                DriverAppears();
                // Pumps until the error box has been answered, then 500 ms more so that a second
                // box would be caught; the Equal below proves there was only one.
                FakeController.WaitFor(() => pShown.Count == 1);
                FakeController.Pump(500);
            });
            Assert.Equal(new[] { "Failed to open device: FT_DEVICE_NOT_OPENED" }, lMessages);
            // No FakeController owns this listing, so the variable is cleared here.
            Environment.SetEnvironmentVariable(FTD2XX_NET.FTDI.DEVICES_VARIABLE, null);
            Exit(lWindow);
        }
    }
}
