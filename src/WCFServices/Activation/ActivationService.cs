/*
 * Lets the desktop program report activation over WCF; each report raises Activated for whatever
 * handlers are attached.
 */
using System;
using System.ServiceModel;

namespace CleanMyPCService.WCFServices.Activation
{
    [ServiceContract]
    public interface IActivationNTService
    {
        /// <summary>
        /// The desktop program reports that the product was activated.
        /// </summary>
        [OperationContract]
        void ReportActivation();
    }

    /// <summary>
    /// With Single, one object serves every call, so handlers on it hear each client's report.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class ActivationService : IActivationNTService
    {
        public event Action Activated;

        public void ReportActivation()
        {
            if (Activated != null)
                Activated();
        }
    }
}
