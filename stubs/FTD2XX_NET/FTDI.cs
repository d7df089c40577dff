// Stand-in for the FTDI D2XX driver wrapper and the USB serial adapter behind it, for machines
// without the driver. Only the members the program calls are here. Each adapter it lists is a TCP
// port on 127.0.0.1, named in the environment variable FTD2XX_DEVICES as
// "serial,description,port;serial,description,port". Whatever listens on that port plays the
// controller. The variable is read on every listing, so adapters can be plugged and unplugged.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public const string DEVICES_VARIABLE = "FTD2XX_DEVICES";

        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR
        }

        public enum FT_DEVICE
        {
            FT_DEVICE_232R = 5,
            FT_DEVICE_UNKNOWN = 3
        }

        public class FT_DEVICE_INFO_NODE
        {
            public FT_DEVICE Type;
            public uint LocId;
            public string SerialNumber;
            public string Description;
            /// <summary>
            /// Port has no counterpart in the driver's device node; it is only how this stub finds
            /// the TCP listener.
            /// </summary>
            public int Port;
        }

        public class FT232R_EEPROM_STRUCTURE
        {
            public string Manufacturer;
            public string Description;
        }

        public class FT_EXCEPTION : Exception
        {
            public FT_EXCEPTION(string pMessage) : base(pMessage)
            {
            }
        }

        // EEPROM contents written per serial number, kept for the life of the process.
        private static readonly Dictionary<string, FT232R_EEPROM_STRUCTURE> mEEPROMs = new Dictionary<string, FT232R_EEPROM_STRUCTURE>();

        private Socket mSocket;
        private string mSerialNumber;

        #region Listing and opening

        public FT_STATUS GetNumberOfDevices(ref uint pNrDevices)
        {
            pNrDevices = (uint)ListDevices().Count;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] pDeviceList)
        {
            List<FT_DEVICE_INFO_NODE> lDevices = ListDevices();
            if (lDevices.Count > pDeviceList.Length)
            {
                throw new FT_EXCEPTION("The supplied array is too small for the device list.");
            }
            lDevices.CopyTo(pDeviceList);
            return FT_STATUS.FT_OK;
        }

        private static List<FT_DEVICE_INFO_NODE> ListDevices()
        {
            List<FT_DEVICE_INFO_NODE> lDevices = new List<FT_DEVICE_INFO_NODE>();
            string lSetting = Environment.GetEnvironmentVariable(DEVICES_VARIABLE) ?? "";
            foreach (string lEntry in lSetting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] lFields = lEntry.Split(',');
                FT_DEVICE_INFO_NODE lNode = new FT_DEVICE_INFO_NODE();
                lNode.Type = FT_DEVICE.FT_DEVICE_232R;
                lNode.LocId = (uint)(lDevices.Count + 1);
                lNode.SerialNumber = lFields[0];
                lNode.Description = lFields[1];
                lNode.Port = int.Parse(lFields[2]);
                lock (mEEPROMs)
                {
                    FT232R_EEPROM_STRUCTURE lEEPROM;
                    if (mEEPROMs.TryGetValue(lNode.SerialNumber, out lEEPROM))
                    {
                        lNode.Description = lEEPROM.Description;
                    }
                }
                lDevices.Add(lNode);
            }
            return lDevices;
        }

        public FT_STATUS OpenBySerialNumber(string pSerialNumber)
        {
            FT_DEVICE_INFO_NODE lNode = ListDevices().Find(lDevice => lDevice.SerialNumber == pSerialNumber);
            if (lNode == null)
            {
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            }
            Socket lSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                lSocket.Connect("127.0.0.1", lNode.Port);
            }
            catch (SocketException)
            {
                lSocket.Close();
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            mSocket = lSocket;
            mSerialNumber = pSerialNumber;
            return FT_STATUS.FT_OK;
        }

        public bool IsOpen
        {
            get { return mSocket != null; }
        }

        public FT_STATUS Close()
        {
            Socket lSocket = mSocket;
            mSocket = null;
            if (lSocket == null)
            {
                return FT_STATUS.FT_INVALID_HANDLE;
            }
            lSocket.Close();
            return FT_STATUS.FT_OK;
        }

        #endregion

        #region Data transfer

        public FT_STATUS Write(byte[] pData, int pNrBytes, ref uint pNrBytesWritten)
        {
            Socket lSocket = mSocket;
            if (lSocket == null)
            {
                return FT_STATUS.FT_INVALID_HANDLE;
            }
            try
            {
                pNrBytesWritten = (uint)lSocket.Send(pData, pNrBytes, SocketFlags.None);
                return FT_STATUS.FT_OK;
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                return FT_STATUS.FT_IO_ERROR;
            }
        }

        /// <summary>
        /// Once the peer has closed the connection and nothing is left to read, the adapter counts
        /// as gone: FT_IO_ERROR, as the driver answers for an unplugged device.
        /// </summary>
        public FT_STATUS GetRxBytesAvailable(ref uint pNrBytes)
        {
            Socket lSocket = mSocket;
            if (lSocket == null)
            {
                return FT_STATUS.FT_INVALID_HANDLE;
            }
            try
            {
                int lAvailable = lSocket.Available;
                if (lAvailable == 0 && lSocket.Poll(0, SelectMode.SelectRead) && lSocket.Available == 0)
                {
                    return FT_STATUS.FT_IO_ERROR;
                }
                pNrBytes = (uint)lSocket.Available;
                return FT_STATUS.FT_OK;
            }
            catch (SocketException)
            {
                return FT_STATUS.FT_IO_ERROR;
            }
            catch (ObjectDisposedException)
            {
                return FT_STATUS.FT_INVALID_HANDLE;
            }
        }

        /// <summary>
        /// Receive returns once any bytes arrive, possibly fewer than pNrBytes, and it waits
        /// without limit because SetTimeouts is ignored; the driver's Read waits for the full count
        /// until its read timeout.
        /// </summary>
        public FT_STATUS Read(byte[] pData, uint pNrBytes, ref uint pNrBytesRead)
        {
            Socket lSocket = mSocket;
            if (lSocket == null)
            {
                return FT_STATUS.FT_INVALID_HANDLE;
            }
            try
            {
                pNrBytesRead = (uint)lSocket.Receive(pData, (int)pNrBytes, SocketFlags.None);
                return FT_STATUS.FT_OK;
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                return FT_STATUS.FT_IO_ERROR;
            }
        }

        /// <summary>
        /// Mask 1 drops what has arrived and not been read; mask 2, the send side, has nothing
        /// pending here.
        /// </summary>
        public FT_STATUS Purge(uint pMask)
        {
            Socket lSocket = mSocket;
            if (lSocket == null)
            {
                return FT_STATUS.FT_INVALID_HANDLE;
            }
            if ((pMask & 1) != 0 && lSocket.Available > 0)
            {
                lSocket.Receive(new byte[lSocket.Available]);
            }
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Sets the handle whenever data is waiting, until the connection ends.
        /// </summary>
        public FT_STATUS SetEventNotification(uint pEventMask, EventWaitHandle pEventHandle)
        {
            Socket lSocket = mSocket;
            if (lSocket == null)
            {
                return FT_STATUS.FT_INVALID_HANDLE;
            }
            new Thread(() => SignalArrivals(lSocket, pEventHandle)) { IsBackground = true }.Start();
            return FT_STATUS.FT_OK;
        }

        private void SignalArrivals(Socket pSocket, EventWaitHandle pEventHandle)
        {
            try
            {
                while (pSocket == mSocket)
                {
                    if (pSocket.Poll(100000, SelectMode.SelectRead))
                    {
                        // readable also once the peer has closed: the reader then finds the
                        // IO error and closes this handle, which ends the loop
                        pEventHandle.Set();
                        Thread.Sleep(1);
                    }
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
            }
        }

        #endregion

        #region Port settings and resets

        /// <summary>
        /// Like the other settings and reset calls below, this one ignores its arguments and only
        /// reports whether a connection is open, whereas the driver applies them to the adapter.
        /// </summary>
        public FT_STATUS SetBaudRate(uint pBaudRate)
        {
            return OpenStatus();
        }

        public FT_STATUS SetDataCharacteristics(byte pDataBits, byte pStopBits, byte pParity)
        {
            return OpenStatus();
        }

        public FT_STATUS SetTimeouts(uint pReadTimeout, uint pWriteTimeout)
        {
            return OpenStatus();
        }

        public FT_STATUS SetResetPipeRetryCount(uint pResetPipeRetryCount)
        {
            return OpenStatus();
        }

        public FT_STATUS SetLatency(byte pLatency)
        {
            return OpenStatus();
        }

        public FT_STATUS GetCOMPort(out string pComPortName)
        {
            // The name comes from the position in the listing: the first listed adapter gives
            // COM1, and a serial that is no longer listed gives COM0. The driver instead returns
            // the port Windows assigned.
            pComPortName = IsOpen ? "COM" + (ListDevices().FindIndex(lDevice => lDevice.SerialNumber == mSerialNumber) + 1) : "";
            return OpenStatus();
        }

        public FT_STATUS CyclePort()
        {
            return OpenStatus();
        }

        public FT_STATUS ResetPort()
        {
            return OpenStatus();
        }

        public FT_STATUS ResetDevice()
        {
            return OpenStatus();
        }

        private FT_STATUS OpenStatus()
        {
            return IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_INVALID_HANDLE;
        }

        #endregion

        #region EEPROM

        public FT_STATUS ReadFT232REEPROM(FT232R_EEPROM_STRUCTURE pEEPROM)
        {
            if (!IsOpen)
            {
                return FT_STATUS.FT_INVALID_HANDLE;
            }
            FT_DEVICE_INFO_NODE lNode = ListDevices().Find(lDevice => lDevice.SerialNumber == mSerialNumber);
            lock (mEEPROMs)
            {
                FT232R_EEPROM_STRUCTURE lEEPROM;
                pEEPROM.Manufacturer = mEEPROMs.TryGetValue(mSerialNumber, out lEEPROM) ? lEEPROM.Manufacturer : "FTDI";
                pEEPROM.Description = lNode != null ? lNode.Description : "";
            }
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Only the two fields are kept, in process memory, and they are lost when the process
        /// exits; the driver writes them to the chip.
        /// </summary>
        public FT_STATUS WriteFT232REEPROM(FT232R_EEPROM_STRUCTURE pEEPROM)
        {
            if (!IsOpen)
            {
                return FT_STATUS.FT_INVALID_HANDLE;
            }
            lock (mEEPROMs)
            {
                mEEPROMs[mSerialNumber] = new FT232R_EEPROM_STRUCTURE { Manufacturer = pEEPROM.Manufacturer, Description = pEEPROM.Description };
            }
            return FT_STATUS.FT_OK;
        }

        #endregion
    }
}
