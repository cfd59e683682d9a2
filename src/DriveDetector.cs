/*
 * Polls every two seconds for removable drives that are ready, and starts a USB reminder for each
 * one not seen on the previous poll. StartUsbDetection must run first because it fills the known
 * list. Drives present at start therefore never trigger a reminder, and CheckDrives locks on that
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Common;

namespace CleanMyPCService
{
    /// <summary>
    /// Watches the list of drives and starts the USB reminder for each removable drive that arrives.
    /// </summary>
    public static class DriveDetector
    {
        private static Timer pollTimer;
        /// <summary>
        /// Changed in place and never replaced, so it stays the same lock object across polls.
        /// </summary>
        private static List<string> knownDrives;

        public static void StartUsbDetection()
        {
            knownDrives = GetRemovableDrives();
            pollTimer = new Timer(CheckDrives, null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
        }

        internal static void CheckDrives(object state)
        {
            List<string> drives = GetRemovableDrives();
            lock (knownDrives)
            {
                foreach (string drive in drives)
                {
                    // A drive removed and plugged in again between two polls is in both lists, so
                    // it gets no reminder.
                    if (!knownDrives.Contains(drive))
                        CmpProcessCreation.StartReminderSystem(string.Format("-cmdline {0}={1}{2}",
                            ReminderSecondStageCommandLineParser.ReminderNameTag, ReminderSecondStageCommandLineParser.ReminderNameUsb, drive), -1);
                }
                knownDrives.Clear();
                knownDrives.AddRange(drives);
            }
        }

        private static List<string> GetRemovableDrives()
        {
            var drives = new List<string>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
                if (drive.DriveType == DriveType.Removable && drive.IsReady)
                    drives.Add(drive.Name);
            return drives;
        }
    }
}
