/*
 * Hosts a dashboard panel inside the window, finds and connects the matching device, and switches
 * the link between streaming live data to the dashboard and reading or writing device settings.
 * The constructor restores saved window state, wires device, settings and settings-panel events,
 * and starts a repeating 200 ms resize poll and a one-shot timer for the safety warning. Accepting
 * the warning leads, through driver polling if needed, to discovery and connection, after which a
 * 250 ms watchdog watches for silence. Received characters are split into tokens for the dashboard
 * until the stream has been silent for 3 s; then settings are read and become editable. The
 * read-state flags and the (un)subscription of OnCharacterReceived together decide who owns the
 * incoming data, and closing saves the window settings and exits only after the device has
 * disconnected.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using FullScreenMode;
using _lanbeTo;
using _cynoza;
using System.Reflection;
using System.Timers;
using _BELDETEC.Properties;

namespace _BELDETEC
{
    public partial class LPGWindow : System.Windows.Forms.Form
    {
        /// <summary>
        /// Order matters: mWindowSettings must be loaded before ShowMetricOrImperialMenu writes
        /// into it and before size and location are restored from it; mDashboardPanel already
        /// exists from its field initializer.
        /// </summary>
        public LPGWindow()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            // The only assignment of the readonly settings object; menu clicks and OnFormClosing
            // change this same instance before it is written back at close.
            mWindowSettings = LPGWindowSettingsParser.ReadSettings();
            ShowMetricOrImperialMenu(mWindowSettings.MetricOrImperial);

            showLPGSettingsToolStripMenuItem.Checked = true;
            mFullScreen = new FullScreenMode.FullScreen(this);
            DetectScreenSize();

            mDashboardPanel.ResetModel();
            mDashboardPanel.Settings = mWindowSettings;
            // Settings controls start disabled and are enabled only by OnSettingsReadEvent or by
            // the watchdog once settings have been read.
            EnableSettings(false);

            mDeviceConnection = new DeviceConnection();
            mDeviceConnection.CharacterReceivedEvent += OnCharacterReceived;
            mDeviceConnection.DeviceConnectedEvent += OnDeviceConnectedEvent;
            mDeviceConnection.DeviceDisconnectedEvent += OnDeviceDisconnectedEvent;
            mDeviceConnection.DeviceDiscoveredEvent += OnDeviceDiscoveredEvent;
            mDeviceConnection.DeviceUnpluggedEvent += OnDeviceUnpluggedEvent;
            mDeviceConnection.DeviceErrorEvent += OnDeviceErrorEvent;

            // LPGSettings reports the outcome of a full read or of a single-value write through
            // these events.
            mLPGSettings.SettingsReadEvent += OnSettingsReadEvent;
            mLPGSettings.ValueUpdatedEvent += OnValueUpdatedEvent;
            mLPGSettings.SettingsReadFailureEvent += OnSettingsReadFailureEvent;

            // Each edit made in the settings panel arrives here and is validated before anything
            // is sent to the device.
            mDashboardPanel.SettingsPanel.nrCylindersUpdateEvent += OnSettingsPanelNrCylindersUpdateEvent;
            mDashboardPanel.SettingsPanel.minUpdateEvent += OnSettingsPanelMinUpdateEvent;
            mDashboardPanel.SettingsPanel.defaultUpdateEvent += OnSettingsPanelDefaultUpdateEvent;
            mDashboardPanel.SettingsPanel.maxUpdateEvent += OnSettingsPanelMaxUpdateEvent;
            
            // Appends major.minor.build, for example "123\LPG - version 1.4.2".
            this.Text += " - version " + Version;                

            Size = mWindowSettings.WindowSize;
            Location = mWindowSettings.WindowLocation;

            WindowState = mWindowSettings.WindowState;

            // Initial values for the fields FullScreen(false) restores from; FullScreen(true)
            // takes a fresh snapshot when it runs.
            mLastSizeBeforeFullscreen = Size;
            mLastLocationBeforeFullscreen = Location;
            mLastWindowStateBeforeFullscreen = WindowState;

            // The close button reacts to clicks only while this is true, which FullScreen keeps
            // equal to the fullscreen state.
            mBtClose.ShowWhenMouseOver = mWindowSettings.Fullscreen;

            if (mWindowSettings.Fullscreen)
            {
                FullScreen(true);
            }

            ResizeDashboard(Size);

            // Baseline for ResizeTimerElapsed, which relays out only when Size differs from this
            // value.
            mLastSize = Size;
            if (Settings.Default.debugOutput)
            {
                mLogWriter.StartLogging();
            }

            // Size is polled every 200 ms; the timer repeats and fires on a thread-pool thread, so
            // ResizeDashboard re-posts itself to the UI thread.
            mResizeTimer = new System.Timers.Timer();
            mResizeTimer.Interval = 200;
            mResizeTimer.Elapsed += ResizeTimerElapsed;
            mResizeTimer.Start();

            mDockPanel.Controls.Add(mDashboardPanel);

            // Provisional horizontal centring; ResizeDashboard sets the final scaled position.
            mDashboardPanel.Location = new System.Drawing.Point(Size.Width/2 - mDashboardPanel.Width/2, 0);

            BringToFront();
            // Code to check if the user has read the safety warning. The timer elapses once, so
            // the warning is queued once however long the UI thread is busy.
            mWarningTimer = new System.Timers.Timer();
            mWarningTimer.Interval = 200;
            mWarningTimer.AutoReset = false;
            mWarningTimer.Elapsed += OnWarningTimerElapsed;
            mWarningTimer.Start();
        }

        /// <summary>
        /// Runs first on the timer thread and re-posts itself with BeginInvoke; the second pass, on
        /// the UI thread, does the work. The timer is detached and disposed there, so the dialog
        /// appears at most once.
        /// </summary>
        private void OnWarningTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (InvokeRequired)
            {
                TimerInvoker lInvoker = OnWarningTimerElapsed;
                BeginInvoke(lInvoker, new object[] { sender, e });
                return;
            }

            mWarningTimer.Elapsed -= OnWarningTimerElapsed;
            mWarningTimer.Stop();
            mWarningTimer.Dispose();

            var lDialog = new SafetyWarningDialog();
            lDialog.ShowDialog(this);
            // Only Yes continues; any other result shuts down through the same path as the Exit
            // menu item.
            if (lDialog.DialogResult == DialogResult.Yes)
            {
                if (!DriverInstalledCheck.IsDriverInstalled())
                {
                    // Polling keeps running until OnDriverInstalledEvent stops it and starts
                    // discovery.
                    DriverInstalledCheck.DriverInstalledEvent += OnDriverInstalledEvent;
                    DriverInstalledCheck.StartDriverPolling();
                }
                else
                {
                    mDeviceConnection.StartDiscovering();
                }
            }
            else
            {
                OnFormClosing(null, null);
            }
        }

        

        /// <summary>
        /// Marshalled to the UI thread; unsubscribing and stopping the polling ensures discovery is
        /// started once per driver detection.
        /// </summary>
        private void OnDriverInstalledEvent()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(OnDriverInstalledEvent));
                return;
            }

            mDashboardPanel.DisplayStatusMessage("Device succesfully installed, connecting...");
            DriverInstalledCheck.StopDriverPolling();
            DriverInstalledCheck.DriverInstalledEvent -= OnDriverInstalledEvent;

            mDeviceConnection.StartDiscovering();
        }

        public string Version
        {
            get
            {
                AssemblyName lAssemblyName = Assembly.GetExecutingAssembly().GetName();
                string lVersion = lAssemblyName.Version.Major + "."
                                  + lAssemblyName.Version.Minor + "."
                                  + lAssemblyName.Version.Build;
                return lVersion;
            }
        }

        /// <summary>
        /// Disposes the worker field, then shows the driver-installation dialog modally and on top;
        /// Cancel shuts down, OK starts discovery, and any other result does nothing.
        /// </summary>
        private void ShowDeviceInstallationDialogDoWork(object sender, DoWorkEventArgs e)
        {
            mShowDeviceInstallationDialog.Dispose();
            mDetectDriverInstallationDialog = new DetectDriverInstallationDialog();
            mDetectDriverInstallationDialog.BringToFront();
            mDetectDriverInstallationDialog.TopMost = true;
            mDetectDriverInstallationDialog.ShowDialog();

            if (mDetectDriverInstallationDialog.DialogResult == DialogResult.Cancel)
            {
                OnFormClosing(null, null);
            }
            else if (mDetectDriverInstallationDialog.DialogResult == DialogResult.OK)
            {
                mDeviceConnection.StartDiscovering();
            }
        }

        /// <summary>
        /// Marshalled to the UI thread; logs the device location and serial number, then shows the
        /// message in an error box.
        /// </summary>
        public void OnDeviceErrorEvent(Device pDevice, string pMessage)
        {
            if (InvokeRequired)
            {
                DeviceErrorInvoker lInvoker = OnDeviceErrorEvent;
                BeginInvoke(lInvoker, new object[] { pDevice, pMessage });
                return;
            }
            UpdateConnectionLog("Device error : " + pDevice.LocationID + " " + pDevice.SerialNumber);
            MessageBox.Show(pMessage, "Device Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

        }

        /// <summary>
        /// Only the connected device matters: its watchdog is disposed, read flags are cleared so a
        /// reconnect starts a fresh settings read, and mConnectedDevice is cleared so discovery may
        /// connect again.
        /// </summary>
        public void OnDeviceUnpluggedEvent(Device pDevice)
        {
            if (InvokeRequired)
            {
                DeviceInvoker lInvoker = OnDeviceUnpluggedEvent;
                BeginInvoke(lInvoker, new object[] { pDevice });
                return;
            }
            if (pDevice == mConnectedDevice)
            {
                mDeviceUpdateTimer.Dispose();
                mReadingSettings = false;
                mSettingsRead = false;
                mDashboardPanel.Disconnect();
                EnableSettings(false);
                mConnectedDevice = null;
            }
        }


        /// <summary>
        /// A device is accepted only when its description equals one of the listed names, and only
        /// while nothing is connected, so a second matching device is ignored.
        /// </summary>
        public void OnDeviceDiscoveredEvent(Device pDevice)
        {
            if (InvokeRequired)
            {
                DeviceInvoker lInvoker = OnDeviceDiscoveredEvent;
                BeginInvoke(lInvoker, new object[] { pDevice });
                return;
            }

            if (pDevice.Description == "123 LPG"
                || pDevice.Description == "BELDETEC" 
                || pDevice.Description == "123\\LPG"
                || pDevice.Description == "123CNG"
                || pDevice.Description == "123 CNG"
                || pDevice.Description == "123\\CNG")
            {
                if (mConnectedDevice == null)
                {
                    mDeviceConnection.Connect(pDevice, BAUD_RATE, LATENCY, true);
                }
            }
        }

        /// <summary>
        /// When a close is pending this is where the application exits, because OnFormClosing
        /// defers exit until the disconnect completes.
        /// </summary>
        public void OnDeviceDisconnectedEvent(Device pDevice)
        {
            if (InvokeRequired)
            {
                DeviceInvoker lInvoker = OnDeviceDisconnectedEvent;
                BeginInvoke(lInvoker, new object[] { pDevice });
                return;
            }
            mDashboardPanel.Disconnect();
            if (mExitRequested)
            {
                Application.Exit();
            }
        }

        /// <summary>
        /// Resetting the last-data time keeps the watchdog from firing on its first tick; settings
        /// stay disabled until a read succeeds.
        /// </summary>
        public void OnDeviceConnectedEvent(Device pDevice)
        {
            if (InvokeRequired)
            {
                DeviceInvoker lInvoker = OnDeviceConnectedEvent;
                BeginInvoke(lInvoker, new object[] { pDevice });
                return;
            }
            mDashboardPanel.Connect();
            mConnectedDevice = pDevice;
            mLastTimeDataReceived = DateTime.Now;
            // A new watchdog for each connection; OnDeviceUnpluggedEvent disposes it.
            mDeviceUpdateTimer = new System.Timers.Timer();
            mDeviceUpdateTimer.Interval = 250;
            mDeviceUpdateTimer.Elapsed += CheckNoDataReceived;
            mDeviceUpdateTimer.Start();
            EnableSettings(false);
        }

        private void UpdateConnectionLog(string pText)
        {
            mLogWriter.Log(pText);
        }

        /// <summary>
        /// Called from timer threads as well as the UI thread, so it re-posts itself.
        /// mEnableSettings mirrors the current state so callers can skip redundant calls, and the
        /// vacuum-limit menu item follows it.
        /// </summary>
        private void EnableSettings(bool pEnabled)
        {
            if (InvokeRequired)
            {
                BoolInvoker lInvoker = EnableSettings;
                BeginInvoke(lInvoker, new object[] { pEnabled });
                return;
            }
            mEnableSettings = pEnabled;
            mDashboardPanel.SettingsPanel.EnableSettings(pEnabled);
            mSetStartAutoCloseVacuumToolStripMenuItem.Enabled = pEnabled;

        }

        /// <summary>
        /// Watchdog tick on a timer thread. Silence must exceed 3000 ms: with the last character at
        /// t=0, the tick at 3000 ms does nothing and the tick at 3250 ms acts. A first read starts
        /// only if none is done, failed or running; after a failure no retry happens until a
        /// character arrives and clears the failure flag. If settings are already read, they are
        /// enabled, so they are editable only while the device is silent.
        /// </summary>
        private void CheckNoDataReceived(object source, ElapsedEventArgs e)
        {
            if (DateTime.Now.Subtract(mLastTimeDataReceived).TotalMilliseconds > mNoDataTimeOut)
            {
                mDashboardPanel.ResetModel();
                if (!mSettingsRead && !mFailureReadingSettings && !mReadingSettings)
                {
                    UpdateConnectionLog("CheckNoDataReceived: Detected no data received and no settings yet retrieved: get settings");
                    mIsInitReadSettings = true;
                    ReadSettings();
                }
                else if (mSettingsRead && !mEnableSettings)
                {
                    UpdateConnectionLog("CheckNoDataReceived: enable settings");
                    EnableSettings(true);
                }
            }
        }

        /// <summary>
        /// Does nothing without a device. Removing OnCharacterReceived keeps the settings reply out
        /// of the dashboard parser; the success and failure handlers reattach it.
        /// </summary>
        private void ReadSettings()
        {
            if (mConnectedDevice != null)
            {
                UpdateConnectionLog("Start reading settings");
                mReadingSettings = true;
                EnableSettings(false);
                mDeviceConnection.CharacterReceivedEvent -= OnCharacterReceived;
                mLPGSettings.ReadSettings(mDeviceConnection, mConnectedDevice);
            }
        }

        /// <summary>
        /// After a single-value write the whole set is reread so the panel shows what the device
        /// holds; false marks it as a reread rather than the first read when passed to
        /// UpdateSettings.
        /// </summary>
        private void OnValueUpdatedEvent(Device pDevice, LPGSettings pSettings)
        {
            mIsInitReadSettings = false;
            ReadSettings();
        }

        /// <summary>
        /// Clears the read flags, pushes version and values to the dashboard, enables editing and
        /// reattaches the character handler.
        /// </summary>
        private void OnSettingsReadEvent(Device pDevice, LPGSettings pSettings)
        {
            if (InvokeRequired)
            {
                SettingsReadInvoker lInvoker = OnSettingsReadEvent;
                BeginInvoke(lInvoker, new object[] { pDevice, pSettings });
                return;
            }
            UpdateConnectionLog("Settings read succesfully: " + pSettings.Version);
            mReadingSettings = false;
            mFailureReadingSettings = false;
            mSettingsRead = true;
            mDashboardPanel.SetVersion(mLPGSettings.Version);
            mDashboardPanel.UpdateSettings(pSettings, mIsInitReadSettings);
            EnableSettings(true);
            mDeviceConnection.CharacterReceivedEvent += OnCharacterReceived;

        }

        /// <summary>
        /// The failure flag stops the watchdog from retrying at once; reattaching the handler lets
        /// live data resume and later clear the flag.
        /// </summary>
        private void OnSettingsReadFailureEvent(Device pDevice, LPGSettings pSettings)
        {
            if (InvokeRequired)
            {
                SettingsReadInvoker lInvoker = OnSettingsReadFailureEvent;
                BeginInvoke(lInvoker, new object[] { pDevice, pSettings });
                return;
            }
            UpdateConnectionLog("Failure retrieving settings");
            mFailureReadingSettings = true;
            mReadingSettings = false;
            mSettingsRead = false;
            mDeviceConnection.CharacterReceivedEvent += OnCharacterReceived;
        }

        /// <summary>
        /// Every call refreshes the last-data time. Unless a settings read or the auto-close dialog
        /// owns the link, live data clears the read state and disables settings, so the next
        /// silence triggers a fresh read. mCurrentData carries a partial token across calls.
        /// </summary>
        public void OnCharacterReceived(string pChar)
        {
            mLastTimeDataReceived = DateTime.Now;
            if (!mReadingSettings && !mReadingAutoClose)
            {
                mSettingsRead = false;
                mFailureReadingSettings = false;
                if (mEnableSettings)
                {
                    EnableSettings(false);
                }
                foreach (char lChar in pChar)
                {
                    switch (lChar)
                    {
                        // A bell character is echoed to the console and never buffered; backspace
                        // and form feed are dropped.
                        case '\a':
                            {
                                Console.WriteLine("\a");
                                break;
                            }
                        case '\b':
                            break;
                        case ' ':
                        case '\r':
                        {
                            // Space or carriage return ends a token only when at least three
                            // characters are buffered. For "1234 56\r", "1234" is sent at the
                            // space, while "56" is too short, so the buffer becomes "56\r" and
                            // waits for more.
                            if (mCurrentData.Length >= 3)
                            {
                                mDashboardPanel.ProcessData(mCurrentData);
                                mCurrentData = "";
                            }
                            else
                            {
                                mCurrentData += lChar;
                            }
                            break;
                        }
                        case '\f':
                            break;
                        default:
                        {
                                mCurrentData += lChar;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Delegate signatures used by the handlers that re-post themselves with BeginInvoke.
        /// </summary>
        private delegate void DeviceInvoker(Device pDevice);

        private delegate void BoolInvoker(bool pBool);

        private delegate void ResizeInvoker(System.Drawing.Size pSize);

        private delegate void DeviceErrorInvoker(Device pDevice, string pMessage);

        /// <summary>
        /// Only 2, 3, 4, 6 or 8 is accepted and an unchanged value sends nothing. A write sets
        /// mReadingSettings, which pauses parsing until the reread started by OnValueUpdatedEvent
        /// finishes.
        /// </summary>
        private void OnSettingsPanelNrCylindersUpdateEvent(int pNewValue)
        {
            if (pNewValue != 2 && pNewValue != 3 && pNewValue != 4 && pNewValue != 6 && pNewValue != 8)
            {
                mDashboardPanel.DisplayStatusMessage("Number of cylinders must be 2,3,4,6 or 8");
                return;
            }
            if (pNewValue != mLPGSettings.NrCylinders)
            {
                mReadingSettings = true;
                EnableSettings(false);
                mLPGSettings.UpdateNrCylinders(pNewValue);
            }
        }

        /// <summary>
        /// The minimum may equal but not exceed the current default; unlike the cylinder count, an
        /// unchanged value is still sent.
        /// </summary>
        private void OnSettingsPanelMinUpdateEvent(int pNewValue)
        {
            if (pNewValue > mLPGSettings.DefaultValvePosition)
            {
                mDashboardPanel.DisplayStatusMessage("Minimum must be less than default position");
                return;
            }
            mReadingSettings = true;
            EnableSettings(false);
            mLPGSettings.UpdateMin(pNewValue);
        }

        /// <summary>
        /// The default must lie within min and max inclusive: with min 20 and max 80, 10 and 90 are
        /// rejected while 20 and 80 are sent.
        /// </summary>
        private void OnSettingsPanelDefaultUpdateEvent(int pNewValue)
        {
            if (pNewValue > mLPGSettings.MaxValvePosition)
            {
                mDashboardPanel.DisplayStatusMessage("Default must be less than maximum position");
                return;
            }
            if (pNewValue < mLPGSettings.MinValvePosition)
            {
                mDashboardPanel.DisplayStatusMessage("Default must be larger than minimum position");
                return;
            }
            mReadingSettings = true;
            EnableSettings(false);
            mLPGSettings.UpdateDefault(pNewValue);
        }

        /// <summary>
        /// The maximum must be at least both the default and the minimum, though the message names
        /// only the default.
        /// </summary>
        private void OnSettingsPanelMaxUpdateEvent(int pNewValue)
        {
            if (pNewValue < mLPGSettings.DefaultValvePosition || pNewValue < mLPGSettings.MinValvePosition)
            {
                mDashboardPanel.DisplayStatusMessage("Maximum must be larger than default position");
                return;
            }
            mReadingSettings = true;
            EnableSettings(false);
            mLPGSettings.UpdateMax(pNewValue);
        }

        #region Mouse & Key support functions

        /// <summary>
        /// Escape only leaves fullscreen. Since &amp;&amp; binds tighter than ||, F11 toggles with
        /// or without Alt, while Enter needs Alt. F5 toggles the picture, and every key is then
        /// passed on to the dashboard.
        /// </summary>
        private void OnKeyDownEvent(object sender, KeyEventArgs pE)
        {
            if (pE.KeyCode == Keys.Escape && mFullScreen.IsFullScreen())
            {
                FullScreen(false);
            }
            else if (pE.Alt && pE.KeyCode == Keys.Enter || pE.KeyCode == Keys.F11)
            {
                bool lFullscreen = !mFullScreen.IsFullScreen();
                FullScreen(lFullscreen);
            }
            // Disable/Enable the picture display
            if (pE.KeyCode == Keys.F5)
            {
                mDrawPicture = !mDrawPicture;
                mDashboardPanel.DrawPicture = mDrawPicture;
            }

            mDashboardPanel.OnKeyDownEvent(pE, pE.Shift);
        }

        /// <summary>
        /// Arrow keys go to the dashboard with the Shift state here, and returning true ends their
        /// processing; KeyEventArgs.KeyCode strips the modifier bits from the key data.
        /// </summary>
        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, Keys pKeyData)
        {
            bool lShiftPressed = (pKeyData & Keys.Shift) != 0;
            KeyEventArgs lArgs = new KeyEventArgs(pKeyData);
            if (lArgs.KeyCode == Keys.Right || lArgs.KeyCode == Keys.Up || lArgs.KeyCode == Keys.Left || lArgs.KeyCode == Keys.Down)
            {
                mDashboardPanel.OnKeyDownEvent(lArgs, lShiftPressed);
                return true;
            }

            return base.ProcessCmdKey(ref msg, pKeyData);
        }

        #endregion

        /// <summary>
        /// Runs from FormClosing and directly with null arguments from Exit, the close button and
        /// the dialogs; mExitRequested limits it to one run. In fullscreen the pre-fullscreen
        /// snapshot is saved instead of the current geometry.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // Application.Exit raises FormClosing again under Mono; by then all is done.
            if (mExitRequested)
            {
                return;
            }
            mExitRequested = true;
            mDeviceConnection.StopDiscovering();

            if (mFullScreen.IsFullScreen())
            {
                mWindowSettings.WindowSize = mLastSizeBeforeFullscreen;
                mWindowSettings.WindowLocation = mLastLocationBeforeFullscreen;
                mWindowSettings.WindowState = mLastWindowStateBeforeFullscreen;
            }
            else
            {
                mWindowSettings.WindowSize = Size;
                mWindowSettings.WindowLocation = Location;
                // WindowState property should not be Minimised, as window will not display at o start
                if (WindowState == FormWindowState.Minimized || WindowState == FormWindowState.Normal)
                {
                    mWindowSettings.WindowState = FormWindowState.Normal;
                }
                else
                {
                    mWindowSettings.WindowState = FormWindowState.Maximized;
                }
            }

            // Saved so the next start re-enters fullscreen from the constructor.
            mWindowSettings.Fullscreen = mFullScreen.IsFullScreen();
            LPGWindowSettingsParser.WriteSettings(mWindowSettings);

            // Detached and stopped so no relayout is posted while the window shuts down.
            if (mResizeTimer != null)
            {
                mResizeTimer.Elapsed -= ResizeTimerElapsed;
                mResizeTimer.Stop();
            }

            // closing of window and hence application is done after the device is disconneced
            if (mConnectedDevice != null)
            {
                // Exit is deferred to OnDeviceDisconnectedEvent, which sees mExitRequested set.
                mDeviceConnection.Disconnect(mConnectedDevice);
            }
            else
            {
                Application.Exit();
            }
        }

        /// <summary>
        /// Relays out only when the window's top-left corner lies on a screen other than the one
        /// stored in mScreen.
        /// </summary>
        private void LPGWindow_LocationChanged(object sender, System.EventArgs e)
        {
            Screen lScreen = Screen.FromPoint(this.Location);
            if (!mScreen.Equals(lScreen))
            {
                ResizeDashboard(Size);
            }

        }

        private void DetectScreenSize()
        {
            mScreen = Screen.FromPoint(Location);
        }

        /// <summary>
        /// Fits an 800×600 (4:3) dashboard inside mDockPanel, scaled and centred, using the panel's
        /// current size. For 1008×538 the ratio 1.87 exceeds 4:3, so the factor is 538/600 ≈ 0.897,
        /// the size 717×538 and the location (145, 0). At exactly 4:3 neither branch runs and the
        /// factor stays 1.
        /// </summary>
        private void ResizeDashboard(System.Drawing.Size pSize)
        {
            if (InvokeRequired)
            {
                ResizeInvoker lInvoker = ResizeDashboard;
                BeginInvoke(lInvoker, new object[] { pSize });
                return;
            }
            // The user32 lock suppresses redrawing of the window during the resize and move;
            // passing IntPtr.Zero at the end releases it.
            LockWindowUpdate(Handle);

            float lTargetRatio = 4f / 3;
            System.Drawing.Size lSize = mDockPanel.Size;
            float lScalingFactor = 1;

            float lPanelRatio = ((float)(mDockPanel.Width)) / mDockPanel.Height;
            if (lPanelRatio > lTargetRatio)
            {
                lScalingFactor = mDockPanel.Height * 1.0f / 600;
            }
            if (lPanelRatio < lTargetRatio)
            {
                lScalingFactor = mDockPanel.Width * 1.0f / 800;
            }
            lSize = new System.Drawing.Size((int)Math.Round(lScalingFactor * 800), (int)Math.Round(lScalingFactor * 600));

            int lX = (mDockPanel.Width - lSize.Width)/2;
            int lY = (mDockPanel.Height - lSize.Height)/2;
            Point lLocation = new System.Drawing.Point(lX,lY);

            mDashboardPanel.Resize(lSize);
            mDashboardPanel.Location = lLocation;

            LockWindowUpdate(IntPtr.Zero);
        }

        /// <summary>
        /// Timer-thread tick; relayout happens only when the size differs from the last size seen.
        /// </summary>
        private void ResizeTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (mLastSize != Size)
            {
                mLastSize = Size;
                ResizeDashboard(mLastSize);
            }
        }

        private void OnFullscreenMenuItemClick(object pSender, EventArgs pE)
        {
            bool lFullscreen = !mFullScreen.IsFullScreen();
            FullScreen(lFullscreen);
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            AboutWindow lAboutWindow = new AboutWindow(mLogWriter);
            lAboutWindow.SetVersion(Version);
            lAboutWindow.Show(this);
        }

        private void releaseNotesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Opens the release-notes file by name relative to the working directory, using the
            // shell's file association.
            System.Diagnostics.Process.Start("ReleaseNotes.txt");
        }

        /// <summary>
        /// The flag is true for imperial, so Metric passes false.
        /// </summary>
        private void metricToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ShowMetricOrImperialMenu(false);
        }

        private void imperialToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ShowMetricOrImperialMenu(true);
        }

        private void quitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            OnFormClosing(null, null);
        }

        private void showLPGSettingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (showLPGSettingsToolStripMenuItem.Checked)
            {
                showLPGSettingsToolStripMenuItem.Checked = false;
                mDashboardPanel.ShowSettings(false);
            }
            else
            {
                showLPGSettingsToolStripMenuItem.Checked = true;
                mDashboardPanel.ShowSettings(true);
            }
        }

        private void checkForNewVersionToolStripMenuItem_Click(object sender, EventArgs e)
        {
            CheckForUpdates.CheckNewerAvailable(this, Settings.Default.versionUrl, Version);
        }

        /// <summary>
        /// Closes only in fullscreen mode, where ShowWhenMouseOver is true.
        /// </summary>
        private void mBtClose_Click(object sender, EventArgs e)
        {
            if (mBtClose.ShowWhenMouseOver)
            {
                OnFormClosing(null, null);
            }
        }

        /// <summary>
        /// The modal dialog talks to the device directly, so the character handler is detached and
        /// mReadingAutoClose pauses parsing; both are undone when the dialog returns. The menu item
        /// is enabled only while settings are enabled.
        /// </summary>
        private void mSetStartAutoCloseVacuumToolStripMenuItem_Click(object sender, EventArgs e)
        {
            mReadingAutoClose = true;
            mDeviceConnection.CharacterReceivedEvent -= OnCharacterReceived;
            AutoCloseDialog lDialog = new AutoCloseDialog(mDeviceConnection, mConnectedDevice);
            lDialog.StartPosition = FormStartPosition.CenterParent;
            lDialog.ShowDialog(this);
            mReadingAutoClose = false;
            mReadingSettings = false;
            mDeviceConnection.CharacterReceivedEvent += OnCharacterReceived;
        }

        /// <summary>
        /// The choice is stored in the window settings saved at close, the two menu checks are kept
        /// opposite, and the dashboard is told.
        /// </summary>
        private void ShowMetricOrImperialMenu(bool pMetricOrImperial)
        {
            mWindowSettings.MetricOrImperial = pMetricOrImperial;
            imperialToolStripMenuItem.Checked = pMetricOrImperial;
            mMetricMenuItem.Checked = !pMetricOrImperial;
            mDashboardPanel.ShowMetricOrImperial(pMetricOrImperial);
        }

        /// <summary>
        /// Entering takes the geometry snapshot before ShowFullScreen changes it and hides the
        /// menu; leaving shows the menu, restores the snapshot and relays out. The close button is
        /// active only in fullscreen.
        /// </summary>
        private void FullScreen(bool pFullScreen)
        {
            if (pFullScreen)
            {
                mLastSizeBeforeFullscreen = Size;
                mLastLocationBeforeFullscreen = Location;
                mLastWindowStateBeforeFullscreen = WindowState;

            }
            mFullScreen.ShowFullScreen(pFullScreen);
            if (!pFullScreen)
            {
                mMenuStrip.Visible = true;
                Size = mLastSizeBeforeFullscreen;
                Location = mLastLocationBeforeFullscreen;
                WindowState = mLastWindowStateBeforeFullscreen;
                ResizeDashboard(mDockPanel.Size);
            }
            if (pFullScreen)
            {
                mMenuStrip.Visible = false;
                ResizeDashboard(mDockPanel.Size);
            }
            mBtClose.ShowWhenMouseOver = pFullScreen;
            // Gives the frame focus. This is needed for it's key events to work.
            BringToFront();
        }

        #region Fields

        /// <summary>
        /// Link parameters passed to DeviceConnection.Connect.
        /// </summary>
        private const int BAUD_RATE = 19200;
        private const byte LATENCY = 16;
        private const int mNoDataTimeOut = 3000; // if no data is received after this amount of milliseconds, the connection may be broken.
        private string mCurrentData = "";
        private readonly FullScreenMode.FullScreen mFullScreen;
        private readonly LPGWindowSettings mWindowSettings;
        /// <summary>
        /// Watchdog created per connection in OnDeviceConnectedEvent.
        /// </summary>
        private System.Timers.Timer mDeviceUpdateTimer;
        private readonly DeviceConnection mDeviceConnection;
        private DetectDriverInstallationDialog mDetectDriverInstallationDialog;
        private bool mDrawPicture = true;
        private readonly System.Timers.Timer mResizeTimer;
        private readonly System.Timers.Timer mWarningTimer;
        private System.Drawing.Size mLastSize;
        /// <summary>
        /// Set once by OnFormClosing; also tells OnDeviceDisconnectedEvent to exit.
        /// </summary>
        private bool mExitRequested = false;
        /// <summary>
        /// Null when no device is connected; gates connecting, reading settings and the disconnect
        /// at close.
        /// </summary>
        private Device mConnectedDevice;
        /// <summary>
        /// Read, failure and in-progress flags drive the watchdog; reading and auto-close pause
        /// parsing; mIsInitReadSettings is passed to UpdateSettings; mEnableSettings mirrors the
        /// controls.
        /// </summary>
        private bool mSettingsRead = false;
        private bool mFailureReadingSettings = false;
        private bool mReadingAutoClose = false;
        private bool mReadingSettings = false;
        private bool mIsInitReadSettings = false;
        private bool mEnableSettings = false;

        /// <summary>
        /// Holds the settings last read from the device; the validation handlers compare against
        /// its values.
        /// </summary>
        private readonly LPGSettings mLPGSettings = new LPGSettings();
        private LPGDashboardPanel mDashboardPanel = new LPGDashboardPanel();
        private Screen mScreen;
        /// <summary>
        /// Geometry snapshot that FullScreen(false) and OnFormClosing use.
        /// </summary>
        private Size mLastSizeBeforeFullscreen;
        private Point mLastLocationBeforeFullscreen;
        private FormWindowState mLastWindowStateBeforeFullscreen;
        private DateTime mLastTimeDataReceived;
        private readonly BackgroundWorker mShowDeviceInstallationDialog;

        [DllImport("user32.dll")]
        private static extern bool LockWindowUpdate(IntPtr hWndLock);

        /// <summary>
        /// Shared by all instances; writes 123connection.log in the user's Personal folder and is
        /// handed to the About window.
        /// </summary>
        private static LogWriter mLogWriter = new LogWriter(Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "123connection.log");
        private delegate void ColorChanger(Label pLabel, Color pColor);
        private delegate void SettingsReadInvoker(Device pDevice, LPGSettings pSettings);
        private delegate void TimerInvoker(object sender, System.Timers.ElapsedEventArgs e);
        private delegate void ShowDeviceInstallationDialog(object sender, DoWorkEventArgs e);
        #endregion
    }
}
