/*
 * These xUnit tests drive the program's device connection, curve reading, file sending, settings,
 * logging, XML validation and list classes against a FakeController that is plugged in as an
 * adapter under a serial number. Most tests connect through Connect, exercise one class, and wait
 * on flags set by its events through FakeController.WaitFor. Each test then ends with Close or
 * StopDiscovering so that no threads are left running. Parallel runs are turned off because the
 * adapter listing is read from one process-wide environment variable, the EEPROM store is static,
 * and one test redirects Console.Out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using _cynoza;
using FTD2XX_NET;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace _Tests
{
    public class CynozaTests
    {
        // discovers the listed adapter and connects to it as the program does
        internal static Device Connect(DeviceConnection pConnection)
        {
            Device lFound = null;
            // The handler keeps the last device discovered, and WaitFor holds the helper until at
            // least one has been found.
            pConnection.DeviceDiscoveredEvent += pDevice => lFound = pDevice;
            pConnection.StartDiscovering();
            FakeController.WaitFor(() => lFound != null);
            pConnection.Connect(lFound, 19200, 16, true);
            return lFound;
        }

        // ends discovery and the reader, so no test leaves threads behind
        private static void Close(DeviceConnection pConnection, Device pDevice)
        {
            pConnection.StopDiscovering();
            pConnection.Disconnect(pDevice);
        }

        [Fact]
        public void DeviceConnection_ConnectsWritesReceivesAndDisconnects()
        {
            using (var lController = new FakeController())
            {
                FakeController.Plug("A1", "123 LPG", lController);
                var lConnection = new DeviceConnection();
                Device lConnected = null, lDisconnected = null;
                string lReceived = "";
                lConnection.DeviceConnectedEvent += pDevice => lConnected = pDevice;
                lConnection.DeviceDisconnectedEvent += pDevice => lDisconnected = pDevice;
                lConnection.CharacterReceivedEvent += pChars => lReceived += pChars;

                Device lDevice = Connect(lConnection);
                Assert.Equal("123 LPG", lDevice.Description);
                Assert.Same(lDevice, lConnected);

                // With echo off, Received should hold exactly what the connection wrote, so the
                // plain write and the multi-character write together must come to "abcd".
                lController.Echo = false;
                Assert.True(lConnection.Write("ab"));
                Assert.True(lConnection.WriteMultiChar("cd"));
                FakeController.WaitFor(() => lController.Received == "abcd");

                // The test expects the BEL between x and y to be dropped on the way in, so only
                // "xy" reaches the handlers.
                lController.Send("x\ay");
                FakeController.WaitFor(() => lReceived == "xy");

                lConnection.Disconnect(lDevice);
                Assert.Same(lDevice, lDisconnected);

                // connected again at once: the new reader alone takes the data
                lConnection.Connect(lDevice, 19200, 16, true);
                // Sending begins only after the controller has taken the second connection;
                // otherwise the characters could go to the closed one.
                FakeController.WaitFor(() => lController.Connections == 2);
                var lThreads = new HashSet<int>();
                // Records the thread of each handler call; Assert.Single below fails if the first
                // reader thread still delivered any of the ten characters.
                lConnection.CharacterReceivedEvent += pChars => { lock (lThreads) lThreads.Add(Thread.CurrentThread.ManagedThreadId); };
                lReceived = "";
                for (int i = 0; i < 10; i++)
                {
                    lController.Send("z");
                    // The 30 ms gaps make the characters arrive separately, so each one is a
                    // chance for a leftover reader to take it.
                    Thread.Sleep(30);
                }
                FakeController.WaitFor(() => lReceived == "zzzzzzzzzz");
                Assert.Single(lThreads);
                Close(lConnection, lDevice);
            }
        }

        [Fact]
        public void DeviceConnection_PeerClosingIsUnplugAndCyclePortRediscovers()
        {
            using (var lController = new FakeController())
            {
                FakeController.Plug("A1", "123 LPG", lController);
                var lConnection = new DeviceConnection();
                Device lDevice = Connect(lConnection);
                Device lUnplugged = null, lAgain = null;
                lConnection.DeviceUnpluggedEvent += pDevice => lUnplugged = pDevice;
                lConnection.DeviceDiscoveredEvent += pDevice => lAgain = pDevice;

                lController.Unplug();
                FakeController.WaitFor(() => lUnplugged != null);
                Assert.Same(lDevice, lUnplugged);
                // still listed, so found again as new
                FakeController.WaitFor(() => lAgain != null);

                lConnection.Connect(lAgain, 19200, 16, true);
                // The rediscovered device is kept and the flag cleared, so the next discovery seen
                // is the one caused by CyclePort; NotSame requires a new Device object for the
                // same adapter.
                Device lCycled = lAgain;
                lAgain = null;
                lConnection.CyclePort(lCycled);
                FakeController.WaitFor(() => lAgain != null);
                Assert.NotSame(lCycled, lAgain);
                lConnection.StopDiscovering();
            }
        }

        [Fact]
        public void DeviceConnection_SimulatedInterferenceEndsAsUnplug()
        {
            using (var lController = new FakeController())
            {
                FakeController.Plug("I1", "123 LPG", lController);
                var lConnection = new DeviceConnection();
                Device lDevice = Connect(lConnection);
                Device lUnplugged = null;
                lConnection.DeviceUnpluggedEvent += pDevice => lUnplugged = pDevice;
                lConnection.SimulateDeviceInterference = true;

                // every read pass counts; past 1000 the device is dropped as after an IO error
                DateTime lEnd = DateTime.Now.AddSeconds(20);
                // Keeps feeding reads until the controller sees its connection closed, or gives up
                // after 20 seconds; the WaitFor below then requires the unplug event.
                while (lController.Closed == 0 && DateTime.Now < lEnd)
                {
                    lController.Send("1");
                    Thread.Sleep(2);
                }
                FakeController.WaitFor(() => lUnplugged != null);
                Assert.Same(lDevice, lUnplugged);
                lConnection.StopDiscovering();
            }
        }

        [Fact]
        public void DeviceConnection_WritesAndReadsEEPROM()
        {
            using (var lController = new FakeController())
            {
                FakeController.Plug("E1", "FT232R USB UART", lController);
                var lConnection = new DeviceConnection();
                Device lDevice = Connect(lConnection);

                // "123\\LPG" is the seven-character text 123\LPG; it is written on an adapter that
                // is discovered but not connected.
                lConnection.WriteEEPROMDevice(lDevice, "Maker", "123\\LPG");
                FTDI.FT232R_EEPROM_STRUCTURE lEEPROM = lConnection.ReadEEPROMDevice(lDevice);
                Assert.Equal("Maker", lEEPROM.Manufacturer);
                Assert.Equal("123\\LPG", lEEPROM.Description);

                // on the connected device
                lConnection.Connect(lDevice, 19200, 16, true);
                lConnection.WriteEEPROM(new FTDI.FT232R_EEPROM_STRUCTURE { Manufacturer = "Maker", Description = "123 CNG" });
                Assert.Equal("123 CNG", lConnection.ReadEEPROMDevice(lDevice).Description);
                // Writes the earlier description back, so the listing checked at the end shows
                // 123\LPG rather than 123 CNG.
                lConnection.WriteEEPROMDevice(lDevice, "Maker", "123\\LPG");

                // reading the EEPROM ends the connection, so discovery sees the adapter go
                Device lUnplugged = null;
                lConnection.DeviceUnpluggedEvent += pDevice => lUnplugged = pDevice;
                lConnection.Connect(lDevice, 19200, 16, true);
                lConnection.ReadEEPROMDevice(lDevice);
                FakeController.Plug();
                FakeController.WaitFor(() => lUnplugged != null);
                // Plugs the same serial again so the second connection can discover it; the stub's
                // EEPROM store outlives the connection, and its listing replaces the listed
                // description with the stored one.
                FakeController.Plug("E1", "FT232R USB UART", lController);

                // the listing shows the new description
                Device lRenamed = null;
                var lOther = new DeviceConnection();
                lOther.DeviceDiscoveredEvent += pDevice => lRenamed = pDevice;
                lOther.StartDiscovering();
                FakeController.WaitFor(() => lRenamed != null);
                // A fresh DeviceConnection still sees the written description, because the EEPROM
                // store is static and keyed by serial number.
                Assert.Equal("123\\LPG", lRenamed.Description);
                lOther.StopDiscovering();
                Close(lConnection, lDevice);
            }
        }

        // answers "RRF@\n" with the command, the hex value of that ROM field and a space
        private static string RomAnswer(string pReceived, Dictionary<string, string> pRom)
        {
            if (!pReceived.EndsWith("@\n"))
            {
                return "";
            }
            // For a received "x01E@\n" (6 characters), the substring starts at 6 - 5 = 1 and gives
            // "01E@", so the answer is "01E@1E ". A command that is missing from the table throws
            // KeyNotFoundException.
            string lCommand = pReceived.Substring(pReceived.Length - 5, 4);
            return lCommand + pRom[lCommand] + " ";
        }

        [Fact]
        public void CurveReaderWriter_ReadsMapOrFailsOnNonHexReply()
        {
            var lRom = new Dictionary<string, string>
            {
                { "01E@", "1E" }, { "01F@", "78" },
                { "002@", "14" }, { "003@", "32" }, { "004@", "A0" }, { "005@", "4B" },
                { "022@", "32" }, { "023@", "0A" }, { "024@", "C8" }, { "025@", "05" },
            };
            using (var lController = new FakeController())
            {
                FakeController.Plug("C1", "123 LPG", lController);
                lController.Echo = false;
                lController.Answer = pReceived => RomAnswer(pReceived, lRom);
                var lConnection = new DeviceConnection();
                Device lDevice = Connect(lConnection);
                var lReader = new CurveReaderWriter(lConnection);
                IgnitionTiming lTiming = null;
                bool lFailed = false;
                lReader.IgnitionTimingReadEvent += pTiming => lTiming = pTiming;
                lReader.IgnitionTimingReadingFailedEvent += () => lFailed = true;

                lReader.ReadCurve(1);
                FakeController.WaitFor(() => lTiming != null);
                // The expected values line up with the hex bytes: 0x1E is 30 and 0x78 is 120,
                // against 1500 and 6000, and the RPM points 0x14 and 0xA0 (20 and 160) against
                // 1000 and 8000, each 50 times the byte.
                Assert.Equal(1500, lTiming.StartVacuumRPM);
                Assert.Equal(6000, lTiming.MaxRPM);
                Assert.Equal(new[] { 1000.0, 8000.0 }, lTiming.AdvanceCurve.Points.ConvertAll(p => p.RPM));
                Assert.Equal(new[] { 10.0, 15.0 }, lTiming.AdvanceCurve.Points.ConvertAll(p => Math.Round(p.Degrees, 1)));
                Assert.Equal(new[] { 50.0, 200.0 }, lTiming.VacuumCurve.Points.ConvertAll(p => p.Vacuum));
                // vacuum above 100 retards
                Assert.Equal(new[] { 2.0, -1.0 }, lTiming.VacuumCurve.Points.ConvertAll(p => Math.Round(p.Degrees, 1)));

                // "ZZ" is not hex, so the same read has to end in the failure event instead of a
                // new timing.
                lRom["002@"] = "ZZ";
                lReader.ReadCurve(1);
                FakeController.WaitFor(() => lFailed);
                Close(lConnection, lDevice);
            }
        }

        [Fact]
        public void Curve_KeepsPointsSortedAndNumbered()
        {
            // Points are inserted out of order, and the test expects them sorted by RPM with Index
            // renumbered from 0, also after a removal.
            var lCurve = new Curve(Curve.CurveType.ADVANCE, 0, 2);
            lCurve.InsertRPMPoint(3000, 20);
            CurvePoint lLow = lCurve.InsertRPMPoint(1000, 10);
            lCurve.InsertRPMPoint(2000, 15);
            Assert.Equal(new[] { 1000.0, 2000.0, 3000.0 }, lCurve.Points.ConvertAll(p => p.RPM));
            Assert.Equal(new[] { 0, 1, 2 }, lCurve.Points.ConvertAll(p => p.Index));

            lCurve.RemoveRPMPoint(lLow);
            Assert.Equal(new[] { 2000.0, 3000.0 }, lCurve.Points.ConvertAll(p => p.RPM));
            Assert.Equal(new[] { 0, 1 }, lCurve.Points.ConvertAll(p => p.Index));

            var lVacuum = new Curve(Curve.CurveType.VACUUM, 2, 2);
            lVacuum.InsertVacuumPoint(80, 4);
            lVacuum.InsertVacuumPoint(20, 1);
            Assert.Equal(new[] { 20.0, 80.0 }, lVacuum.Points.ConvertAll(p => p.Vacuum));

            var lTiming = new IgnitionTiming(1, 0, lCurve, lVacuum);
            TextWriter lConsole = Console.Out;
            var lOutput = new StringWriter();
            Console.SetOut(lOutput);
            // Console.Out is process-wide, so the finally restores it even if Print throws.
            try
            {
                lTiming.Print();
            }
            finally
            {
                Console.SetOut(lConsole);
            }
            // Print writes the advance points and then the vacuum points, each as an index padded
            // to three places, a colon, the position and the degrees.
            Assert.Equal(new[] { "  0: 2000 15", "  1: 3000 20", "  0: 20 1", "  1: 80 4" },
                         lOutput.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));

            lTiming.Clear();
            Assert.Empty(lTiming.AdvanceCurve.Points);
            Assert.Empty(lTiming.VacuumCurve.Points);
        }

        private static FileInfo TextFile(string pText)
        {
            // The file is created under a fresh temporary name, so each call gets its own file.
            string lPath = Path.GetTempFileName();
            File.WriteAllText(lPath, pText);
            return new FileInfo(lPath);
        }

        [Fact]
        public void TextFileSender_SendsByCharacterOrByChunkAndTimesOut()
        {
            using (var lController = new FakeController())
            {
                FakeController.Plug("T1", "123 LPG", lController);
                var lConnection = new DeviceConnection();
                Device lDevice = Connect(lConnection);
                FileInfo lFile = TextFile("G1\n(c)X\n");
                var lSender = new TextFileSender();
                int lFinished = 0;
                bool lTimedOut = false;
                lSender.FinishedSendingTextFileEvent += pFile => lFinished++;
                lSender.TimeoutSendingTextFileEvent += pFile => lTimedOut = true;

                // by character, each after the echo of the one before, comments kept
                lSender.Send(lFile, "map", lConnection);
                FakeController.WaitFor(() => lFinished == 1);
                // In this mode each line is ended by '\r' and one more '\r' follows at the end, as
                // the assertion expects.
                Assert.Equal("G1\r(c)X\r\r", lController.Received);

                // by chunk, comments skipped
                lSender.Send(lFile, "map", lConnection, 10, true, true);
                FakeController.WaitFor(() => lFinished == 2);
                // The chunked pass appends "G1\rX\r": the "(c)" comment is removed but its line is
                // kept, and no extra '\r' follows.
                Assert.Equal("G1\r(c)X\r\rG1\rX\r", lController.Received);

                lController.Echo = false;
                lSender.Send(lFile, "map", lConnection);
                // With echo off, the by-character sender never gets the echo it waits for, so only
                // the timeout event can end it; the longer 8000 ms wait allows for that, and the
                // finished count must stay at 2.
                FakeController.WaitFor(() => lTimedOut, 8000);
                Assert.Equal(2, lFinished);
                Close(lConnection, lDevice);
            }
        }

        [Fact]
        public void TuneSettings_ReadsVersionAndCylindersOrFailsAfterSilence()
        {
            using (var lController = new FakeController())
            {
                FakeController.Plug("S1", "123 LPG", lController);
                // The reply is keyed by the exact command text. Per the assertions, the first
                // field 12 gives version "1.2" and the second field gives 6 cylinders.
                lController.Replies["\rv@\r"] = "12-6-0000000000\r";
                var lConnection = new DeviceConnection();
                Device lDevice = Connect(lConnection);
                var lSettings = new TuneSettings();
                var lLog = new LogWriter(Path.GetTempPath(), "tune.log");
                int lRead = 0, lFailed = 0;
                lSettings.SettingsReadEvent += (pDevice, pSettings) => lRead++;
                lSettings.SettingsReadFailureEvent += (pDevice, pSettings) => lFailed++;

                lSettings.ReadSettings(lConnection, lDevice, lLog);
                FakeController.WaitFor(() => lRead == 1);
                Assert.Equal("1.2", lSettings.Version);
                Assert.Equal("6", lSettings.NrCylinders);

                lController.Replies.Clear();
                lSettings.ReadSettings(lConnection, lDevice, lLog);
                // With no replies, the read must fail within 5 seconds, and lRead staying at 1
                // shows the failure is not also reported as a read.
                FakeController.WaitFor(() => lFailed == 1, 5000);
                Assert.Equal(1, lRead);
                Close(lConnection, lDevice);
            }
        }

        [Fact]
        public void LogWriter_WritesTimestampedLinesOnlyWhileStarted()
        {
            string lFolder = Path.GetTempPath();
            var lLog = new LogWriter(lFolder, "writer-test.log");
            lLog.Log("before");
            lLog.StartLogging();
            lLog.Log("during");
            lLog.StopLogging();
            lLog.Log("after");

            // Only the line logged between StartLogging and StopLogging is in the file, prefixed
            // by a HH:MM:SS time and a space.
            string[] lLines = File.ReadAllLines(Path.Combine(lFolder, "writer-test.log"));
            Assert.Single(lLines);
            Assert.Matches(@"^\d\d:\d\d:\d\d during$", lLines[0]);
        }

        [Fact]
        public void ValidateXml_AcceptsValidFileAndReportsErrorsWithPlace()
        {
            var lValidator = new ValidateXml("tune.xsd");
            Assert.True(lValidator.Validate(TextFile("<tune><version>1.2.3</version><url>http://localhost/</url></tune>")));
            Assert.Empty(lValidator.Errors);

            Assert.False(lValidator.Validate(TextFile("<tune>\n  <url>http://localhost/</url>\n</tune>")));
            XmlError lError = Assert.Single(lValidator.Errors);
            Assert.Equal(2, lError.LineNumber);
            Assert.True(lError.LinePosition > 0);

            // A truncated document is not well-formed; Validate still returns false and gives the
            // error a line number.
            Assert.False(lValidator.Validate(TextFile("<tune>\n<version>")));
            Assert.True(lValidator.Errors[0].LineNumber > 0);
        }

        [Fact]
        public void ListWithEventAndDevice_RaiseChangedAndCompare()
        {
            var lList = new ListWithEvent();
            int lChanged = 0;
            lList.Changed += (pSender, pE) => lChanged++;
            lList.Add("x");
            Assert.Equal(1, lChanged);

            var lNode = new FTDI.FT_DEVICE_INFO_NODE { LocId = 1, SerialNumber = "A1" };
            var lSame = new FTDI.FT_DEVICE_INFO_NODE { LocId = 1, SerialNumber = "A1" };
            var lMoved = new FTDI.FT_DEVICE_INFO_NODE { LocId = 2, SerialNumber = "A1" };
            // Equal LocId and SerialNumber make == true, yet Equals holds only for two Devices
            // built on the very same node object, and a different LocId makes them unequal.
            Assert.True(new Device(lNode) == new Device(lSame));
            Assert.False(new Device(lNode).Equals(new Device(lSame)));
            Assert.True(new Device(lNode).Equals(new Device(lNode)));
            Assert.True(new Device(lNode) != new Device(lMoved));
        }
    }
}
