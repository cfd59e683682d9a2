using System;
using System.ServiceModel;

namespace Common.Wcf
{
    public enum WCFServiceName
    {
        Logging,
        CmpDataFiles,
        TrashMonitor,
        SecureEraseDropAgent,
        ActivationNT
    }

    /// <summary>
    /// One WCF host of the service: its address, contract and service, and the host once started.
    /// </summary>
    public class WCFHostParameters
    {
        /// <summary>
        /// The first port; each service name listens on the next ones in its order. Mono has no
        /// named pipes, so the hosts use net.tcp on this machine.
        /// </summary>
        public const int BasePort = 8731;

        private readonly object hostLock = new object();
        private ServiceHost host;

        public Uri Address { get; private set; }
        public Type ContractType { get; set; }
        public Type ServiceType { get; set; }
        public object ServiceSingletonInstance { get; set; }

        public static WCFHostParameters GetDefaultHostParameters(WCFServiceName name)
        {
            return new WCFHostParameters { Address = new Uri(string.Format("net.tcp://localhost:{0}/CleanMyPC/{1}", BasePort + (int)name, name)) };
        }

        public static NetTcpBinding CreateBinding()
        {
            return new NetTcpBinding(SecurityMode.None);
        }

        /// <summary>
        /// Opens the host unless it is open already; a closed or faulted one is replaced. A host
        /// that fails to open is logged.
        /// </summary>
        public void Start()
        {
            lock (hostLock)
            {
                if (host != null && host.State == CommunicationState.Opened)
                    return;
                Close();
                try
                {
                    host = ServiceSingletonInstance != null ? new ServiceHost(ServiceSingletonInstance) : new ServiceHost(ServiceType);
                    host.AddServiceEndpoint(ContractType, CreateBinding(), Address);
                    host.Open();
                    global::CleanMyPCService.CleanMyPCService.Log("WCF host opened: " + Address);
                }
                catch (Exception exc)
                {
                    global::CleanMyPCService.CleanMyPCService.Log("WCF host " + Address + " failed: " + exc);
                    Close();
                }
            }
        }

        public void Close()
        {
            lock (hostLock)
            {
                if (host == null)
                    return;
                try
                {
                    host.Close();
                }
                catch (Exception)
                {
                    host.Abort();
                }
                host = null;
            }
        }
    }
}
