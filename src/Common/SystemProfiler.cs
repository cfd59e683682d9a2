using System;
using System.IO;
using Common.Environment;

namespace Common
{
    public enum OsVersion
    {
        OsVersion_W2K,
        OsVersion_Vista
    }

    public static class SystemProfiler
    {
        /// <summary>
        /// Windows below 6.0 is W2K, later ones Vista; any other platform (Mono on Linux) counts
        /// as Vista, since a kernel version says nothing about Windows.
        /// </summary>
        public static OsVersion OsVersion
        {
            get
            {
                OperatingSystem os = System.Environment.OSVersion;
                if (os.Platform == PlatformID.Win32NT && os.Version.Major < 6)
                    return OsVersion.OsVersion_W2K;
                return OsVersion.OsVersion_Vista;
            }
        }

        /// <summary>
        /// The root of the drive that holds the Windows folder, or of the file system where there is none.
        /// </summary>
        public static string SystemDriveRoot
        {
            get
            {
                string windows = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows);
                return string.IsNullOrEmpty(windows) ? Path.DirectorySeparatorChar.ToString() : Path.GetPathRoot(windows);
            }
        }

        public static long GetSystemDiskInfo(SystemDiskInfoType infoType)
        {
            DriveInfo drive = new DriveInfo(SystemDriveRoot);
            return infoType == SystemDiskInfoType.TotalSize ? drive.TotalSize : drive.AvailableFreeSpace;
        }
    }
}

namespace Common.Environment
{
    public enum SystemDiskInfoType
    {
        TotalSize,
        AvailableFreeSpace
    }
}
