/*
 * Decides, once per logged-in user, whether to ask the reminder system for a cleanup popup, based
 * on the user's last scan result, the hibernation file size and system disk space. Start arms a
 * one-shot timer with zero delay, but only the first time a given user name is seen, and the
 * callback does not re-arm it. The callback builds a set of popup flags. A registry marker checked
 * in StartReminder can then veto the launch once, and otherwise the flags and sizes are passed on
 * the reminder command line. Activated non-trial installs get no popup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ReminderSystem.Reminders;
using Common;
using Common.Settings;
using Common.Environment;
using Microsoft.Win32;

namespace CleanMyPCService.ReminderWatchers
{
    public class PopupFiring
    {
        private Timer updateTimer;
        private object stoppingLockObj = new object();
        private bool stopped = true;

        /// <summary>
        /// User names for which a check has been scheduled. Entries are never removed in this
        /// class, so each user gets at most one check for the object's lifetime.
        /// </summary>
        private List<string> startedForUsers = new List<string>();

        #region Construction

        public PopupFiring()
        {
            updateTimer = new Timer(CheckPopupsAndFire);
        }

        #endregion

        public void Start()
        {
            lock (stoppingLockObj)
            {
                string userName = Win32API.GetLoggedInUserName();
                // A repeated Start for the same user, even after Stop, leaves the timer and the
                // stopped flag untouched.
                if (!startedForUsers.Contains(userName))
                {
                    stopped = false;
                    startedForUsers.Add(userName);
                    // Fires once immediately; there is no period and the callback does not
                    // reschedule.
                    updateTimer.Change(TimeSpan.Zero, TimeSpan.FromMilliseconds(-1));
                }
            }
        }

        public void Stop()
        {
            lock (stoppingLockObj)
            {
                updateTimer.Change(-1, -1);
                stopped = true;
            }
        }

        private void CheckPopupsAndFire(object state)
        {
            lock (stoppingLockObj)
            {
                if (stopped)
                    return;
            }

            // _FIRST_ means no popup; any other value at the end triggers a launch.
            PopupType popup = PopupType._FIRST_;

            long trashSize = 0, hiberfileSize = 0;
            // Any exception in this block is swallowed and the popup value built so far is kept,
            // so a failure after _GENERAL_ was set still leads to a launch.
            try
            {
                // Stays -1 when the user has no saved scan statistic, which fails the trashSize >
                // 0 test below.
                long foundSize = -1;
                CleanMyPCService.Log("Check for user: " + Win32API.GetLoggedInUserName());
                CleanMyPC.Common.ScanStatistic info = CleanMyPC.Common.UserSettings.Current.LastTimeScanned.FindByName(Win32API.GetLoggedInUserName());
                if (info != null)
                {
                    CleanMyPCService.Log(string.Format("info = {0}", info));
                    foundSize = info.FoundSize;
                }
                // Activated non-trial installs return here before any flag is set, so no popup is
                // considered.
                if (CleanMyPC.Common.Activation.IsActivated && !CleanMyPC.Common.Activation.IsTrial())
                {
                    return;
                }

                trashSize = foundSize;
                if (trashSize > 0)
                {
                    RegistryHelper helper = new RegistryHelper();
                    hiberfileSize = helper.GetHiberfileSize();

                    // _GENERAL_ is the base flag. The size checks below add bits with OR, and the
                    // combined value is sent as an int.
                    popup = PopupType._GENERAL_;

                    // Example: 1.5 GB of found files plus a 1 GB hibernation file is 2.5 GB, which
                    // is over the 2 GiB limit (2147483648 bytes), so the 2GB bit is added.
                    if (trashSize + hiberfileSize > 2L*1024*1024*1024)
                        popup |= PopupType._2GB_;

                    // A failure reading disk info only drops the 10 percent bit; flags already set
                    // remain.
                    try
                    {
                        long size = SystemProfiler.GetSystemDiskInfo(SystemDiskInfoType.TotalSize);
                        long free = SystemProfiler.GetSystemDiskInfo(SystemDiskInfoType.AvailableFreeSpace);

                        // Both tests must hold: free space below 30 percent of the disk, and
                        // reclaimable size above 10 percent of free. Example: a 100 GB disk with
                        // 20 GB free passes the first test (20 < 30), and 2.5 GB exceeds 2 GB, so
                        // the bit is set.
                        if ((free < 0.3*size) && ((trashSize + hiberfileSize) > (0.1 * free)))
                        {
                            popup |= PopupType._10PERCENT_;
                        }
                    }
                    catch
                    { }
                }
            }
            catch { }

            if (popup != PopupType._FIRST_)
            {
                // StartReminder runs only when a popup is due, so the registry marker is consumed
                // only then.
                if (StartReminder())
                {
                    // After the general name come semicolon-separated fields: the flag bits as an
                    // integer, the found size and the hibernation size. Session -1 is passed
                    // instead of a specific session id.
                    string cmdline = "-cmdline " + ReminderSecondStageCommandLineParser.ReminderNameTag + "=" + ReminderSecondStageCommandLineParser.ReminderNameGeneral + ";" + (int)popup + ";" + trashSize + ";" + hiberfileSize;
                    CmpProcessCreation.StartReminderSystem(cmdline, -1);
                }
            }
        }

        /// <summary>
        /// Returns false, and deletes the marker, when the named value exists under HKLM
        /// Software\Diagnostics; a missing key or value returns true. One marker therefore vetoes
        /// exactly one popup.
        /// </summary>
        private bool StartReminder()
        {
            bool firstStart = true;

            RegistryKey diagnostics = null;
            try
            {
                // Opened writable because the value may be deleted. The finally closes the key
                // even if reading or deleting throws, but the exception itself is not caught here.
                diagnostics = Registry.LocalMachine.OpenSubKey(@"Software\Diagnostics", true);
                if (diagnostics != null)
                {
                    string[] values = diagnostics.GetValueNames();
                    List<string> allValues = new List<string>(values);
                    if (allValues.Contains("Faster Computer reminder"))
                    {
                        firstStart = false;
                        diagnostics.DeleteValue("Faster Computer reminder");
                    }
                }
            }
            finally
            {
                if (diagnostics != null)
                    diagnostics.Close();
            }

            return firstStart;
        }

        /// <summary>
        /// Sends the general reminder name with no flags or sizes, and only for activated non-trial
        /// installs, the same condition that makes CheckPopupsAndFire return early.
        /// </summary>
        public void ClosePopups()
        {
            if (CleanMyPC.Common.Activation.IsActivated)
            {
                if (!CleanMyPC.Common.Activation.IsTrial())
                {
                    CmpProcessCreation.StartReminderSystem(
                        string.Format("-cmdline {0}={1}", ReminderSecondStageCommandLineParser.ReminderNameTag, ReminderSecondStageCommandLineParser.ReminderNameGeneral),
                        -1);
                }
            }
        }
    }
}
