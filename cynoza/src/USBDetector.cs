/*
 * Keeps a list of attached USB serial adapters served by the FTSER2K driver, using WMI through
 * System.Management. StartListening starts creation and deletion watchers on
 * Win32_USBControllerDevice, then fills the list with devices already attached via ListDevices.
 * The creation handler adds entries. The deletion handler removes them and raises
 * USBDeviceUnpluggedEvent when the removed entry matches ConnectedDevice. Serials are cut out of
 * device IDs and, when hex encoded, decoded and pair-swapped. Debug text goes out through
 * USBDebugMessageEvent.
 */
using System;
using System.Management;
using System.Collections.Generic;
using System.Text;

using FTD2XX_NET;

namespace _cynoza
{
    #region USBDetector

    public class USBDetector
    {
        #region constructors

        public USBDetector(FTDI pFTDI)
        {
            mFTDI = pFTDI;

            // connect to WMI
            mScope = new ManagementScope("root\\CIMV2");
            mScope.Options.EnablePrivileges = true;
        }

        #endregion

        #region public interface
        #region events ------------------------


        // USBDebugMessageEvent

        public delegate void USBDebugMessage(string pMessage);

        /// <summary>
        /// Raised synchronously on whatever thread runs the detector code, WMI watcher threads
        /// included.
        /// </summary>
        public event USBDebugMessage USBDebugMessageEvent;

        // USBDeviceUnpluggedEvent

        public delegate void USBDeviceUnplugged(Device pDevice);

        /// <summary>
        /// Raised from the deletion handler on a watcher thread, with the ConnectedDevice instance
        /// rather than the list entry.
        /// </summary>
        public event USBDeviceUnplugged USBDeviceUnpluggedEvent;

        #endregion
        #region properties --------------------

        /// <summary>
        /// Set by the caller. The deletion handler looks for its upper-cased SerialNumber in
        /// removed entries.
        /// </summary>
        public Device ConnectedDevice
        {
            get { return mConnectedDevice; }
            set { mConnectedDevice = value; }
        }

        #endregion
        #region methods -----------------------

        public void StartListening()
        {
            // setup create watcher.

            WqlEventQuery query = new WqlEventQuery();
            query.EventClassName = "__InstanceCreationEvent";
            // WITHIN makes WMI poll for changes once a second, so an attach can be reported up to
            // about a second late.
            query.WithinInterval = new TimeSpan(0, 0, 1);
            // Every USB attach matches this condition; the handler narrows it to the wanted
            // adapter.
            query.Condition = @"TargetInstance ISA 'Win32_USBControllerDevice' ";
            mCreateEventWatcher = new ManagementEventWatcher(mScope, query);
            mCreateEventWatcher.EventArrived += new EventArrivedEventHandler(OnEventWatcherDeviceCreated);
            // From here on OnEventWatcherDeviceCreated may run concurrently with ListDevices, so
            // the list is only used under its lock.
            mCreateEventWatcher.Start();



            // setup delete watcher.

            query = new WqlEventQuery();
            query.EventClassName = "__InstanceDeletionEvent";
            query.WithinInterval = new TimeSpan(0, 0, 1);
            query.Condition = @"TargetInstance ISA 'Win32_USBControllerDevice' ";
            mDeleteEventWatcher = new ManagementEventWatcher(mScope, query);
            mDeleteEventWatcher.EventArrived += new EventArrivedEventHandler(OnEventWatcherDeviceDeleted);
            // Both watchers run before the initial listing, so a device attached while ListDevices
            // runs is still reported by the creation watcher.
            mDeleteEventWatcher.Start();

            // List USB Devices that are already connected.

            ListDevices();
        }

        /// <summary>
        /// Only valid after StartListening, which assigns both watchers; they are stopped here but
        /// kept.
        /// </summary>
        public void StopEventListening()
        {
            

            mCreateEventWatcher.EventArrived -= new EventArrivedEventHandler(OnEventWatcherDeviceCreated);
            mCreateEventWatcher.Stop();

            mDeleteEventWatcher.EventArrived -= new EventArrivedEventHandler(OnEventWatcherDeviceDeleted);
            mDeleteEventWatcher.Stop();
        }

        #endregion    
        #endregion

        #region private interface
        #region private methods ---------------

        /// <summary>
        /// Lists Win32_PnPEntity objects served by FTSER2K and adds each one with its full
        /// PNPDeviceID as DeviceId. The other paths store the converted serial instead. Every
        /// property goes to the debug event, and a HardwareID value is cast to string[] and printed
        /// element by element.
        /// </summary>
        private void ListPnpDevices()
        {
            ManagementScope scope = new ManagementScope("root\\CIMV2");
            mScope.Options.EnablePrivileges = true;

            ObjectQuery query = new ObjectQuery("Select * from Win32_PnPEntity");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);

