/*
 * Finds FT232R USB-serial devices through the FTDI D2XX .NET wrapper, connects to one at a time,
 * and raises events as characters arrive or devices come and go. StartDiscovering starts a 200 ms
 * timer. Each UpdateDevices pass runs under mLock and brings mDevices in line with the driver's
 * device list. Connect opens a device by serial number, configures it and pauses discovery. When
 * reading is requested, a BackgroundWorker runs ReadData, which waits on the driver's data event,
 * reads the bytes, drops bell characters and raises CharacterReceivedEvent. Disconnect, write
 * errors, I/O errors and the EEPROM methods all share the one FTDI handle, and the disconnect
 * paths turn discovery back on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Threading;
using System.Media;
using System.Timers;
using FTD2XX_NET;
using Timer = System.Timers.Timer;

namespace _cynoza
{
    public class DeviceConnection
    {

        /// <summary>
        /// Threshold for the simulated fault. The counter rises once per read-loop pass, not per
        /// character, and the error path runs once it exceeds 1000. Each pass waits at most 100 ms,
        /// so with no incoming data that is roughly 100 seconds.
        /// </summary>
        private const int mNrCharsBeforeError = 1000;

        /// <summary>
        /// Shared by Write, which turns strings into bytes, and ReadData, which turns bytes into
        /// chars. ASCIIEncoding replaces anything outside 0-127 with '?', so one byte always stands
        /// for one char in both directions.
        /// </summary>
        private static readonly ASCIIEncoding mASCIIEncoding = new ASCIIEncoding();
        /// <summary>
        /// FT232R devices known from discovery, matched by serial number. UpdateDevices changes it
        /// under mLock, while Write, CyclePort, the read loop and the unplug handler remove entries
        /// from it directly.
        /// </summary>
        private readonly List<Device> mDevices = new List<Device>();
        /// <summary>
        /// Serializes discovery passes, Connect, Disconnect, the EEPROM methods and interference
        /// handling on the single FTDI handle. Monitor locks are reentrant, so the locked methods
        /// can call Disconnect, which takes the lock again.
        /// </summary>
        private readonly object mLock = new object();
        /// <summary>
        /// Auto-reset handle that the driver signals through SetEventNotification. ReadData waits
        /// on it. Connect replaces it on every connect that starts reading.
        /// </summary>
        private EventWaitHandle mDataReceivedEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
        private EventWaitHandle mLineStatusErrorEvent = new EventWaitHandle(false, EventResetMode.AutoReset);

        /// <summary>
        /// One handle for discovery, the open session and EEPROM access. It is created only in
        /// StartDiscovering, so that method must run before Connect, Write or the EEPROM calls.
        /// </summary>
        private FTDI mFTDI;
        /// <summary>
        /// Last driver status. It is overwritten by whichever thread calls into the driver last, so
        /// it is only meaningful right after the call that set it.
        /// </summary>
        private FTDI.FT_STATUS mStatus;

        /// <summary>
        /// Non-null while a session is open. Purge, WriteEEPROM, Disconnect and the unplug and
        /// interference handlers use it as the "connected" test.
        /// </summary>
        private Device mConnectedDevice;

        private Timer mDeviceUpdateTimer;

        /// <summary>
        /// Set by Connect and cleared by Disconnect. Clearing it is one of the two conditions that
        /// end the ReadData loop.
        /// </summary>
        private bool mReadFromDevice;

        private BackgroundWorker mDataReceivedHandler;
        private BackgroundWorker mLineStatusErrorHandler;

        // To resolve isssue with a device being re-discovered after cycling
        private Timer mDeviceInterferenceTimer;
        /// <summary>
        /// When true, ReadData counts passes in mErrorCounter and, past mNrCharsBeforeError, takes
        /// the same path as FT_IO_ERROR.
        /// </summary>
        private bool mSimulateDeviceInterference;
        private bool mRaisedDeviceInterference;

        private int mErrorCounter;

        /// <summary>
        /// Gate for timer passes. Connect clears it so discovery pauses during a session, and
        /// Disconnect sets it again.
        /// </summary>
        private bool mUpdateDevices;
        /// <summary>
        /// When set, the next timer pass only clears it and returns. After a disconnect this skips
        /// one 200 ms tick before the device list is read again.
        /// </summary>
        private bool mUpdateDevicesChanged;

        private USBDetector mUSBDetector;

        public delegate void CharacterReceived(string pChar);

        /// <summary>
        /// Raised on the reader worker's thread, carrying all characters from one read rather than
        /// a single char.
        /// </summary>
        public event CharacterReceived CharacterReceivedEvent;

        public delegate void DeviceConnected(Device pDevice);

        public event DeviceConnected DeviceConnectedEvent;

        public delegate void DeviceDisconnected(Device pDevice);

        public event DeviceDisconnected DeviceDisconnectedEvent;

        public delegate void DeviceDiscovered(Device pDevice);

        /// <summary>
        /// Raised on a timer thread while mLock is held. A handler that blocks holds up Connect and
        /// Disconnect.
        /// </summary>
        public event DeviceDiscovered DeviceDiscoveredEvent;

        public delegate void DeviceUnplugged(Device pDevice);

        public event DeviceUnplugged DeviceUnpluggedEvent;

        public delegate void DeviceError(Device pDevice, string pMessage);

        /// <summary>
        /// The device argument can be null: UpdateDevices passes mConnectedDevice, which is usually
        /// null while discovery is running.
        /// </summary>
        public event DeviceError DeviceErrorEvent;

        public delegate void DeviceIOError(Device pDevice);

        public event DeviceIOError DeviceIOErrorEvent;

        public delegate void DebugMessage(string pMessage);

        public event DebugMessage DebugMessageEvent;

        #region Public methods (Discover, Connect, Disconnect, Write, CyclePort)

        /// <summary>
        /// Every call creates a new timer. StopDiscovering stops only the timer held in the field,
        /// so calls are meant to be paired.
        /// </summary>
        public void StartDiscovering()
        {

            if (mFTDI == null)
            {
                mFTDI = new FTDI();
            }

            mUpdateDevices = true;

            mDeviceUpdateTimer = new Timer();
            // System.Timers.Timer raises Elapsed on pool threads, so passes can overlap. mLock
            // makes them run one after another.
            mDeviceUpdateTimer.Interval = 200;
            mDeviceUpdateTimer.Elapsed += UpdateDevices;
            mDeviceUpdateTimer.Start();

            InvokeDebugMessageEvent("DeviceConnection: StartDiscovering");
        }

        public void StopDiscovering()
        {
            // The gate is cleared before the timer stops, so a pass that has already fired returns
            // at its first check.
            mUpdateDevices = false;
            if (mDeviceUpdateTimer != null)
            {
                mDeviceUpdateTimer.Stop();
                mDeviceUpdateTimer.Elapsed -= UpdateDevices;
                mDeviceUpdateTimer.Close();
            }

            InvokeDebugMessageEvent("DeviceConnection: StopDiscovering");
        }

        /// <summary>
        /// Each pass runs in two phases under mLock: first it drops FT232R entries the driver no
        /// longer lists, then it adds FT232R nodes whose serial number is new. A failed count skips
        /// the pass silently. A failed list raises DeviceErrorEvent.
        /// </summary>
        private void UpdateDevices(Object pSender, ElapsedEventArgs e)
        {
            if (!mUpdateDevices)
            {
                return;
            }
            if (mUpdateDevicesChanged)
            {
                mUpdateDevicesChanged = false;
                return;
            }
            lock (mLock)
            {

                var lNrDevices = (UInt32)0;
                mStatus = mFTDI.GetNumberOfDevices(ref lNrDevices);

                if (mStatus == FTDI.FT_STATUS.FT_OK)
                {
                    // The array is sized from the count just read. If the count changes before
                    // GetDeviceList runs, the wrapper can throw; the catch then abandons the pass
                    // with mDevices unchanged, and the next tick tries again. Unfilled slots stay
                    // null, which is why the loops below check for null.
                    var lDeviceList = new FTDI.FT_DEVICE_INFO_NODE[lNrDevices];
                    try
                    {
                        mStatus = mFTDI.GetDeviceList(lDeviceList);
                    }
                    catch (FTDI.FT_EXCEPTION)
                    {
                        return;
                    }
                    if (mStatus == FTDI.FT_STATUS.FT_OK)
                    {
                        // Remove devices no longer available
                        var lRemoveDevices = new List<Device>();
                        foreach (var lDevice in mDevices)
                        {
                            // Only FT232R entries can be removed. Entries of other types are
                            // logged and kept.
                            if (lDevice.Type == FTDI.FT_DEVICE.FT_DEVICE_232R)
                            {
                                // For example, with the list [serial "A", an FT_DEVICE_UNKNOWN
                                // node], a device with serial "B" counts as available and is kept.
                                // With [null, "B"], it counts as unavailable and is removed.
                                if (!DeviceAvailable(lDevice.SerialNumber, lDeviceList))
                                {
                                    lRemoveDevices.Add(lDevice);
                                }
                            }
                            else
                            {
                                InvokeDebugMessageEvent("DeviceConnection.UpdateDevices: Existing device of type " +
                                                        lDevice.Type);
                            }
                        }

                        // Removal happens in a second loop because removing from mDevices while
                        // enumerating it would throw InvalidOperationException.
                        foreach (var lRemoveDevice in lRemoveDevices)
                        {
                            InvokeDebugMessageEvent("DeviceConnection.UpdateDevices: Removing device: " + lRemoveDevice);
                            mDevices.Remove(lRemoveDevice);
                            InvokeDeviceUnpluggedEvent(lRemoveDevice);
                        }

                        // Add newly discovered devices
                        foreach (var lDevice in lDeviceList)
                        {

                            if (lDevice == null)
                            {
                                continue;
                            }

                            if (lDevice.Type == FTDI.FT_DEVICE.FT_DEVICE_232R)
                            {
                                // Matching by serial number keeps a device from being added twice
                                // across passes, even though a new Device object is built for each
                                // discovery.
                                if (!DeviceListed(lDevice.SerialNumber))
                                {
                                    Device lNewDevice = new Device(lDevice);
                                    mDevices.Add(lNewDevice);
                                    string lMessage = "DeviceConnection.UpdateDevices: Device discovered: " + lDevice.Description +
                                                      " loc " + lDevice.LocId + " serial " + lDevice.SerialNumber;
                                    InvokeDebugMessageEvent(lMessage);
                                    InvokeDeviceDiscoveredEvent(lNewDevice);
                                }
                            }
                            else
                            {
                                InvokeDebugMessageEvent("DeviceConnection.UpdateDevices: Found device of type " + lDevice.Type);
                            }
                        }
                    }
                    else
                    {
                        InvokeDeviceErrorEvent(mConnectedDevice,
                                               "DeviceConnection.UpdateDevices: Failed to get device list: " +
                                               mStatus);
                    }
                }
            }
        }

        /// <summary>
        /// Config steps after a successful open report their failures but do not stop the connect:
        /// DeviceConnectedEvent is still raised. If the open itself fails, no state changes and
        /// only error events are raised.
        /// </summary>
        public void Connect(Device pDevice, int pBaudRate, byte pLatency, bool pStartReading)
        {
            lock (mLock)
            {
                mStatus = mFTDI.OpenBySerialNumber(pDevice.SerialNumber);

                if (mStatus == FTDI.FT_STATUS.FT_OK)
                {
                    mConnectedDevice = pDevice;

                    string lComPort;
                    var lOk = mFTDI.GetCOMPort(out lComPort);

                    // This runs after mConnectedDevice is set because Purge does nothing while it
                    // is null.
                    Purge();

                    mStatus = mFTDI.SetBaudRate((UInt32)pBaudRate);
                    if (mStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        InvokeDebugMessageEvent("Failed to set baud rate: " + mStatus);
                        InvokeDeviceErrorEvent(pDevice, "Failed to set baud rate: " + mStatus);
                    }

                    // Eight data bits, with the other two arguments passed as 0.
                    mStatus = mFTDI.SetDataCharacteristics(8, 0, 0);
                    if (mStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        InvokeDebugMessageEvent("Failed to set data characteristics: " + mStatus);
                        InvokeDeviceErrorEvent(pDevice, "Failed to set data characteristics: " + mStatus);
                    }

                    mStatus = mFTDI.SetTimeouts(0, 0);
                    if (mStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        InvokeDebugMessageEvent("Failed to set send/receive timeouts: " + mStatus);
                        InvokeDeviceErrorEvent(pDevice, "Failed to set send/receive timeouts: " + mStatus);
                    }

                    mStatus = mFTDI.SetResetPipeRetryCount(500);
                    if (mStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        InvokeDebugMessageEvent("Failed to ResetPipeRetryCount: " + mStatus);
                        InvokeDeviceErrorEvent(pDevice, "Failed to ResetPipeRetryCount: " + mStatus);
                    }
                    
                    mStatus = mFTDI.SetLatency(pLatency);
                    if (mStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        InvokeDebugMessageEvent("Failed to set Latency: " + mStatus);
                        InvokeDeviceErrorEvent(pDevice, "Failed to set Latency: " + mStatus);
                    }

                    // No need to bother the device-update timer while we are reading
                    mReadFromDevice = true;
                    mUpdateDevices = false;

                    if (pStartReading)
                    {
                        // A fresh handle is created on every connect, so the read loop waits only
                        // on signals from this session's notification. The last one is let go.
                        mDataReceivedEvent.Dispose();
                        mDataReceivedEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
                        UInt32 lEvents = 1;
                        // The driver signals the new handle. ReadData reads the mDataReceivedEvent
                        // field on every wait, so even a worker that is already running picks it
                        // up.
                        mStatus = mFTDI.SetEventNotification(lEvents, mDataReceivedEvent);
                        if (mStatus != FTDI.FT_STATUS.FT_OK)
                        {
                            InvokeDebugMessageEvent("Failed to set event notification: " + mStatus);
                            InvokeDeviceErrorEvent(pDevice, "Failed to set event notification: " + mStatus);
                        }

                        // Only one reader worker exists. If the previous one is still referenced,
                        // no new worker starts and the running one carries on with this session.
                        if (mDataReceivedHandler == null)
                        {
                            mDataReceivedHandler = new BackgroundWorker();
                            mDataReceivedHandler.DoWork += ReadData;
                            mDataReceivedHandler.RunWorkerAsync();
                        }
                        else
                        {
                            InvokeDebugMessageEvent("mDataReceivedHandler not yet null!");
                        }
                    }

                    InvokeDeviceConnectedEvent(pDevice);
                }
                else
                {
                    InvokeDebugMessageEvent("Failed to open device: " + mStatus);
                    InvokeDeviceErrorEvent(pDevice, "Failed to open device: " + mStatus);
                }
            }
        }

        private void mLineStatusErrorHandler_DoWork(object sender, DoWorkEventArgs e)
        {
        }

        /// <summary>
        /// Does nothing when no session is open. pDevice is used only for the message and the
        /// event: the shared handle is closed no matter which device is passed.
        /// </summary>
        public void Disconnect(Device pDevice)
        {
            if (mConnectedDevice != null)
            {
                lock (mLock)
                {
                    mReadFromDevice = false;

                    if (mDataReceivedHandler != null)
                    {
                        // Disposing a BackgroundWorker does not stop its thread. Clearing the
                        // field is what makes ReadData leave its loop, either at its next check or
                        // after its current wait of up to 100 ms.
                        mDataReceivedHandler.Dispose();
                        mDataReceivedHandler = null;
                    }

                    mFTDI.Close();

                    InvokeDebugMessageEvent("DeviceConnection.Disconnect: Disconnecting device: " + pDevice.Description);
                    InvokeDeviceDisconnectedEvent(pDevice);

                    mConnectedDevice = null;
                    mUpdateDevicesChanged = true;

                    // Start updating connected devices
                    mUpdateDevices = true;
                }
            }
        }

        /// <summary>
        /// Takes no lock and needs an open session. It returns false either on a driver error or
        /// when fewer bytes were written than chars given. With ASCII those counts are equal on
        /// success: "AT" is 2 bytes.
        /// </summary>
        public bool Write(string pData)
        {
            var lBytesWritten = (UInt32)0;
            var lCharsArray = mASCIIEncoding.GetBytes(pData);
            mStatus = mFTDI.Write(lCharsArray, lCharsArray.Length, ref lBytesWritten);

            if (mStatus != FTDI.FT_STATUS.FT_OK)
            {
                InvokeDebugMessageEvent("FTDI Write Status ERROR: " + mStatus);

                // On a write error the port and device are reset and the port is cycled, then
                // closed. The caller gets false and a disconnected event, and discovery finds the
                // device again as new.
                mFTDI.ResetPort();
                mFTDI.ResetDevice();

                mFTDI.CyclePort();

                mDevices.Remove(mConnectedDevice);
                Disconnect(mConnectedDevice);

                return false;
            }

            // Compares the driver's byte count with the string length. With "ATZ", for instance, a
            // write of 2 bytes returns false, and no reset or disconnect happens on this path.
            if (lBytesWritten < pData.Length)
            {
                InvokeDebugMessageEvent("FTDI Write Length ERROR: " + mStatus +
                                        " length " + pData.Length + " written " + lBytesWritten);
                return false;
            }
            return true;
        }

        // This method is to write 1 char at a time to the Xbee module
        // because if it writes a string at the time some of the characters
        // are missed by the Xbee, causing it to fail to enter AT mode
        public bool WriteMultiChar(string pData)
        {
            // True only when every char was written. An empty string returns false.
            var lResult = pData.Length > 0;
            // Each char is a separate Write followed by a 20 ms pause, so "+++" takes at least 60
            // ms. The &= operator does not short-circuit, so the remaining chars are still written
            // after a failure.
            foreach (char lChar in pData)
            {
                lResult &= Write(lChar.ToString());
                Thread.Sleep(20);
            }

            return lResult;
        }

        void OnUSBDebugMessageEvent(string pMessage)
        {
            InvokeDebugMessageEvent(pMessage);
        }

        /// <summary>
        /// Acts only while a session is open. It closes the handle, drops the device from the list
        /// and raises the unplugged event. It also stops and clears the interference timer, if one
        /// exists, so no cycle-port pass runs afterwards.
        /// </summary>
        void OnUSBDetectorDeviceUnpluggedEvent(Device pDevice)
        {
            // Device is connected
            if (mConnectedDevice != null)
            {
                InvokeDebugMessageEvent("USBDetector device " + pDevice.SerialNumber + " removed");

                Disconnect(pDevice);
                mDevices.Remove(pDevice);

                InvokeDeviceUnpluggedEvent(pDevice);

                if (mDeviceInterferenceTimer != null)
                {
                    mDeviceInterferenceTimer.Elapsed -= DeviceInterferenceUpdate;
                    mDeviceInterferenceTimer.Stop();
                    mDeviceInterferenceTimer.Dispose();
                    mDeviceInterferenceTimer = null;
                }
            }
        }

        // CyclePort was used to resolve issue with a device being re-discovered after cycling
        private void DeviceInterferenceUpdate(Object pSender, ElapsedEventArgs e)
        {
            lock (mLock)
            {

                if (mConnectedDevice != null)
                {
                    uint lNrDevices = 0;
                    mFTDI.GetNumberOfDevices(ref lNrDevices);
                    FTDI.FT_DEVICE_INFO_NODE[] lDeviceList = new FTDI.FT_DEVICE_INFO_NODE[lNrDevices];
                    mStatus = mFTDI.GetDeviceList(lDeviceList);

                    foreach (FTDI.FT_DEVICE_INFO_NODE lDevice in lDeviceList)
                    {

                        // && binds tighter than ||, so the flag alone matches any node. Without
                        // the flag, a node matches only if it is not FT232R and sits at the
                        // connected device's LocationID.
                        if (mRaisedDeviceInterference || lDevice.Type != FTDI.FT_DEVICE.FT_DEVICE_232R &&
                            lDevice.LocId == mConnectedDevice.LocationID)
                        {
                            InvokeDebugMessageEvent("DeviceConnection.DeviceInterferenceUpdate: Found device FT_DEVICE_UNKOWN! => Device interference! " +
                                                    lDevice.LocId);
                            mRaisedDeviceInterference = false;
                            mDevices.Remove(mConnectedDevice);
                            mConnectedDevice = null;
                            mStatus = mFTDI.CyclePort();
                            
                            // The lock is held for that whole second, so Connect, Disconnect and
                            // the update pass all wait behind it.
                            Thread.Sleep(1000);
                            mDeviceInterferenceTimer.Elapsed -= DeviceInterferenceUpdate;
                            mDeviceInterferenceTimer.Stop();
                            mDeviceInterferenceTimer.Dispose();
                            mDeviceInterferenceTimer = null;
                            InvokeDebugMessageEvent("DeviceConnection.DeviceInterferenceUpdate: Finished cycle port " +
                                                    lDevice.LocId);
                            return;
                        }
                    }
                }
                else
                {
                    InvokeDebugMessageEvent("DeviceConnection.DeviceInterferenceUpdate: Device unplugged by USB detector");
                }
            }
        }
        #endregion



        #region Device read/write events

        /// <summary>
        /// Each pass waits for the data event, asks the driver how many bytes are queued, reads
        /// exactly that many, and raises them as one string. An I/O error, real or simulated,
        /// disconnects the device, drops it from the list, raises the unplugged event and lets
        /// discovery resume.
        /// </summary>
        private void ReadData(Object pSender, DoWorkEventArgs pEventArgs)
        {
            uint lBytesReady = 0;
            // The loop ends when mReadFromDevice turns false or this worker is no longer the
            // reader. Disconnect does both, and the check after the wait stops the loop before the
            // port is used again, also when Connect has started a new reader meanwhile.
            while (mReadFromDevice && mDataReceivedHandler == pSender)
            {
                // The wait returns when the event is signalled or after 100 ms, so the byte count
                // is polled at least that often even when no notification arrives.
                mDataReceivedEvent.WaitOne(100, false);
                if (!mReadFromDevice || mDataReceivedHandler != pSender) break;

                if (mSimulateDeviceInterference)
                {
                    mErrorCounter++;
                }

                mStatus = mFTDI.GetRxBytesAvailable(ref lBytesReady);

                if ((mSimulateDeviceInterference && mErrorCounter > mNrCharsBeforeError) ||
                    mStatus != FTDI.FT_STATUS.FT_OK)
                {

                    // Other status errors skip this pass, so no byte count is read from them.
                    if ((mSimulateDeviceInterference && mErrorCounter > mNrCharsBeforeError) ||
                        mStatus == FTDI.FT_STATUS.FT_IO_ERROR)
                    {
                        mErrorCounter = 0;
                        InvokeDebugMessageEvent("DeviceConnection: FT_IO_ERROR: " + mConnectedDevice.Description);
                        // The device is copied first because Disconnect sets mConnectedDevice to
                        // null before the unplugged event is raised.
                        var lUnpluggedDevice = mConnectedDevice;
                        mDevices.Remove(mConnectedDevice);
                        // Disconnect clears mDataReceivedHandler, so the continue that follows
                        // ends the loop at its while check.
                        Disconnect(mConnectedDevice);
                        InvokeDeviceUnpluggedEvent(lUnpluggedDevice);
                        mUpdateDevices = true;
                        mUpdateDevicesChanged = true;
                        continue;
                    }
                    continue;
                }

                if (lBytesReady > 0)
                {
                    // Read data from device
                    var lData = new byte[lBytesReady];
                    var lBytesRead = (UInt32)0;

                    // Asks for exactly the queued count. A failed read drops this pass and waits
                    // again.
                    mStatus = mFTDI.Read(lData, lBytesReady, ref lBytesRead);
                    if (mStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        continue;
                    }

                    // Convert the bytes read to characters
                    var lChars = mASCIIEncoding.GetChars(lData, 0, (int)lBytesRead);

                    var lResult = ParseData(lChars);

                    InvokeCharacterReceivedEvent(lResult);
                }
            }

            // Cleanup only when this worker is still the current reader. After Disconnect the
            // field is already null and nothing is done here.
            if (mDataReceivedHandler == pSender)
            {
                mDataReceivedHandler.Dispose();
                mDataReceivedHandler = null;
                pEventArgs.Cancel = true;
            }
        }
        
        /// <summary>
        /// Does nothing unless a session is open. Otherwise it purges the driver twice, with the
        /// flags 1 and 2 in that order.
        /// </summary>
        public void Purge()
        {
            if (mConnectedDevice != null)
            {
                mFTDI.Purge(1);
                mFTDI.Purge(2);
            }
        }
        #endregion

        #region Parse read data

        /// <summary>
        /// Builds the text char by char through ReadCharacter. For example, 'O','K','\a','\r' gives
        /// "OK\r" and one beep.
        /// </summary>
        private static string ParseData(IEnumerable<char> pData)
        {
            var lResult = "";

            foreach (var lChar in pData)
            {
                lResult += ReadCharacter(lChar);
            }
            return lResult;
        }

        /// <summary>
        /// A bell character plays the system beep and is removed from the text. Every other char
        /// passes through unchanged.
        /// </summary>
        private static string ReadCharacter(char pChar)
        {
            if (pChar == '\a')
            {
                SystemSounds.Beep.Play();
                return "";
            }
            return pChar.ToString();
        }

        #endregion

        #region FTDI EEPROM methods

        /// <summary>
        /// Writes to the handle of the open session without taking mLock or disconnecting. Errors
        /// are reported through events only.
        /// </summary>
        public void WriteEEPROM(FTDI.FT232R_EEPROM_STRUCTURE pEEPROM)
        {
            if (mConnectedDevice != null)
            {
                mStatus = mFTDI.WriteFT232REEPROM(pEEPROM);
                if (mStatus != FTDI.FT_STATUS.FT_OK)
                {
                    InvokeDebugMessageEvent("Failed to write EEPROM to device: " + mStatus);
                    InvokeDeviceErrorEvent(mConnectedDevice, "Failed to write EEPROM to device: " + mStatus);
                }
            }
        }

        /// <summary>
        /// Returns null when the device is not in mDevices, when it cannot be opened, or when the
        /// read fails. Every path after the open attempt closes the handle, so no session is left
        /// open afterwards.
        /// </summary>
        public FTDI.FT232R_EEPROM_STRUCTURE ReadEEPROMDevice(Device pDevice)
        {
            lock (mLock)
            {
                // Any open session is disconnected first, since the same FTDI handle is reused for
                // the EEPROM open.
                if (mConnectedDevice != null)
                {
                    Disconnect(mConnectedDevice);
                }

                if (!mDevices.Contains(pDevice))
                {
                    return null;
                }

                // Only logs. The open below is attempted anyway.
                if (mFTDI.IsOpen)
                {
                    InvokeDebugMessageEvent("Opening EEPROM read while still open!!!!: ");
                }

                mStatus = mFTDI.OpenBySerialNumber(pDevice.SerialNumber);
                if (mStatus != FTDI.FT_STATUS.FT_OK)
                {
                    InvokeDebugMessageEvent("Failed to open device for EEPROM Read: " + mStatus);
                    mFTDI.Close();
                    return null;
                }

                var lEEPROM = new FTDI.FT232R_EEPROM_STRUCTURE();
                mStatus = mFTDI.ReadFT232REEPROM(lEEPROM);
                if (mStatus != FTDI.FT_STATUS.FT_OK)
                {
                    mFTDI.Close();
                    InvokeDebugMessageEvent("Failed to read EEPROM: " + mStatus);
                    return null;
                }

                mFTDI.Close();
                return lEEPROM;
            }
        }

        /// <summary>
        /// Uses read-modify-write, so only Manufacturer and Description change and every other
        /// EEPROM field is written back as read. Devices that are not FT232R return silently, but
        /// only after any open session has already been disconnected.
        /// </summary>
        public void WriteEEPROMDevice(Device pDevice, string pManufacturer, string pProductDescription)
        {
            lock (mLock)
            {
                if (mConnectedDevice != null)
                {
                    Disconnect(mConnectedDevice);
                }
                if (pDevice.Type != FTDI.FT_DEVICE.FT_DEVICE_232R)
                {
                    return;
                }
                mStatus = mFTDI.OpenBySerialNumber(pDevice.SerialNumber);
                if (mStatus != FTDI.FT_STATUS.FT_OK)
                {
                    InvokeDebugMessageEvent("Failed to open device for write EEPROM: " + mStatus);
                    InvokeDeviceErrorEvent(pDevice, "Failed to open device for write EEPROM: " + mStatus);
                    mFTDI.Close();
                    return;
                }

                FTDI.FT232R_EEPROM_STRUCTURE lEEPROM = new FTDI.FT232R_EEPROM_STRUCTURE();
                mStatus = mFTDI.ReadFT232REEPROM(lEEPROM);
                if (mStatus != FTDI.FT_STATUS.FT_OK)
                {
                    InvokeDebugMessageEvent("Failed to read EEPROM: " + mStatus);
                    InvokeDeviceErrorEvent(pDevice, "Failed to read EEPROM: " + mStatus);
                    mFTDI.Close();
                    return;
                }

                lEEPROM.Manufacturer = pManufacturer;
                lEEPROM.Description = pProductDescription;
                mStatus = mFTDI.WriteFT232REEPROM(lEEPROM);
                if (mStatus != FTDI.FT_STATUS.FT_OK)
                {
                    InvokeDebugMessageEvent("Failed to write EEPROM: " + mStatus);
                    InvokeDeviceErrorEvent(pDevice, "Failed to write EEPROM: " + mStatus);
                    mFTDI.Close();
                    return;
                }
                InvokeDebugMessageEvent("DeviceConnection: Finished writing EEPROM of device " + pDevice.Description);
                mFTDI.Close();
            }
        }
        #endregion

        /// <summary>
        /// Disconnects, then drops the device from mDevices so the next discovery pass that lists
        /// it raises DeviceDiscoveredEvent again.
        /// </summary>
        public void CyclePort(Device pDevice)
        {
            Disconnect(pDevice);
            mDevices.Remove(pDevice);
            mStatus = mFTDI.CyclePort();
        }

        #region Discovered devices helpers

        private bool DeviceListed(string pSerialNumber)
        {
            // Yields true for each matching entry, and FirstOrDefault returns false when there is
            // none. For example, with serials "A" and "B" listed, "B" gives true and "C" gives
            // false.
            return (from lDevice in mDevices where lDevice.SerialNumber == pSerialNumber select true).FirstOrDefault();
        }

        private static bool DeviceAvailable(string pSerialNumber, IEnumerable<FTDI.FT_DEVICE_INFO_NODE> pDevices)
        {
            // Walks the nodes in order and stops at the first null slot with false. Either a
            // matching serial number or any FT_DEVICE_UNKNOWN node reached before that gives true.
            foreach (var lDevice in pDevices)
            {
                if (lDevice == null)
                {
                    return false;
                }
                if (lDevice.SerialNumber == pSerialNumber || lDevice.Type == FTDI.FT_DEVICE.FT_DEVICE_UNKNOWN)
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region Invoke events

        /// <summary>
        /// Like the other Invoke helpers, this runs handlers synchronously on the calling thread,
        /// which may be a timer thread or the reader worker, and sometimes while mLock is held.
        /// </summary>
        private void InvokeCharacterReceivedEvent(string pChar)
        {
            if (CharacterReceivedEvent != null)
            {
                CharacterReceivedEvent(pChar);
            }
        }

        private void InvokeDeviceConnectedEvent(Device pDevice)
        {
            if (DeviceConnectedEvent != null)
            {
                DeviceConnectedEvent(pDevice);
            }
        }

        private void InvokeDeviceDisconnectedEvent(Device pDevice)
        {
           if (DeviceDisconnectedEvent != null)
            {
                DeviceDisconnectedEvent(pDevice);
            }
        }

        private void InvokeDeviceDiscoveredEvent(Device pDevice)
        {
            if (DeviceDiscoveredEvent != null)
            {
                DeviceDiscoveredEvent(pDevice);
            }
        }

        private void InvokeDeviceUnpluggedEvent(Device pDevice)
        {
            if (DeviceUnpluggedEvent != null)
            {
                DeviceUnpluggedEvent(pDevice);
            }
        }

        private void InvokeDeviceErrorEvent(Device pDevice, string pMessage)
        {
            if (DeviceErrorEvent != null)
            {
                DeviceErrorEvent(pDevice, pMessage);
            }
        }

        private void InvokeDebugMessageEvent(string pMessage)
        {
            if (DebugMessageEvent != null)
            {
                DebugMessageEvent(pMessage);
            }
        }

        /// <summary>
        /// Public, and not called elsewhere in this class. Outside code uses it to raise
        /// DeviceIOErrorEvent.
        /// </summary>
        public void InvokeDeviceIOErrorEvent(Device pDevice)
        {
            if (DeviceIOErrorEvent != null)
            {
                DeviceIOErrorEvent(pDevice);
            }
        }

        #endregion
        /// <summary>
        /// Setting it either way resets mErrorCounter, so a simulated fault always needs a full new
        /// count of read passes before it triggers.
        /// </summary>
        public bool SimulateDeviceInterference
        {
            get => mSimulateDeviceInterference;
            set
            {
                mErrorCounter = 0;
                mSimulateDeviceInterference = value;
            }
        }
    }
}
