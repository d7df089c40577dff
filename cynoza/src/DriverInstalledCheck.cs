/*
 * Polls twice a second, on a System.Timers.Timer, for ftd2xx.dll in the Windows system folder.
 * StartDriverPolling creates the timer, and each Elapsed tick calls IsDriverInstalled and, on
 * success, InvokeDriverInstalledEvent. The event fires again on every tick while the file is
 * present, until StopDriverPolling is called. All state is static, so every caller shares the one
 * timer and the one event.
 */
using System;
using System.IO;

namespace _cynoza
{
        /// <summary>
        /// Polls for the presence of the USB driver library.
        /// </summary>
        public class DriverInstalledCheck
        {
                //------------------------------------------------
                // events

                // -----------------------------------------------
                // DriverInstalled
                // -----------------------------------------------
                public delegate void DriverInstalled();

                /// <summary>
                /// Static, so subscriptions outlive any Start/Stop cycle. Handlers run on the
                /// thread pool thread that delivers the Elapsed tick, not on the thread that
                /// started polling.
                /// </summary>
                public static event DriverInstalled DriverInstalledEvent;

                //------------------------------------------------
                // instance data

                private static System.Timers.Timer mDriverInstalledTimer;

                //------------------------------------------------
                // Public interface

                // -----------------------------------------------
                public static void StartDriverPolling()
                {
                        // Calling Start again stops the timer it replaces.
                        if (mDriverInstalledTimer != null)
                        {
                                StopDriverPolling();
                        }
                        mDriverInstalledTimer = new System.Timers.Timer();
                        // Interval is in milliseconds, so the first check comes 500 ms after
                        // Start, not at once.
                        mDriverInstalledTimer.Interval = 500;
                        mDriverInstalledTimer.Elapsed += new System.Timers.ElapsedEventHandler(DriverInstalledTimerElapsed);
                        mDriverInstalledTimer.Start();
                }

                // -----------------------------------------------
                public static void StopDriverPolling()
                {
                        // A fresh delegate removes the earlier subscription because delegates
                        // compare equal by target and method. Must follow StartDriverPolling,
                        // since the field is only assigned there.
                        mDriverInstalledTimer.Elapsed -= new System.Timers.ElapsedEventHandler(DriverInstalledTimerElapsed);
                        mDriverInstalledTimer.Stop();
                        mDriverInstalledTimer.Dispose();
                }

                // -----------------------------------------------
                private static void DriverInstalledTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
                {
                        // The check runs on every tick, so an installed library raises the event
                        // repeatedly rather than once.
                        if (IsDriverInstalled())
                        {
                                InvokeDriverInstalledEvent();
                        }
                }

                // -----------------------------------------------
                public static bool IsDriverInstalled()
                {
                        return CheckDriverExistanceAndVersion();
                }

                // -----------------------------------------------
                private static bool CheckDriverExistanceAndVersion()
                {
                        System.PlatformID os = Environment.OSVersion.Platform;

                        // On Unix or macOS the disk is never searched and the result is false.
                        if (os == PlatformID.MacOSX || os == PlatformID.Unix)
                        {
                                return false;
                        }

                        string sysDir = Environment.GetFolderPath(Environment.SpecialFolder.System);

                        if (sysDir != null)
                        {
                                DirectoryInfo di = new DirectoryInfo(sysDir);
                                if (di != null)
                                {
                                        // Only the system folder itself is searched, not its
                                        // subfolders. Only the file's presence is tested; no
                                        // version is read despite the method's name.
                                        FileInfo[] files = di.GetFiles("ftd2xx.dll");

                                        if (files != null && files.Length > 0)
                                        {
                                                return true;
                                        }
                                }
                        }
                        return false;
                }

                // -----------------------------------------------
                private static void InvokeDriverInstalledEvent()
                {
                        // The event is read once, so a handler removed on another thread after the
                        // check is still called safely.
                        DriverInstalled handler = DriverInstalledEvent;
                        if (handler != null)
                        {
                                handler();
                        }
                }
        }
}
