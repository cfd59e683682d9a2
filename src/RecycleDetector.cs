using System;
using System.Threading;
using Common;

namespace CleanMyPCService
{
    /// <summary>
    /// Runs the recycle bin watcher and, on each tick of its timer, lets the watcher report a
    /// bin over the limit.
    /// </summary>
    public class RecycleDetector
    {
        private Timer timer;

        public void StartTimer()
        {
            CleanMyPCWatcher.StartWatcher();
            TimeSpan interval = TimeSpan.FromMinutes(10);
            timer = new Timer(OnTimerElapsed, null, interval, interval);
        }

        /// <summary>
        /// Re-arms the timer at the command's interval, 10 minutes more for each command after
        /// ChangeRecycleDetectorToEach10Min.
        /// </summary>
        public void SetInterval(int command)
        {
            TimeSpan interval = TimeSpan.FromMinutes(10 * (command - (int)CmpSystemResetCommands.ChangeRecycleDetectorToEach10Min + 1));
            timer.Change(interval, interval);
        }

        internal void OnTimerElapsed(object state)
        {
            CleanMyPCWatcher.RecycleBinTimerElapsed = true;
            CleanMyPCWatcher.UpdateState();
        }
    }
}