            foreach (ManagementObject result in searcher.Get())
            {
                if (result.GetPropertyValue("Service") != null &&
                    result.GetPropertyValue("Service").ToString() == "FTSER2K")
                {
                    string name = result.GetPropertyValue("Name").ToString();
                    string comPort = GetCOMPortFromName(name);

                    string deviceId = result.GetPropertyValue("PNPDeviceID").ToString();

                    lock (mUSBDevices)
                    {
                        mUSBDevices.Add(new USBDevice(comPort, deviceId));
                    }

                    InvokeDebugMessageEvent("ListPnpDevices Device: " + name + " at COM port " + comPort);

                    foreach (PropertyData pd in result.Properties)
                    {
                        if (pd.Name == "HardwareID")
                        {
                            InvokeDebugMessageEvent("\tProperty: HardwareID");

                            string[] arr = (string[])pd.Value;

                            foreach (string str in arr)
                            {
                                InvokeDebugMessageEvent("\t\t" + str);
                            }

                        }
                        else InvokeDebugMessageEvent("\tProperty: " + pd.Name + " value " + pd.Value);
                    }
                }
            }
        }

        /// <summary>
        /// List USB Devices at startup time.
        /// </summary>
        private void ListDevices()
        {
            // new scope for new search, otherwise, repeated searches return nothing

            ManagementScope scope = new ManagementScope("root\\CIMV2");

            mScope.Options.Impersonation = ImpersonationLevel.Impersonate;

            ObjectQuery query = new ObjectQuery("Select * from Win32_USBControllerDevice");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
            ManagementObjectCollection results = searcher.Get();

            foreach (ManagementObject result in results)
            {
                // Dependent holds the WMI path of the attached PnP entity; binding a
                // ManagementObject to it lets the entity's properties be read.
                ManagementObject device = new ManagementObject(result["Dependent"].ToString());

                try
                {
                    // Entries with no Service value, or another service, are skipped.
                    if (device.GetPropertyValue("Service") != null &&
                        device.GetPropertyValue("Service").ToString() == "FTSER2K")
                    {
                        string deviceId = device.GetPropertyValue("DeviceID").ToString();

                        string serial = GetSerialFromDeviceID(deviceId);

                        string comPort = GetCOMPortFromName(device.GetPropertyValue("Name").ToString());

                        InvokeDebugMessageEvent("\nUSBDetector: new device with serial " + serial + " and COM port " + comPort);

                        // DeviceId here holds the converted serial, not the full device ID.
                        USBDevice usbDevice = new USBDevice(comPort, serial);

                        lock (mUSBDevices)
                        {
                            mUSBDevices.Add(usbDevice);
                        }


                        // list device properties

                        foreach (PropertyData pd in device.Properties)
                        {  
                            InvokeDebugMessageEvent("USBDetector Event property: " + pd.Name + " - " + pd.Value);
                        }
                    }
                }
                finally
                {
                    // The device and result objects are disposed on every path, including when a
                    // property read throws.
                    if (device != null)
                    {
                        device.Dispose();
                    }
                    result.Dispose();
                }
            }
            results.Dispose();
            searcher.Dispose();
        }

        /// <summary>
        /// Returns all the serial port names that are connected to USB.
        /// </summary>
        private string[] GetUSBDevicePortNames()
        {
            string[] portNames = new string[mUSBDevices.Count];

            for (int i = 0; i < portNames.Length; i++)
            {
                portNames[i] = mUSBDevices[i].COMPort;
            }

            return portNames;
        }

        /// <summary>
        /// Gets the COM port from the device name
        ///
        /// Example name: USB Serial Port (COM27)
        /// </summary>
        /// <param name="pName"></param>
        /// <returns></returns>
        private string GetCOMPortFromName(string pName)
        {
            // The port is the text between the first "(" and the next ")". A name with no "("
            // makes arr[1] throw IndexOutOfRangeException.
            string[] arr = pName.Split('(');
            string[] arr2 = arr[1].Split(')');
            return arr2[0];
        }

        /// <summary> 
        /// Extract the serial number part of a device ID
        /// </summary>
        private string GetSerialFromDeviceID(string pDeviceID)
        {
            // Takes the second backslash-separated segment and its last "+"-separated part. For
            // example, A\B+C+D\E gives D, which ConvertSerialHex passes through or decodes.
            string[] arr = pDeviceID.Split('\\');
            string[] arr2 = arr[1].Split('+');
            string serial = arr2[arr2.Length - 1];

            serial = ConvertSerialHex(serial); 

            return serial;
        }

