/*
 * Collects paths reported by a static file-deletion event and, once deletions pause, asks the
 * reminder system for either a notice about one specific deleted executable or a count of
 * cleaned-up entries. Each deletion restarts a two-second one-shot timer, so a burst of deletions
 * yields a single callback. The watcher also tracks whether the trash monitor service reports its
 * automatic cleanup window as open, following the service across instance changes. While that
 * window is shown, the count notice is skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CleanMyPCService.WCFServices.TrashMonitor;
using System.Security.Permissions;
using System.Threading;
using Common;

namespace CleanMyPCService.ReminderWatchers
{
    public class RecycledFilesWatcher
    {
        private Timer notifyTimer;
        /// <summary>
        /// Mirrors the latest state reported by the current trash monitor service instance; guarded
        /// by its own lock.
        /// </summary>
        private bool otherWindowShown;
        /// <summary>
        /// Paths waiting for the next notification. The deletion handler fills the list and the
        /// timer callback drains it, both under listUsageLockObj.
        /// </summary>
        private List<string> recycledFilesAndFolders = new List<string>();

        private object listUsageLockObj = new object();
        private object stoppingLockObj = new object();
        private bool stopped = true;
        private object otherWindowShowingClosingLockObj = new object();

        #region Construction

        public RecycledFilesWatcher()
        {
            notifyTimer = new Timer(NotifyFilesDeleted);

            // Subscribing to InstanceChanged before reading Instance lets the handler below move
            // the window-state subscription to any later instance.
            TrashMonitorNTService.InstanceChanged += TrashMonitorNTService_InstanceChanged;
            TrashMonitorNTService service = TrashMonitorNTService.Instance;
            if (service != null)
            {
                service.AutomaticCleanupWindowIsOpenChanged += TrashMonitorNTService_AutomaticCleanupWindowIsOpenChanged;
            }
        }

        #endregion

        public void Start()
        {
            lock (stoppingLockObj)
            {
                CleanMyPCWatcher.FileSystemEntryDeleted += CleanMyPCWatcher_FileSystemEntryDeleted;
                stopped = false;
            }
        }

        /// <summary>
        /// Detaches from the old instance first, so a replaced service no longer updates
        /// otherWindowShown.
        /// </summary>
        private void TrashMonitorNTService_InstanceChanged(TrashMonitorNTService newInstance, TrashMonitorNTService oldInstance)
        {
            if (oldInstance != null)
            {
                oldInstance.AutomaticCleanupWindowIsOpenChanged -= TrashMonitorNTService_AutomaticCleanupWindowIsOpenChanged;
            }
            if (newInstance != null)
            {
                newInstance.AutomaticCleanupWindowIsOpenChanged += TrashMonitorNTService_AutomaticCleanupWindowIsOpenChanged;
            }
        }

        private void TrashMonitorNTService_AutomaticCleanupWindowIsOpenChanged(bool newState)
        {
            lock (otherWindowShowingClosingLockObj)
            {
                otherWindowShown = newState;
            }
        }

        private void CleanMyPCWatcher_FileSystemEntryDeleted(string path)
        {
            lock (listUsageLockObj)
            {
                recycledFilesAndFolders.Add(path);
                // Restarting the due time on each path debounces the notice: paths arriving less
                // than two seconds apart end in a single callback two seconds after the last one.
                notifyTimer.Change(TimeSpan.FromSeconds(2), TimeSpan.FromMilliseconds(-1));
            }
        }

        public void Stop()
        {
            lock (stoppingLockObj)
            {
                // The timer is left armed. A pending callback sees stopped and returns without
                // draining, so queued paths stay for the first notification after a restart.
                stopped = true;
                CleanMyPCWatcher.FileSystemEntryDeleted -= CleanMyPCWatcher_FileSystemEntryDeleted;
            }
        }

        private void NotifyFilesDeleted(object state)
        {
            // Paths reported during this wait are still included, because the list is drained only
            // afterwards.
            Thread.Sleep(TimeSpan.FromSeconds(1));//to wait while service complete delete recycled files
            lock (stoppingLockObj)
            {
                if (stopped)
                    return;
            }

            List<string> deletedList = new List<string>();
            lock (listUsageLockObj)
            {
                // Copying and clearing in one locked step means a path added concurrently lands
                // either in this batch or the next, never in both.
                deletedList.AddRange(recycledFilesAndFolders);
                recycledFilesAndFolders.Clear();
            }

            if (deletedList.Count <= 0)
                return;
            // Checked before otherWindowShown, so this notice is sent even while the cleanup
            // window is open. A single path ending in the executable name gets the full path
            // appended; two paths, even if one is that executable, fall through to the count
            // notice.
            if (deletedList.Count == 1 && deletedList[0].EndsWith("CleanMyPC.exe"))
            {
                CmpProcessCreation.StartReminderSystem(
                    string.Format("-cmdline {0}={1}", ReminderSecondStageCommandLineParser.ReminderNameTag, ReminderSecondStageCommandLineParser.ReminderNameCmpDeleted + deletedList[0]), -1);
                return;
            }

            lock (otherWindowShowingClosingLockObj)
            {
                if (otherWindowShown)
                    return;
            }

            // Example: 5 collected paths send the cleaned-up reminder name followed by 5.
            CmpProcessCreation.StartReminderSystem(
                    string.Format("-cmdline {0}={1}", ReminderSecondStageCommandLineParser.ReminderNameTag, ReminderSecondStageCommandLineParser.ReminderNameCleanedUp + deletedList.Count), -1);
        }
    }
}
