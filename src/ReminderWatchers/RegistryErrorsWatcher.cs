/*
 * Runs a background registry scan three minutes after Start and then an hour after each scan
 * completes, and asks the reminder system to start when more than 100 registry errors were found.
 * The scanner is created on a dedicated background thread that runs a WPF Dispatcher loop. Results
 * are read from and reset in a shared registry cleaner object through that object's own
 * dispatcher. Rescheduling happens in the scan-completed handler, not in the timer callback, so
 * the next run depends on the scan finishing.
 */
using System;
using System.Threading;
using System.Windows.Threading;
using CleanMyPCService.ReminderWatchers;
using RegistryCleaner;
using Common;

namespace CleanMyPCService.ReminderWatchers
{
    public class RegistryErrorsWatcher
    {
        /// <summary>
        /// Dispatcher of the dedicated scanner thread; that thread sets it before the constructor
        /// continues.
        /// </summary>
        private Dispatcher registryCleanerDispatcher;
        private object dispatcherLock = new object();

        private RegScannerMasterClass registryScanner;

        private Timer updateTimer;
        private DateTime startTime;

        private object stoppingLockObj = new object();
        private bool stopped = true;

        #region Construction

        public RegistryErrorsWatcher()
        {
            updateTimer = new Timer(UpdateRegistryErrors);

            lock (dispatcherLock)
            {
                if (registryCleanerDispatcher == null)
                {
                    // The constructor blocks on this event until the new thread's dispatcher loop
                    // runs its first queued item. This guarantees the field is set and the loop is
                    // running before Invoke below.
                    AutoResetEvent ev = new AutoResetEvent(false);
                    Thread regThread = new Thread(() =>
                        {
                            this.registryCleanerDispatcher = Dispatcher.CurrentDispatcher;
                            registryCleanerDispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() => { ev.Set(); }));
                            Dispatcher.Run();
                        });
                    // A background thread, so the endless Dispatcher.Run loop does not keep the
                    // process alive.
                    regThread.IsBackground = true;
                    regThread.Start();
                    ev.WaitOne();
                }
            }
            // Invoke is synchronous, so the scanner and its handlers exist by the time the
            // constructor returns.
            registryCleanerDispatcher.Invoke(DispatcherPriority.Normal, new Common.Action(
                () =>
                {
                    registryScanner = new RegScannerMasterClass();
                    registryScanner.ScaningCompited += OnRegistryScanCompleted;
                    // Each path change blocks the thread raising the event for 50 ms, which slows
                    // the scan.
                    registryScanner.ScaningPathChanged += path => Thread.Sleep(50);
                }));
        }

        #endregion

        public void Start()
        {
            lock (stoppingLockObj)
            {
                stopped = false;
                // The first scan waits three minutes after Start; later ones are scheduled by
                // OnRegistryScanCompleted.
                updateTimer.Change(TimeSpan.FromMinutes(3), TimeSpan.FromMilliseconds(-1));
            }
        }

        public void Stop()
        {
            lock (stoppingLockObj)
            {
                updateTimer.Change(-1, -1);
                // Stops any running scan and resets the shared results before the flag is set.
                // This all happens under the lock, so a completing scan cannot re-arm the timer in
                // between.
                registryScanner.StopScaning();
                ClearRegistryCleaner();
                stopped = true;
            }
        }

        private void UpdateRegistryErrors(object state)
        {
            lock (stoppingLockObj)
            {
                if (stopped)
                    return;
            }

            // Earlier results are reset first, because the error count is read from the shared
            // cleaner object when the scan completes.
            ClearRegistryCleaner();
            startTime = DateTime.Now;
            // Returns once the scan has started; completion arrives through
            // OnRegistryScanCompleted.
            registryScanner.BeginScaningAll();
        }

        private void OnRegistryScanCompleted()
        {
            DateTime endTime = DateTime.Now;

            // The threshold is strict: 101 errors send the reminder with 101 appended to the
            // registry reminder name, while exactly 100 send nothing.
            if (HelpfulClass.RegistryCleaner.Error.Count > 100)
            {
                CmpProcessCreation.StartReminderSystem(
                    string.Format("-cmdline {0}={1}", ReminderSecondStageCommandLineParser.ReminderNameTag, 
                        ReminderSecondStageCommandLineParser.ReminderNameRegistry + HelpfulClass.RegistryCleaner.Error.Count), -1);
            }

            // Clears after reading the count, so the next scan starts from an empty error list.
            ClearRegistryCleaner();

            // The next scan starts one hour after this one completes, unless Stop ran meanwhile.
            lock (stoppingLockObj)
            {
                if (!stopped)
                    updateTimer.Change(TimeSpan.FromHours(1), TimeSpan.FromMilliseconds(-1));
            }
        }

        /// <summary>
        /// Marshals the reset synchronously onto the shared cleaner object's own dispatcher, so it
        /// runs on that object's thread and finishes before the caller goes on.
        /// </summary>
        private void ClearRegistryCleaner()
        {
            Dispatcher dispatcher = HelpfulClass.RegistryCleaner.Dispatcher;
            dispatcher.Invoke(DispatcherPriority.Normal, new Common.Action(
                () =>
                {
                    HelpfulClass.RegistryCleaner.Error.Clear();
                    HelpfulClass.RegistryCleaner.ClearChildren(false);
                    HelpfulClass.RegistryCleaner.Size = 0;
                    HelpfulClass.RegistryCleaner.Delete = true;
                }));
        }
    }
}
