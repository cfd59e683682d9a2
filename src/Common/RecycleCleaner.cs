/*
 * Lists recycle bin folders by checking the root of every fixed or removable drive that is ready
 * for each of three folder names. A single drive can add more than one folder.
 */
using System.Collections.Generic;
using System.IO;

namespace Common
{
    public static class RecycleCleaner
    {
        private static readonly string[] recyclerNames = { "$Recycle.Bin", "RECYCLER", "Recycled" };

        /// <summary>
        /// The recycle bin folders at the root of every ready fixed or removable drive.
        /// </summary>
        public static List<string> GetAllRecyclers()
        {
            var recyclers = new List<string>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                // Drives that are not ready, and drives of any type other than fixed or removable,
                // are skipped.
                if ((drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable) || !drive.IsReady)
                    continue;
                foreach (string name in recyclerNames)
                {
                    string recycler = Path.Combine(drive.RootDirectory.FullName, name);
                    if (Directory.Exists(recycler))
                        recyclers.Add(recycler);
                }
            }
            return recyclers;
        }
    }
}
