/*
 * Reads a version string and a cylinder count from a device over a DeviceConnection. ReadSettings
 * subscribes to the connection's characters, starts a 3-second timer and writes the request.
 * OnCharacterReceived buffers characters until the echoed request and a long enough reply arrive,
 * then parses them and raises SettingsReadEvent. The timer or a failed write calls
 * OnFailureReadSettings, which raises SettingsReadFailureEvent. Both outcomes unsubscribe and
 * dispose the timer, and mReading under mLock lets only the first run.
 */
using System;
using System.Timers;

namespace _cynoza
{

	public class TuneSettings
	{
		private string mVersion;

		private string mNrCylinders;

		private bool mReceivedSettingsCommand;

		private DeviceConnection mConnection;

		private Device mConnectedDevice;

		private Timer mReadSettingsTimeoutTimer;

		private LogWriter mLogWriter;

		// Set while a read is under way. The reply and the timeout each end the read only if it
		// is still set, so one read raises one event.
		private bool mReading;

		private readonly object mLock = new object();

		public DeviceConnection Connection
		{
			get
			{
				return mConnection;
			}
			set
			{
				mConnection = value;
			}
		}

		public Device ConnectedDevice
		{
			get
			{
				return mConnectedDevice;
			}
			set
			{
				mConnectedDevice = value;
			}
		}

		public string NrCylinders
		{
			get
			{
				return mNrCylinders;
			}
			set
			{
				mNrCylinders = value;
			}
		}

		public string Version
		{
			get
			{
				return mVersion;
			}
			set
			{
				mVersion = value;
			}
		}

		public delegate void SettingsRead(Device pDevice, TuneSettings pSettings);

		public delegate void SettingsReadFailure(Device pDevice, TuneSettings pSettings);

		private string mReceivedSettings = "";

		public void ReadSettings(DeviceConnection pConnection, Device pConnectedDevice, LogWriter pLogWriter)
		{
			mConnection = pConnection;
			mConnectedDevice = pConnectedDevice;
			mLogWriter = pLogWriter;
			mReceivedSettingsCommand = false;
			mReading = true;
			mConnection.CharacterReceivedEvent += OnCharacterReceived;
			mReceivedSettings = "";
			mReadSettingsTimeoutTimer = new Timer()
			{
				Interval = 3000
			};
			 mReadSettingsTimeoutTimer.Elapsed += OnFailureReadSettings;
			 mReadSettingsTimeoutTimer.Start();
			// The timer is already running when the write fails, so the failure handler stops it
			// and mReading keeps a late Elapsed from raising a second failure.
			if (!mConnection.WriteMultiChar("\rv@\r"))
			{
				pLogWriter.Log("ReadSettings: Failed to write v@");
				 OnFailureReadSettings(null, null);
			}
		}

		public void OnCharacterReceived(string pChar)
		{
			mReceivedSettings += pChar;
			// The echo marks the start of the reply and is cut out; characters that came before it
			// stay in the buffer.
			if (mReceivedSettings.Contains("\rv@\r"))
			{
				mReceivedSettingsCommand = true;
				mReceivedSettings = mReceivedSettings.Replace("\rv@\r", "");
			}
			if (mReceivedSettingsCommand)
			{
				foreach (char chr in pChar)
				{
					// Only a space, carriage return or form feed in the newest chunk ends the
					// read, and only once 14 or more characters are buffered; with 10 buffered, a
					// terminator is ignored.
					if ((chr == ' ' || chr == '\r' || chr == '\f') && mReceivedSettings.Length >= 14)
					{
						lock (mLock)
						{
							if (!mReading)
							{
								break;
							}
							mReading = false;
						}
						mLogWriter.Log("ReadSettings: Succesfully read settings : " + mReceivedSettings);
						// Splits on '-' into at most 10 fields: field 0 is the version, field 1
						// the cylinder count. A version without a dot gets one after its first
						// character, so "12" becomes "1.2".
						string[] fields = mReceivedSettings.Split("-".ToCharArray(), 10);
						mVersion = fields[0];
						if (!mVersion.Contains("."))
						{
							mVersion = mVersion[0] + "." + mVersion[1];
						}
						mNrCylinders = fields[1];
						mConnection.CharacterReceivedEvent -= OnCharacterReceived;
						mReadSettingsTimeoutTimer.Elapsed -= OnFailureReadSettings;
						mReadSettingsTimeoutTimer.Stop();
						mReadSettingsTimeoutTimer.Dispose();
						mReceivedSettingsCommand = true;
						mReadSettingsTimeoutTimer.Stop();
						InvokeSettingsReadEvent(mConnectedDevice, this);
						break;
					}
				}
			}
		}

		/// <summary>
		/// Runs on a timer thread after 3000 ms, or directly from ReadSettings; the arguments are
		/// not used.
		/// </summary>
		private void OnFailureReadSettings(object pSource, ElapsedEventArgs pE)
		{
			lock (mLock)
			{
				if (!mReading)
				{
					return;
				}
				mReading = false;
			}
			mReadSettingsTimeoutTimer.Elapsed -= OnFailureReadSettings;
			mReadSettingsTimeoutTimer.Stop();
			mReadSettingsTimeoutTimer.Dispose();
			mReceivedSettings = "";
			mReceivedSettingsCommand = false;
			mConnection.CharacterReceivedEvent -= OnCharacterReceived;
			InvokeSettingsReadFailureEvent(mConnectedDevice, this);
		}

		public event SettingsRead SettingsReadEvent;

		public event SettingsReadFailure SettingsReadFailureEvent;

		private void InvokeSettingsReadEvent(Device pDevice, TuneSettings pSettings)
		{
			if (SettingsReadEvent != null)
			{
				SettingsReadEvent(pDevice, pSettings);
			}
		}

		private void InvokeSettingsReadFailureEvent(Device pDevice, TuneSettings pSettings)
		{
			if (SettingsReadFailureEvent != null)
			{
				SettingsReadFailureEvent(pDevice, pSettings);
			}
		}
	}
}
