/*
 * Duplex WCF service that links recycle bin clients to CleanMyPCWatcher. Each new session makes
 * itself Instance and points the watcher's three static callbacks at its own client, so only the
 * newest client hears size, progress and finish notices. StartClean and CancelClean from any
 * session still go to the same watcher. Calls to a client go through Notify, which logs a failure
 * instead of throwing it.
 */
using System;
using System.ServiceModel;

namespace CleanMyPCService.WCFServices.TrashMonitor
{
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(ITrashMonitorNTServiceCallback))]
    public interface ITrashMonitorNTService
    {
        [OperationContract(IsOneWay = true)]
        void StartClean(long availableSize);

        [OperationContract(IsOneWay = true)]
        void CancelClean();

        /// <summary>
        /// The client reports its automatic-cleanup window open or closed.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void SetAutomaticCleanupWindowIsOpen(bool isOpen);
    }

    public interface ITrashMonitorNTServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void TrashSizeChanged(long trashSize);

        [OperationContract(IsOneWay = true)]
        void CleanProgressChanged(double progress);

        [OperationContract(IsOneWay = true)]
        void CleanFinished(long cleanedSize, bool somethingBig, bool somethingSmall);
    }

    /// <summary>
    /// One client's session with the recycle bin monitor. The newest session is Instance and
    /// receives the monitor's notices.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class TrashMonitorNTService : ITrashMonitorNTService
    {
        private static readonly object instanceLock = new object();

        public static TrashMonitorNTService Instance { get; private set; }
        public static event Action<TrashMonitorNTService, TrashMonitorNTService> InstanceChanged;

        public event Action<bool> AutomaticCleanupWindowIsOpenChanged;

        /// <summary>
        /// This is read while WCF builds the session object, so a TrashMonitorNTService can only be
        /// constructed inside a service call that has a current OperationContext.
        /// </summary>
        private readonly ITrashMonitorNTServiceCallback callback = OperationContext.Current.GetCallbackChannel<ITrashMonitorNTServiceCallback>();

        public TrashMonitorNTService()
        {
            TrashMonitorNTService oldInstance;
            // Instance and the three callbacks change together under one lock, so two sessions
            // opening at once cannot leave them pointing at different clients.
            lock (instanceLock)
            {
                oldInstance = Instance;
                Instance = this;
                CleanMyPCWatcher.TrashSizeChanged = OnTrashSizeChanged;
                CleanMyPCWatcher.CleanProgressChanged = progress => Notify(() => callback.CleanProgressChanged(progress));
                CleanMyPCWatcher.CleanFinished = OnCleanFinished;
            }
            // Raised after the lock is released, with the new session first and the previous one
            // second; the previous one is null for the first session.
            if (InstanceChanged != null)
                InstanceChanged(this, oldInstance);
        }

        public void StartClean(long availableSize)
        {
            CleanMyPCWatcher.StartClean(availableSize);
        }

        public void CancelClean()
        {
            CleanMyPCWatcher.CancelClean();
        }

        public void SetAutomaticCleanupWindowIsOpen(bool isOpen)
        {
            if (AutomaticCleanupWindowIsOpenChanged != null)
                AutomaticCleanupWindowIsOpenChanged(isOpen);
        }

        private void OnTrashSizeChanged(long trashSize)
        {
            // Size changes made while the watcher reports no clean is needed reach no client.
            if (CleanMyPCWatcher.NeedCleanRecycle)
                Notify(() => callback.TrashSizeChanged(trashSize));
        }

        private void OnCleanFinished(long cleanedSize, bool somethingBig, bool somethingSmall)
        {
            // Both flags are cleared before the client hears the result.
            CleanMyPCWatcher.RecycleBinChanged = false;
            CleanMyPCWatcher.RecycleBinTimerElapsed = false;
            Notify(() => callback.CleanFinished(cleanedSize, somethingBig, somethingSmall));
        }

        /// <summary>
        /// A client that has gone away is logged, not thrown at the monitor.
        /// </summary>
        private static void Notify(System.Action notice)
        {
            // A closed or faulted client channel throws here; catching it keeps the exception out
            // of the watcher that raised the notice.
            try
            {
                notice();
            }
            catch (Exception exc)
            {
                CleanMyPCService.Log("Trash monitor client unreachable: " + exc.Message);
            }
        }
    }
}
