/*
 * Polls the startup entries every 30 seconds and shows a reminder for each entry that is new or
 * has gained sub-elements since the previous poll. The timer is one-shot: Start arms it, each
 * callback re-arms it at its end, and Stop disarms it. The stopped flag, read and written under
 * the lock, keeps a callback that is already running from re-arming the timer after Stop. The
 * first poll only records a baseline and shows no reminders.
 */
using System.Collections.Generic;
using System.Threading;
using Common;
using SearchHelper.StartupManager;
using CleanMyPC.Common;

namespace CleanMyPCService.ReminderWatchers
{
    public class AutorunWatcher
    {
        Timer updateTimer;
        StartupManager startupManager;
        List<StartupGroupedElement> currentList = new List<StartupGroupedElement>();
        /// <summary>
        /// Passed to the timer as its state. While it is true, a callback only takes the baseline
        /// and shows no reminders. Nothing sets it back to true, so after Stop and Start the
        /// comparison is against the list from before Stop.
        /// </summary>
        Boxed<bool> firstListUpdate = new Boxed<bool>(true);
        object stoppingLockObj = new object();
        bool stopped = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="AutorunWatcher"/> class.
        /// </summary>
        public AutorunWatcher()
        {
            startupManager = new StartupManager(UserSettings.PathToXmlAutorun);
            // Created with an Infinite due time, so nothing runs until Start arms the timer.
            updateTimer = new Timer(UpdateAutorunElements, firstListUpdate, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        public void Start()
        {
            lock (stoppingLockObj)
            {
                stopped = false;
                // A period of -1 ms makes this a single firing, and the callback re-arms the timer
                // itself.
                updateTimer.Change(System.TimeSpan.FromSeconds(30), System.TimeSpan.FromMilliseconds(-1));
            }
        }


        /// <summary>
        /// Stops this instance.
        /// </summary>
        public void Stop()
        {
            lock (stoppingLockObj)
            {
                updateTimer.Change(Timeout.Infinite, Timeout.Infinite);
                stopped = true;
            }
        }

        /// <summary>
        /// Updates the autorun elements.
        /// </summary>
        /// <param name="state">The state.</param>
        private void UpdateAutorunElements(object state)
        {
            lock (stoppingLockObj)
            {
                if (stopped)
                    return;
            }

            startupManager.Load(false);

            var boxedBool = state as Boxed<bool>;
            if (boxedBool == null || boxedBool.Value == false)
            {
                for (int i = 0; i < startupManager.Elements.Count; ++i)
                {
                    var item = startupManager.Elements[i];

                    bool remind = true;
                    for (int j = 0; j < currentList.Count; ++j)
                    {
                        var itemInList = currentList[j];
                        // An entry counts as already known when the same path was seen before with
                        // at least as many sub-elements. For example, a path with 2 sub-elements
                        // last time and 3 now triggers a reminder.
                        if (itemInList.FilePath == item.FilePath &&
                            itemInList.Elements.Count >= item.Elements.Count )
                        {
                            remind = false;
                            break;
                        }

                        Thread.Sleep(100);
                    }
                    if (remind && CleanMyPCService.EnableAutorunReminder)
                        CmpProcessCreation.StartReminderSystem(
                            string.Format(CleanMyPCLanguage.Instance.GetString(ds.lang_catched_new_autorun), CleanMyPCLanguage.Instance.GetString(ds.lang_catched_new_autorun_details), item.Value, item.FilePath),
                            -1);
                }
            }
            else
                boxedBool.Value = false;

            // The list is replaced only after the comparison, so the next poll compares against
            // this one.
            currentList.Clear();
            currentList.AddRange(startupManager.Elements);
            CleanMyPCService.EnableAutorunReminder = true;
            lock (stoppingLockObj)
            {
                // Checked again because Stop may have run while this callback was loading.
                if (!stopped)
                    updateTimer.Change(System.TimeSpan.FromSeconds(30), System.TimeSpan.FromMilliseconds(-1));
            }
        }

    }
}
