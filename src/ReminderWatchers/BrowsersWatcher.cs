/*
 * Polls running processes for each known browser and, when a browser that was running in a Windows
 * session is no longer running there, asks the reminder system to start in that session. A
 * one-shot timer drives the polling: Start fires it at once, each pass re-arms it for 60 seconds,
 * and Stop disarms it. The stopped flag guards both the entry check and the re-arm under one lock.
 * Per-session running state lives in a nested wrapper around each browser record and carries over
 * between passes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Common;
using Common.Helpers;

namespace CleanMyPCService.ReminderWatchers
{
    public class BrowsersWatcher
    {
        /// <summary>
        /// One-shot timer whose period is always -1, so each new pass is scheduled only at the end
        /// of the previous one rather than periodically.
        /// </summary>
        private Timer updateTimer;
        private List<ExtendedBrowserInfo> browserInfos = new List<ExtendedBrowserInfo>();

        private object stoppingLockObj = new object();
        private bool stopped = true;

        #region Construction

        public BrowsersWatcher()
        {
            updateTimer = new Timer(UpdateBrowserInfos);
            // Replaces the field initializer's empty list with one wrapper per known browser; the
            // list is read only by the timer callback.
            browserInfos = ExtendedBrowserInfo.GetAllKnownInfos();
        }

        #endregion

        public void Start()
        {
            lock (stoppingLockObj)
            {
                stopped = false;
                // Due time zero with period -1 runs the first pass at once, a single time; later
                // passes come from the callback re-arming itself.
                updateTimer.Change(TimeSpan.Zero, TimeSpan.FromMilliseconds(-1));
            }
        }

        public void Stop()
        {
            lock (stoppingLockObj)
            {
                // -1 for both arguments disables the timer. A pass already running continues, but
                // its re-arm check sees stopped and does not reschedule.
                updateTimer.Change(-1, -1);
                stopped = true;
            }
        }

        private void UpdateBrowserInfos(object state)
        {
            lock (stoppingLockObj)
            {
                // Only the entry check is locked; the scan runs outside the lock so Stop is not
                // blocked for the length of a pass.
                if (stopped)
                    return;
            }

            for (int i = 0; i < browserInfos.Count; ++i)
            {
                ExtendedBrowserInfo info = browserInfos[i];

                Process[] processes = Process.GetProcessesByName(info.Browser.ProcessName);
                List<int> usedSessions = new List<int>();
                for (int j = 0; j < processes.Length; ++j)
                {
                    // Several processes of one browser in the same session set the same entry
                    // again; usedSessions may then hold duplicates, which the Contains test below
                    // tolerates.
                    int session = processes[j].SessionId;
                    info.SetIsInUse(session, true);
                    usedSessions.Add(session);
                }

                // Copies the keys so the loop can update entries with SetIsInUse without
                // enumerating the dictionary it changes.
                List<int> previousKnownSessions = new List<int>(info.IsInUseBySession.Keys);
                for (int j = 0; j < previousKnownSessions.Count; ++j)
                {
                    int ses = previousKnownSessions[j];
                    // Example: a browser ran in session 2 last pass (entry true) and has no
                    // process there now, so a reminder goes to session 2 and the entry becomes
                    // false. On the next pass the entry is already false, so nothing is sent until
                    // the browser is seen running there again.
                    if (!usedSessions.Contains(ses))
                    {
                        if (info.GetIsInUse(ses))
                        {
                            // The shared static flag can suppress the reminder, but the session is
                            // still marked not in use below, so that closing is not reported on a
                            // later pass.
                            if (CleanMyPCService.EnableBrowserReminder)
                            {
                                CmpProcessCreation.StartReminderSystem(
                                    string.Format("-cmdline {0}={1}", ReminderSecondStageCommandLineParser.ReminderNameTag,
                                        ReminderSecondStageCommandLineParser.ReminderNameBrowser + info.Browser.KnownBrowser),
                                    ses);
                            }
                        }
                        info.SetIsInUse(ses, false);
                    }
                }

                // Short pause between browsers spreads the process enumeration over the pass.
                Thread.Sleep(100);
            }

            // Set after every pass, so a cleared flag suppresses reminders for at most one pass.
            CleanMyPCService.EnableBrowserReminder = true;
            lock (stoppingLockObj)
            {
                // Re-arm only if Stop has not run meanwhile; the next pass starts 60 seconds after
                // this one finishes.
                if (!stopped)
                    updateTimer.Change(TimeSpan.FromSeconds(60), TimeSpan.FromMilliseconds(-1));
            }
        }

        /// <summary>
        /// Pairs a browser record with a map from session id to whether the browser was last seen
        /// running there. The constructor is private, so instances come only from the static
        /// factories.
        /// </summary>
        private class ExtendedBrowserInfo
        {
            private ExtendedBrowserInfo()
            {
            }

            private BrowserInfo browser;
            private Dictionary<int, bool> isInUseBySession = new Dictionary<int, bool>();

            public BrowserInfo Browser
            {
                get { return browser; }
                set { browser = value; }
            }

            public Dictionary<int, bool> IsInUseBySession
            {
                get { return isInUseBySession; }
            }

            /// <summary>
            /// Sessions never recorded read as not in use, so a session first seen without the
            /// browser cannot trigger a reminder.
            /// </summary>
            public bool GetIsInUse(int sessionId)
            {
                bool inUse;
                if (!isInUseBySession.TryGetValue(sessionId, out inUse))
                    inUse = false;

                return inUse;
            }

            public void SetIsInUse(int sessionId, bool isInUse)
            {
                isInUseBySession[sessionId] = isInUse;
            }


            /// <summary>
            /// Builds a wrapper for a single browser, starting with an empty session map.
            /// </summary>
            public static ExtendedBrowserInfo GetInfo(KnownBrowsers browser)
            {
                ExtendedBrowserInfo info = new ExtendedBrowserInfo();
                info.browser = BrowserInfo.GetInfo(browser);

                return info;
            }

            /// <summary>
            /// Wraps each record from BrowserInfo.GetAllKnownInfos in the same order, each with its
            /// own empty session map.
            /// </summary>
            public static List<ExtendedBrowserInfo> GetAllKnownInfos()
            {
                List<ExtendedBrowserInfo> infos = new List<ExtendedBrowserInfo>();
                List<BrowserInfo> browserInfos = BrowserInfo.GetAllKnownInfos();

                for (int i = 0; i < browserInfos.Count; ++i)
                {
                    ExtendedBrowserInfo info = new ExtendedBrowserInfo();
                    info.browser = browserInfos[i];
                    infos.Add(info);
                }
                return infos;
            }
        }
    }
}
