/*
 * Writes timestamped lines to one file whose path is fixed at construction. StartLogging replaces
 * any existing file and opens it, Log writes only while it is open, and StopLogging closes it.
 */
using System;
using System.IO;
using System.Text;

namespace _cynoza
{
	public class LogWriter
	{
		private string mPath;

		private StreamWriter mLogWriter;

		public LogWriter(string pPath, string pName)
		{
			mPath = Path.Combine(pPath, pName);
		}

		public void Log(string pText)
		{
			if (mLogWriter != null)
			{
				StringBuilder stringBuilder = new StringBuilder();
				// The time is 24-hour with no date, e.g. "14:05:09 text".
				stringBuilder.Append(DateTime.Now.ToString("HH:mm:ss"));
				stringBuilder.Append(" ");
				stringBuilder.Append(pText);
				if (mLogWriter != null)
				{
					mLogWriter.WriteLine(stringBuilder.ToString());
					// Each line is flushed at once, so it is on disk even if StopLogging is never
					// called.
					mLogWriter.Flush();
				}
			}
		}

		public void StartLogging()
		{
			if (File.Exists(mPath))
			{
				File.Delete(mPath);
			}
			mLogWriter = File.CreateText(mPath);
		}

		public void StopLogging()
		{
			if (mLogWriter != null)
			{
				mLogWriter.Close();
				mLogWriter.Dispose();
				mLogWriter = null;
			}
		}
	}
}
