using System;
using System.Timers;
using _cynoza;

namespace _BELDETEC
{
    /// <summary>
    /// The LPG controller's settings. ReadSettings sends "\rv@\r" and, after its echo, takes the
    /// reply "version-cylinders-minimum-default-maximum" up to its terminator. Each Update sends
    /// one command and waits for its echo. Every read or update ends exactly once: a read in
    /// SettingsReadEvent or SettingsReadFailureEvent, an update in ValueUpdatedEvent, also when
    /// the controller stays silent for 3 s.
    /// </summary>
    public class LPGSettings
    {
        private const string READ_COMMAND = "\rv@\r";

        private const int TIMEOUT = 3000;

        private static readonly char[] TERMINATORS = { ' ', '\r', '\f' };

        private string mVersion;

        private int mNrCylinders;

        private int mMinValvePosition;

        private int mDefaultValvePosition;

        private int mMaxValvePosition;

        private DeviceConnection mConnection;

        private Device mConnectedDevice;

        private readonly object mLock = new object();

        // the command under way and what came back since it was sent
        private string mCommand;

        private string mReceived = "";

        private bool mReceivedCommand;

        private bool mBusy;

        private Timer mTimeoutTimer;

        public delegate void SettingsRead(Device pDevice, LPGSettings pSettings);

        public delegate void SettingsReadFailure(Device pDevice, LPGSettings pSettings);

        public delegate void ValueUpdated(Device pDevice, LPGSettings pSettings);

        public event SettingsRead SettingsReadEvent;

        public event SettingsReadFailure SettingsReadFailureEvent;

        public event ValueUpdated ValueUpdatedEvent;

        public string Version
        {
            get { return mVersion; }
        }

        public int NrCylinders
        {
            get { return mNrCylinders; }
        }

        public int MinValvePosition
        {
            get { return mMinValvePosition; }
        }

        public int DefaultValvePosition
        {
            get { return mDefaultValvePosition; }
        }

        public int MaxValvePosition
        {
            get { return mMaxValvePosition; }
        }

        public void ReadSettings(DeviceConnection pConnection, Device pConnectedDevice)
        {
            mConnection = pConnection;
            mConnectedDevice = pConnectedDevice;
            Send(READ_COMMAND);
        }

        /// <summary>
        /// The updates go to the connection of the last read: settings are only edited after one.
        /// </summary>
        public void UpdateNrCylinders(int pNrCylinders)
        {
            Send("\rc" + pNrCylinders + "@\r");
        }

        public void UpdateMin(int pMinValvePosition)
        {
            Send("\rl" + pMinValvePosition + "@\r");
        }

        public void UpdateDefault(int pDefaultValvePosition)
        {
            Send("\rd" + pDefaultValvePosition + "@\r");
        }

        public void UpdateMax(int pMaxValvePosition)
        {
            Send("\rh" + pMaxValvePosition + "@\r");
        }

        private void Send(string pCommand)
        {
            Timer lTimer = new Timer(TIMEOUT);
            lTimer.AutoReset = false;
            lTimer.Elapsed += (pSender, pE) => OnTimeout(lTimer);
            lock (mLock)
            {
                mCommand = pCommand;
                mReceived = "";
                mReceivedCommand = false;
                mBusy = true;
                mTimeoutTimer = lTimer;
                mConnection.CharacterReceivedEvent += OnCharacterReceived;
                lTimer.Start();
            }
            if (!mConnection.WriteMultiChar(pCommand))
            {
                Finish(false);
            }
        }

        private void OnCharacterReceived(string pChar)
        {
            bool? lSucceeded = null;
            lock (mLock)
            {
                if (!mBusy)
                {
                    return;
                }
                mReceived += pChar;
                int lEchoIndex = mReceived.IndexOf(mCommand, StringComparison.Ordinal);
                if (!mReceivedCommand && lEchoIndex >= 0)
                {
                    mReceivedCommand = true;
                    mReceived = mReceived.Substring(lEchoIndex + mCommand.Length);
                }
                if (mReceivedCommand)
                {
                    if (mCommand != READ_COMMAND)
                    {
                        lSucceeded = true;
                    }
                    else
                    {
                        string lReply = mReceived.TrimStart(TERMINATORS);
                        int lEnd = lReply.IndexOfAny(TERMINATORS);
                        if (lEnd >= 0)
                        {
                            lSucceeded = ParseSettings(lReply.Substring(0, lEnd));
                        }
                    }
                }
            }
            if (lSucceeded.HasValue)
            {
                Finish(lSucceeded.Value);
            }
        }

        /// <summary>
        /// "12-4-20-45-80" gives version 1.2, 4 cylinders and valve positions 20, 45 and 80. A
        /// version without a dot gets one after its first digit, as TuneSettings does.
        /// </summary>
        private bool ParseSettings(string pReply)
        {
            string[] lFields = pReply.Split('-');
            int lNrCylinders, lMin, lDefault, lMax;
            if (lFields.Length != 5 || lFields[0].Length < 2 ||
                !int.TryParse(lFields[1], out lNrCylinders) || !int.TryParse(lFields[2], out lMin) ||
                !int.TryParse(lFields[3], out lDefault) || !int.TryParse(lFields[4], out lMax))
            {
                return false;
            }
            mVersion = lFields[0].Contains(".") ? lFields[0] : lFields[0][0] + "." + lFields[0][1];
            mNrCylinders = lNrCylinders;
            mMinValvePosition = lMin;
            mDefaultValvePosition = lDefault;
            mMaxValvePosition = lMax;
            return true;
        }

        private void OnTimeout(Timer pTimer)
        {
            lock (mLock)
            {
                // a timer of an earlier command that has already ended
                if (pTimer != mTimeoutTimer)
                {
                    return;
                }
            }
            Finish(false);
        }

        /// <summary>
        /// Unhooks and raises the ending event, once per command. The handler is unhooked before
        /// the event, so a listener can start the next command.
        /// </summary>
        private void Finish(bool pSucceeded)
        {
            string lCommand;
            lock (mLock)
            {
                if (!mBusy)
                {
                    return;
                }
                mBusy = false;
                lCommand = mCommand;
                mConnection.CharacterReceivedEvent -= OnCharacterReceived;
                mTimeoutTimer.Dispose();
                mTimeoutTimer = null;
            }
            if (lCommand != READ_COMMAND)
            {
                InvokeValueUpdatedEvent(mConnectedDevice, this);
            }
            else if (pSucceeded)
            {
                InvokeSettingsReadEvent(mConnectedDevice, this);
            }
            else
            {
                InvokeSettingsReadFailureEvent(mConnectedDevice, this);
            }
        }

        private void InvokeSettingsReadEvent(Device pDevice, LPGSettings pSettings)
        {
            if (SettingsReadEvent != null)
            {
                SettingsReadEvent(pDevice, pSettings);
            }
        }

        private void InvokeSettingsReadFailureEvent(Device pDevice, LPGSettings pSettings)
        {
            if (SettingsReadFailureEvent != null)
            {
                SettingsReadFailureEvent(pDevice, pSettings);
            }
        }

        private void InvokeValueUpdatedEvent(Device pDevice, LPGSettings pSettings)
        {
            if (ValueUpdatedEvent != null)
            {
                ValueUpdatedEvent(pDevice, pSettings);
            }
        }
    }
}
