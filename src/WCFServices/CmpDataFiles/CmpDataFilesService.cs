using System;
using System.IO;
using System.ServiceModel;
using Common;

namespace CleanMyPCService.WCFServices.CmpDataFiles
{
    [ServiceContract]
    public interface ICmpDataFilesService
    {
        [OperationContract]
        string GetFile(string fileName);
    }

    /// <summary>
    /// Serves the XML data files of the service folder to processes that do not read them from disk.
    /// </summary>
    public class CmpDataFilesService : ICmpDataFilesService
    {
        public string GetFile(string fileName)
        {
            string path = Path.Combine(CmpProcessCreation.ServiceFolder, fileName ?? "");
            if (string.IsNullOrEmpty(fileName) || Path.GetFileName(fileName) != fileName ||
                !string.Equals(Path.GetExtension(fileName), ".xml", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
                throw new FaultException("Not a data file of the service: " + fileName);
            return File.ReadAllText(path);
        }
    }
}
