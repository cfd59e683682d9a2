using System.ServiceModel;

namespace CleanMyPCService.WCFServices.Logging
{
    [ServiceContract]
    public interface ILoggingService
    {
        [OperationContract]
        void Log(string message);
    }

    /// <summary>
    /// Writes the other processes' log lines to the service's log.
    /// </summary>
    public class LoggingService : ILoggingService
    {
        public void Log(string message)
        {
            CleanMyPCService.Log(message);
        }
    }
}
