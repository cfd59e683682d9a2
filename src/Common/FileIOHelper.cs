using System;
using System.Collections.Generic;
using System.IO;

namespace SearchHelper
{
    public static class FileIOHelper
    {
        /// <summary>
        /// A recycle bin's own files, which are not deleted entries.
        /// </summary>
        public static bool IsIgnoredFile(string path)
        {
            string name = Path.GetFileName(path);
            return string.Equals(name, "desktop.ini", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "INFO2", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Hands the folders and the files of dir matching pattern, a list per folder, to the
        /// callbacks; links and junctions are left out unless followReparsePoints, and so are the
        /// ignored files.
        /// </summary>
        public static void FindAllFileSystemEntries(DirectoryInfo dir, string pattern, Action<List<DirectoryInfo>> onDirs,
            Action<List<FileInfo>> onFiles, bool recursive, bool followReparsePoints)
        {
            var dirs = new List<DirectoryInfo>();
            var files = new List<FileInfo>();
            try
            {
                foreach (FileSystemInfo entry in dir.EnumerateFileSystemInfos(pattern))
                {
                    if (!followReparsePoints && (entry.Attributes & FileAttributes.ReparsePoint) != 0)
                        continue;
                    if (entry is DirectoryInfo)
                        dirs.Add((DirectoryInfo)entry);
                    else if (!IsIgnoredFile(entry.FullName))
                        files.Add((FileInfo)entry);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            onDirs(dirs);
            onFiles(files);
            if (recursive)
                foreach (DirectoryInfo subDir in dirs)
                    FindAllFileSystemEntries(subDir, pattern, onDirs, onFiles, recursive, followReparsePoints);
        }

        /// <summary>
        /// Deletes a file, clearing its read-only flag first; true when it was deleted.
        /// </summary>
        public static bool DeleteFile(string path)
        {
            try
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void DeleteDirectory(string path, bool recursive)
        {
            try
            {
                Directory.Delete(path, recursive);
            }
            catch (Exception) { }
        }
    }
}
