/*
 * Opens a duplex WCF channel to the trash monitor host with this object as the callback target and
 * records what the service calls back. The constructor takes the current
 * TrashMonitorNTService.Instance, sends a first call with the cleanup window closed, then waits
 * until Instance differs, so a finished constructor means the service holds a session for this
 * client. Callbacks can arrive on several threads at once, hence the locks on the lists.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Common.Wcf;
using CleanMyPCService.WCFServices.TrashMonitor;

namespace CleanMyPCService.Tests
{
    /// <summary>
    /// A desktop program's session with the trash monitor, its window closed, keeping what its
    /// callbacks receive; once made it is the newest.
    /// </summary>
    [CallbackBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class TrashMonitorClient : ITrashMonitorNTServiceCallback
    {
        public readonly ITrashMonitorNTService Channel;
        public readonly List<long> Sizes = new List<long>();
        public readonly List<double> Progress = new List<double>();
        /// <summary>
        /// Holds the last CleanFinished call as "size big small", such as "4096 True False"; null
        /// until that callback arrives.
        /// </summary>
        public string Finished;

        public TrashMonitorClient()
        {
            Channel = new DuplexChannelFactory<ITrashMonitorNTService>(new InstanceContext(this), WCFHostParameters.CreateBinding(),
                new EndpointAddress(WCFHostParameters.GetDefaultHostParameters(WCFServiceName.TrashMonitor).Address)).CreateChannel();
            // Taken before the first call, so the wait below can tell when the service has made a
            // session for this channel.
            TrashMonitorNTService previous = TrashMonitorNTService.Instance;
            // The first call over the channel, expected to open this client's session on the
            // service side.
            Channel.SetAutomaticCleanupWindowIsOpen(false);
            Xunit.Assert.True(Host.WaitFor(() => TrashMonitorNTService.Instance != previous), "no session of this client");
        }

        /// <summary>
        /// WCF threads may call this at once, so each append takes the list's lock.
        /// </summary>
        public void TrashSizeChanged(long trashSize) { lock (Sizes) Sizes.Add(trashSize); }
        public void CleanProgressChanged(double progress) { lock (Progress) Progress.Add(progress); }
        public void CleanFinished(long cleanedSize, bool somethingBig, bool somethingSmall) { Finished = cleanedSize + " " + somethingBig + " " + somethingSmall; }
    }
}
