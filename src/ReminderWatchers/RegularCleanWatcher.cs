/*
 * For trial installs only, checks every 180 minutes whether the current user's last scan found
 * anything. If so, it asks the reminder system for a regular-clean reminder carrying the last scan
 * date and found size. Start arms a one-shot timer only for a trial, and the callback re-arms it
 * for another 180 minutes until Stop.
 */
using System;
using System.Threading;
using Common;

namespace CleanMyPCService.ReminderWatchers
{
    public class RegularCleanWatcher
    {
        private Timer updateTimer;
        private object stoppingLockObj = new object();
        private bool stopped = true;

        #region Construction

        public RegularCleanWatcher()
        {
            updateTimer = new Timer(CheckTimeForClean);
        }

        #endregion

        public void Start()
        {
            bool trial;
            lock (stoppingLockObj)
            {
                trial = CleanMyPC.Common.Activation.IsTrial();
                // Non-trial installs leave the timer unarmed and stopped unchanged, so no check
                // ever runs for them.
                if (trial)
                {
                    stopped = false;
                    updateTimer.Change(TimeSpan.FromMinutes(180), TimeSpan.FromMilliseconds(-1));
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

        private void CheckTimeForClean(object state)
        {
            lock (stoppingLockObj)
            {
                if (stopped)
                    return;
            }

            bool? reminder = null;
            DateTime lastDate = CleanMyPC.Common.UserSettings.Current.LastScanDate;
            long foundSize = -1;

            // Unset dates, such as a default DateTime in year 1, fail this test and produce no
            // reminder.
            if (lastDate.Year > 2000)
            {
                reminder = true;//default value of fireReminder - we want perform clean

                if (reminder.Value)
                {
                    // The found size comes from the logged-in user's statistic; it stays -1 when
                    // there is none.
                    CleanMyPC.Common.ScanStatistic info = CleanMyPC.Common.UserSettings.Current.LastTimeScanned.FindByName(Win32API.GetLoggedInUserName());

                    if (info != null)
                    {
                        foundSize = info.FoundSize;
                    }

                    if (foundSize <= 0)//if scan found nothing - don't need to remind
                        reminder = null;
                }
            }

            if (reminder != null)
            {
                // Example: a found size of 5000 gives the fields True, the last scan date
                // formatted with the current culture, and 5000, separated by semicolons after the
                // regular-clean name.
                string cmdline = string.Format("-cmdline {0}={1};{2};{3};{4}",
                    ReminderSecondStageCommandLineParser.ReminderNameTag,
                    ReminderSecondStageCommandLineParser.ReminderNameRegularClean,
                    reminder.Value, lastDate, foundSize);
                CmpProcessCreation.StartReminderSystem(cmdline, -1);
            }

            // Re-armed after every check, whether or not a reminder was sent.
            lock (stoppingLockObj)
            {
                if (!stopped)
                    updateTimer.Change(TimeSpan.FromMinutes(180), TimeSpan.FromMilliseconds(-1));
            }
        }
    }
}