        private string ConvertSerialHex(string pSerial)
        {
            // A serial without "&" is returned unchanged. Otherwise the rest is read as hex,
            // decoded as UTF-8, trimmed and pair-swapped. If the hex cannot be parsed, no bytes
            // come back and the result is the empty string.
            if (pSerial.Contains("&"))
            {
                // The ampersands only separate the hex text; they are no digits of it.
                byte[] bytes = GetHexStringBytes(pSerial.Replace("&", string.Empty));

                if (bytes.Length > 0)
                {
                    return ReverseSerialNumber(System.Text.Encoding.UTF8.GetString(bytes).Trim());
                }
            }
            else 
            {
                return pSerial;
            }
            return "";
        }

        private string GetSerialFromDependent(string pDeviceID)
        {
            // Keeps the last backslash-separated segment and trims double quotes from its ends, so
            // A\B\C" gives C.
            string[] arr = pDeviceID.Split('\\');
            string serial = arr[arr.Length - 1];
            serial = serial.Trim('\"');

            return serial;
        }

        /// <summary>
        /// This is called when a USB device is connected.
        /// </summary>
        private void OnEventWatcherDeviceCreated(object sender, EventArrivedEventArgs pE)
        {
            // TargetInstance is the Win32_USBControllerDevice instance that was just created.
            ManagementBaseObject instance = (ManagementBaseObject)pE.NewEvent["TargetInstance"];

            // Get relevant information

            string dependent = instance["Dependent"].ToString();

            // Other Dependent paths are ignored without any debug message.
            if (dependent.Contains("VID_0403+PID_6001"))
            {
                // The using block disposes the bound object after its properties are read.
                using (ManagementObject mgmtObj = new ManagementObject(instance["Dependent"].ToString()))
                {
                    if (mgmtObj.GetPropertyValue("Service") != null &&
                        mgmtObj.GetPropertyValue("Service").ToString() == "FTSER2K")
                    {
                        string comPort = GetCOMPortFromName(mgmtObj.GetPropertyValue("Name").ToString());

                        string deviceId = mgmtObj.GetPropertyValue("DeviceID").ToString();

                        string serial = GetSerialFromDeviceID(deviceId);

                        InvokeDebugMessageEvent("USBDetector: device ADDED with serial " + serial + " and COM port " + comPort);

                        USBDevice usbDevice = new USBDevice(comPort, serial);

                        lock (mUSBDevices)
                        {
                            // No duplicate check is made, so a device seen both here and by
                            // ListDevices is listed twice. GetDevice then returns the first match.
                            mUSBDevices.Add(usbDevice);
                        }
                    }
                }
            }
        }

        private void OnEventWatcherDeviceDeleted(object sender, EventArrivedEventArgs pE)
        {
            ManagementBaseObject instance = (ManagementBaseObject)pE.NewEvent["TargetInstance"];

            foreach (PropertyData pd in instance.Properties)
            {
            }

            string dependent = instance["Dependent"].ToString();

            if (dependent.Contains("VID_0403&PID_6001"))
            {
                // The serial comes from the text after the first "=" in Dependent, which is the
                // key value of the entity path.
                string[] tok = dependent.Split('=');
                string serial = GetSerialFromDependent(tok[1].Trim());

                // remove device from list

                USBDevice usbDevice = GetDevice(serial);

                // GetDevice matches by substring, so the entry removed below is the first one
                // whose DeviceId contains the serial.
                InvokeDebugMessageEvent("USBDetector FTDI device removed : serial " + serial + "\n" + dependent);

                // The removed device is taken out of mUSBDevices, so a replug is listed afresh.
                if (usbDevice == null)
                {
                    InvokeDebugMessageEvent("USBDetector UNKNOWN FTDI Device deleted " + dependent);  
                }
                else
                {
                    lock (mUSBDevices)
                    {
                        mUSBDevices.Remove(usbDevice);
                    }

                    // Raised only when ConnectedDevice is set and its upper-cased serial occurs in
                    // the removed entry's DeviceId. Any other unplug only changes the list.
                    if (mConnectedDevice != null &&
                        usbDevice.DeviceId.Contains(mConnectedDevice.SerialNumber.ToUpper()))
                    {
                        InvokeUSBDeviceUnpluggedEvent(mConnectedDevice);
                    }
                }
            }
        }

