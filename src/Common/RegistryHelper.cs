using System.IO;

namespace Common.Settings
{
    public class RegistryHelper
    {
        /// <summary>
        /// The length of hiberfil.sys at the root of the system drive, 0 when there is none.
        /// </summary>
        public long GetHiberfileSize()
        {
            FileInfo hiberfile = new FileInfo(Path.Combine(SystemProfiler.SystemDriveRoot, "hiberfil.sys"));
            return hiberfile.Exists ? hiberfile.Length : 0;
        }
    }
}