        /// <summary>
        /// Find a device in the existing set whose serial number contains pSerial
        /// </summary>
        /// <param name="pSerial"></param>
        /// <returns></returns>
        private USBDevice GetDevice(string pSerial)
        {
            // Held for the whole scan so a concurrent add or remove cannot change the list
            // mid-enumeration.
            lock (mUSBDevices)
            {
                foreach (USBDevice usbDevice in mUSBDevices)
                {
                    if (usbDevice.DeviceId.Contains(pSerial))
                    {
                        return usbDevice;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Invert the serial number
        /// </summary>
        private string ReverseSerialNumber(String serialNumber)
        {
            // Swaps each pair of characters, so "ABCD" becomes "BADC".
            serialNumber = serialNumber.Trim();

            StringBuilder buffer = new StringBuilder();

            for (int i = 0; i < serialNumber.Length; i += 2)
            {
                buffer.Append("" + serialNumber[i + 1] + serialNumber[i]);
            }

            serialNumber = buffer.ToString();
            buffer = null;
            return serialNumber;
        }

        /// <summary>
        /// Converts a string of Hex values into byte array equivalent.
        /// Take two chars, join them and convert to letter.
        /// 
        /// 0x41 0x36 should return the value of "A6" 
        /// stored in a byte array not the ansi code that
        /// 0x41 and 0x36 would indicate when interpeted.
        /// </summary>
        private static byte[] GetHexStringBytes(string hex)
        {
            try
            {
                // Spaces are dropped and an odd length gets a leading "0": "ABC" becomes "0ABC"
                // and yields bytes 0x0A and 0xBC. A character that is not a hex digit makes
                // Convert.ToByte throw, and the catch turns that into an empty array.
                if (hex.Contains(" ")) hex = hex.Replace(" ", string.Empty);
                if (hex.Length % 2 == 1) hex = "0" + hex;

                int charCount = (hex.Length / 2);
                byte[] bytes = new byte[charCount];
                for (int i = 0; i < charCount; i++)
                    bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);

                return bytes;
            }
            catch
            {
                return new byte[0];
            }
        }

        private void OnEventWatcherDeviceChanged(object sender, EventArrivedEventArgs pE)
        {

        }

        /// <summary>
        /// Writes the properties of each nested ManagementBaseObject in the event to the console,
        /// one level deep.
        /// </summary>
        private void PrintEventProperties(EventArrivedEventArgs pE)
        {
            foreach (PropertyData pd in pE.NewEvent.Properties)
            {
                // TargetInstance contains details of the physical device

                if (pd.Value is ManagementBaseObject)
                {
                    ManagementBaseObject o = pd.Value as ManagementBaseObject;

                    foreach (PropertyData innerPd in o.Properties)
                    {
                        Console.WriteLine("Event property: {0} - {1}", innerPd.Name, innerPd.Value);
                    }
                }
            }
        }

        #endregion
        #region private methods ---------------

        private void InvokeUSBDeviceUnpluggedEvent(Device pDevice)
        {
            USBDeviceUnplugged ev = USBDeviceUnpluggedEvent;
            if (ev != null)
            {
                ev(pDevice);
            }
        }

        #endregion


        // --------------------------

        private void InvokeDebugMessageEvent(string pMessage)
        {
            // Reached from watcher threads as well as from the thread that called StartListening.
            USBDebugMessage ev = USBDebugMessageEvent;

            if (ev != null)
            {
                ev(pMessage);
            }
        }

        #region class USBDevice
        /// <summary>
        /// A list entry pairing a COM port name with an identifier. The identifier is the converted
        /// serial or, from ListPnpDevices, the PNPDeviceID.
        /// </summary>
        private class USBDevice
        {
            private string mCOMPort;
            private string mDeviceId;

            public USBDevice(string pCOMPort, string pDeviceId)
            {
                mCOMPort = pCOMPort;
                mDeviceId = pDeviceId;
            }

            public string DeviceId
            {
                get { return mDeviceId; }
            }

            public string COMPort
            {
                get { return mCOMPort; }
            }
        }
        #endregion

        #region instance data
        /// <summary>
        /// Adds, removes and GetDevice's search take lock (mUSBDevices).
        /// </summary>
        private List<USBDevice> mUSBDevices = new List<USBDevice>();
        private FTDI mFTDI;
        private Device mConnectedDevice;
        /// <summary>
        /// Shared by both watchers. ListDevices and ListPnpDevices query through a separate local
        /// scope.
        /// </summary>
        private ManagementScope mScope;
        private ManagementEventWatcher mDeleteEventWatcher;
        private ManagementEventWatcher mCreateEventWatcher;
        #endregion
        #endregion
    }
    #endregion
}
