using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using CleanMyPC.Common;
using Common;

using SearchHelper;

namespace CleanMyPCService
{
    /// <summary>
    /// Static, process-wide state that tracks the recycle bins: a path-to-size map of every file
    /// seen in them, the directories seen, and the running total, kept current by file system
    /// watchers so a clean does not have to scan the bins again.
    /// </summary>
    public class CleanMyPCWatcher
    {
        /// <summary>
        /// Read once, when the type is first used; bins that appear later are not watched until the
        /// process restarts.
        /// </summary>
        public static List<string> recycles = RecycleCleaner.GetAllRecyclers();

        static bool doRecycleMonitoring = false;
        /// <summary>
        /// Flag, which indicates if cleaning of the trash bins is in progress.
        /// </summary>
        public static bool cleaningInProgress = false;
        
        /// <summary>
        /// Flag, which is set to true if we have finished computing the sizes of the trash bins.
        /// </summary>
        static bool sizeComputed = false;

        /// <summary>
        /// Replaced on each StartWatcher and cleared by StopWatcher, so StopWatcher must only run
        /// after StartWatcher has run at least once.
        /// </summary>
        static List<FileSystemWatcher> watchers;
        

        static Thread computingSizeThread = null;
        static Thread cleaningThread = null;
        
        /// <summary>
        /// Flag, which indicated if we have a different state of the Recycle Bin from the last time we preformed cleaning.
        /// </summary>
        static bool recycleBinChanged = false;
        
        /// <summary>
        /// Flag, which indicated if we the time for at least one cleaning has passed.
        /// </summary>
        static bool recycleBinTimerElapsed = false;

        // To speed up the search we save the files that we have to delete in new collections. 
        // Therefore, when we do the cleaning we won't have to search the whoole Recycle Bin.
        public static Dictionary<string, long> FilesToDelete = new Dictionary<string, long>();
        public static List<string> DirectoriesToDelete = new List<string>();
        /// <summary>
        /// Kept equal to the sum of the values in FilesToDelete; every add, change or removal of an
        /// entry adjusts it by the same amount under addingToDeleteCollectionLock.
        /// </summary>
        static long trashSize = 0;

        /// <summary>
        /// Invoked only when every gate in RaiseTrashSizeChanged passes, so a change in size does
        /// not by itself reach the listener.
        /// </summary>
        public static Action<long> TrashSizeChanged = null;
        
        /// <summary>
        /// Callback for trash cleaning progress
        /// </summary>
        public static Action<double> CleanProgressChanged = null;
        
        /// <summary>
        /// Callback for clean finished
        /// </summary>
        public static CleanFinishedAction CleanFinished = null;

        /// <summary>
        /// Gets or sets a value indicating whether we have to monitor the Recycle Bin or not.
        /// </summary>
        /// <value>
        /// <c>true</c> if [do recycle monitoring]; otherwise, <c>false</c>.
        /// </value>
        public static bool DoRecycleMonitoring
        {
            get { return doRecycleMonitoring; }
            set { doRecycleMonitoring = value; CleanMyPCService.Log("Setting doRecycleMonitoring to " + value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [size computed].
        /// </summary>
        /// <value>
        /// <c>true</c> if [size computed]; otherwise, <c>false</c>.
        /// </value>
        public static bool SizeComputed
        {
            get { return sizeComputed; }
            // Setting true sends the total gathered so far, because changes made during the
            // initial scan were suppressed while the flag was false.
            set
            {
                sizeComputed = value;
                if (value)
                    RaiseTrashSizeChanged(trashSize);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [recycle bin changed].
        /// </summary>
        /// <value>
        /// <c>true</c> if [recycle bin changed]; otherwise, <c>false</c>.
        /// </value>
        public static bool RecycleBinChanged
        {
            get { return recycleBinChanged; }
            set
            {
                recycleBinChanged = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [recycle bin timer elapsed].
        /// </summary>
        /// <value>
        /// <c>true</c> if [recycle bin timer elapsed]; otherwise, <c>false</c>.
        /// </value>
        public static bool RecycleBinTimerElapsed
        {
            get { return recycleBinTimerElapsed; }
            set
            {
                recycleBinTimerElapsed = value;
            }
        }

        /// <summary>
        /// Gets the trash size.
        /// </summary>
        /// <value>
        /// The size of the trash.
        /// </value>
        public static long TrashSize
        {
            get { return trashSize; }
            set
            {
                // Setting the same value does nothing, so an add of a zero-length file or an
                // unchanged size raises no event.
                if (trashSize != value)
                {
                    trashSize = value;
                    RaiseTrashSizeChanged(trashSize);
                }
            }
        }

        /// <summary>
        /// Raises the trash size changed.
        /// </summary>
        public static void RaiseTrashSizeChanged(long newtrashSize)
        {
            // All five conditions must hold. The size is reported only after the initial scan,
            // with monitoring on, after a change in the bin and a passed timer, and never during a
            // clean.
            if (sizeComputed)   // If the trash size computation has finished
            {
                if (DoRecycleMonitoring)    // If Recycle Bin monitoring is on
                {
                    if (RecycleBinChanged)  // If the Recycle Bin has changed from the last cleaning
                    {
                        if (RecycleBinTimerElapsed) // and if the time for at least one cleaning has passed
                        {
                            if (!cleaningInProgress && TrashSizeChanged != null)    // and we do not perform cleaning
                                TrashSizeChanged(newtrashSize); // invoke the event passing the size of the trash bin(s)
                        }
                    }
                }
            }
        }

        static public event Action<string> FileSystemEntryDeleted;

        /// <summary>
        /// Guards FilesToDelete, DirectoriesToDelete and the running total, which the watcher event
        /// threads, the size scan thread and the cleaning thread all touch.
        /// </summary>
        static object addingToDeleteCollectionLock = new object();
        static object startStopWatcherLock = new object();

        private static void RaiseFileSystemEntryDeleted(string path)
        {
            if (FileSystemEntryDeleted != null)
                FileSystemEntryDeleted(path);
        }

        /// <summary>
        /// True only while monitoring is on and the total is strictly above the user limit; a total
        /// equal to the limit does not count.
        /// </summary>
        public static bool NeedCleanRecycle
        {
            get
            {
                if (!DoRecycleMonitoring)
                    return false;
                return TrashSize > UserSettings.Current.AdvancedRecycleMonitorSize;
            }
        }

        #region Action

        /// <summary>
        /// Starts the watcher.
        /// </summary>
        public static void StartWatcher()
        {
            lock (startStopWatcherLock)
            {
                CleanMyPCService.Log(CleanMyPCLanguage.Instance.GetString(ds.lang_start_recycle_monitor));

                // Thread, which starts the computation of the size of the trash bins.
                computingSizeThread = new Thread(delegate()
                {
                    ComputeTrashSize();
                }) { IsBackground = true, Name = "CleanMyPCService.CleanMyPCWatcher.StartWatcher>ComputingSizeThreadFunc" } ;
                computingSizeThread.Start();

                // Create an instance of the File System Watcher for each recycler on the system
                watchers = new List<FileSystemWatcher>();
                foreach (string recycle in recycles)
                {   // The Recycle Watcher should watch the state of all Recycle Bins on the system

                    // If a Recycle Bin can`t be found on the system, continue with the next one
                    if (!Directory.Exists(recycle))
                        continue;

                    CleanMyPCService.Log(CleanMyPCLanguage.Instance.GetString(ds.lang_recycle_watcher_for) + recycle);
                    FileSystemWatcher TrashWatcher = null;
                    try
                    {
                        TrashWatcher = new FileSystemWatcher(recycle);
                        TrashWatcher.IncludeSubdirectories = true;

                        // NotifyFilters.Size - this filter is to notify whether we have to add a new size or if a size file will be removed
                        // NotifyFilters.FileName and NotifyFilters.DirectoryName - these two filters are required to capture when a new file or folder appeares in the recycler.
                        // Capturing NotifyFilters.Size filter does not signal when we have a Shift+Delete of a file - we need the two other filters so that we can
                        // list all changes in the Recycle Bin.
                        TrashWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size;
                        // These are the only changes we need to know for the watcher

                        TrashWatcher.Changed += new FileSystemEventHandler(OnChanged);
                        // Created, Changed and Deleted share one handler, which switches on
                        // ChangeType.
                        TrashWatcher.Created += new FileSystemEventHandler(OnChanged);
                        TrashWatcher.Deleted += new FileSystemEventHandler(OnChanged);
                        TrashWatcher.Renamed += new RenamedEventHandler(OnRenamed);
                        // The watcher is added to the list before events are enabled, so
                        // StopWatcher can still dispose it if enabling throws.
                        watchers.Add(TrashWatcher);

                        TrashWatcher.EnableRaisingEvents = true;
                    }
                    catch (Exception ex)
                    {
                        CleanMyPCService.Log(CleanMyPCLanguage.Instance.GetString(ds.lang_recycle_watcher_for) + recycle + CleanMyPCLanguage.Instance.GetString(ds.lang_recycle_watcher_for_failed) + ex.ToString());
                    }
                }

                CleanMyPCService.Log(CleanMyPCLanguage.Instance.GetString(ds.lang_watchers_started) + watchers.Count);
                CleanMyPCService.Log(CleanMyPCLanguage.Instance.GetString(ds.lang_recycle_monitor_size) + (UserSettings.Current == null ? "null" : string.Empty + UserSettings.Current.AdvancedRecycleMonitorSize) + " bytes");
                // A limit of zero or less turns monitoring off; the watchers still run and keep
                // the total current.
                DoRecycleMonitoring = UserSettings.Current != null && UserSettings.Current.AdvancedRecycleMonitorSize > 0;
            }
        }

        /// <summary>
        /// Stops the watcher.
        /// </summary>
        public static void StopWatcher()
        {
            // Uses the same lock as StartWatcher, so a stop cannot interleave with a start.
            lock (startStopWatcherLock)
            {
                CleanMyPCService.Log(CleanMyPCLanguage.Instance.GetString(ds.lang_stop_recycle_monitor));

                foreach (var TrashWatcher in watchers)
                {
                    CleanMyPCService.Log(CleanMyPCLanguage.Instance.GetString(ds.lang_disabling_watcher) + TrashWatcher.Path);
                    try
                    {
                        TrashWatcher.EnableRaisingEvents = false;
                        TrashWatcher.Dispose();
                    }
                    catch (Exception ex)
                    {
                        CleanMyPCService.Log(CleanMyPCLanguage.Instance.GetString(ds.lang_recycle_watcher_for) + TrashWatcher.Path + CleanMyPCLanguage.Instance.GetString(ds.lang_recycle_watcher_for_failed) + ex.ToString());
                    }
                }
                watchers.Clear();

                if (computingSizeThread != null)
                {
                    try
                    {
                        // The scan thread may be stopped midway, after some of its entries have
                        // already gone into the collections; the clears below discard them.
                        computingSizeThread.Abort();
                    }
                    catch { }
                    computingSizeThread = null;
                }

                lock (addingToDeleteCollectionLock)
                {
                    FilesToDelete.Clear();
                    DirectoriesToDelete.Clear();
                    // The backing fields are set directly, so resetting the total to zero raises no
                    // size event.
                    trashSize = 0;
                }
                sizeComputed = false;

                CleanMyPCService.Log(CleanMyPCLanguage.Instance.GetString(ds.lang_watchers_stopped));
            }
        }

        /// <summary>
        /// Called when recycler has changes.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="e">The <see cref="FileSystemEventArgs"/> instance containing the event data.</param>
        private static void OnChanged(object source, FileSystemEventArgs e)
        {
            CleanMyPCService.Log("Recycle state changed: " + DoRecycleMonitoring);

            // Paths are lower-cased, so every key in the collections is lower case and lookups
            // ignore case.
            var path = e.FullPath.ToLower();
            switch (e.ChangeType)
            {
                case WatcherChangeTypes.Created:
                    RecycleBinChanged = true;   // Remember that the Recycle Bin has changed
                    // A file on the ignore list is never counted, but the notification below can
                    // still be raised for it.
                    if (File.Exists(path) && !FileIOHelper.IsIgnoredFile(path))
                        AddFileToDeleteCollection(path);
                    else if (Directory.Exists(path))
                    {
                        AddDirectoryToDeleteCollection(path);
                        // A whole folder can arrive with its contents already inside, so the
                        // folder is scanned to count them.
                        ComputeTrashDirSize(path);
                    }
                    if (IsValidDeletedFileOrFolder(path))
                    {
                        RaiseFileSystemEntryDeleted(path);
                    }
                    break;
                case WatcherChangeTypes.Changed:
                    RecycleBinChanged = true;   // Remember that the Recycle Bin has changed
                    if (File.Exists(path) && !FileIOHelper.IsIgnoredFile(path))
                        AddFileToDeleteCollection(path);
                    break;
                case WatcherChangeTypes.Deleted:
                    try
                    {
                        // A file path takes away its stored size. A directory path removes
                        // everything under it. A path that was never recorded is ignored.
                        lock (addingToDeleteCollectionLock)
                        {
                            if (FilesToDelete.ContainsKey(path))
                            {
                                TrashSize -= FilesToDelete[path];
                                FilesToDelete.Remove(path);
                            }
                            else if (DirectoriesToDelete.Contains(path))
                                RemoveDirectoryFromDeleteCollections(path);
                        }
                    }
                    catch { }
                   // Any exception in the removal is swallowed, so one failed event cannot stop
                   // the watcher thread.
                   break;
            }
        }

        /// <summary>
        /// Called when the name of a file has been changed.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="e">The <see cref="FileSystemEventArgs"/> instance containing the event data.</param>
        private static void OnRenamed(object source, RenamedEventArgs e)
        {
            string oldPath = e.OldFullPath.ToLower();
            string newPath = e.FullPath.ToLower();
            long size;
            lock (addingToDeleteCollectionLock)
            {
                // A rename moves an entry to the new key and keeps its size, so the total does not
                // change. A path that was never recorded is not added here.
                if (FilesToDelete.TryGetValue(oldPath, out size))
                {   // If the file exists in the collection then change its path, but keep its size
                    FilesToDelete.Remove(oldPath);
                    FilesToDelete.Add(newPath, size);
                }
                else if (DirectoriesToDelete.Contains(oldPath))
                {   // if it is a folder, then chage its path and the paths of everything in it
                    DirectoriesToDelete.Remove(oldPath);
                    DirectoriesToDelete.Add(newPath);
                    foreach (string file in new List<string>(FilesToDelete.Keys))
                        if (file.StartsWith(oldPath + Path.DirectorySeparatorChar))
                        {
                            FilesToDelete.Add(newPath + file.Substring(oldPath.Length), FilesToDelete[file]);
                            FilesToDelete.Remove(file);
                        }
                    for (int i = 0; i < DirectoriesToDelete.Count; ++i)
                        if (DirectoriesToDelete[i].StartsWith(oldPath + Path.DirectorySeparatorChar))
                            DirectoriesToDelete[i] = newPath + DirectoriesToDelete[i].Substring(oldPath.Length);
                }
            }
        }

        /// <summary>
        /// Determines whether [is valid deleted file or folder] [the specified full path].
        /// </summary>
        /// <param name="fullPath">The full path.</param>
        /// <returns>
        /// <c>true</c> if [is valid deleted file or folder] [the specified full path]; otherwise, <c>false</c>.
        /// </returns>
        private static bool IsValidDeletedFileOrFolder(string fullPath)
        {
            bool retVal = !string.IsNullOrEmpty(fullPath);
            if (retVal)
            {
                string fileName = Path.GetFileName(fullPath);
                string fileNameNoExt = Path.GetFileNameWithoutExtension(fullPath);
                string directoryName = Path.GetDirectoryName(fullPath);
                string pathRoot = Path.GetPathRoot(fullPath);
                // A path with no root is treated as drive C.
                if (!string.IsNullOrEmpty(pathRoot))
                    pathRoot = pathRoot.Substring(0, 1);
                else
                    pathRoot = "C";

                retVal = (SystemProfiler.OsVersion >= OsVersion.OsVersion_Vista &&
                    fileNameNoExt.StartsWith("$R", StringComparison.OrdinalIgnoreCase) &&
                    fileNameNoExt.Length == 8 &&
                    File.Exists (
                            Path.Combine(directoryName, "$I" + fileName.Substring(2, fileName.Length - 2))))
                    || 
                    (SystemProfiler.OsVersion < OsVersion.OsVersion_Vista &&
                    fileNameNoExt.StartsWith("D" + pathRoot, StringComparison.OrdinalIgnoreCase) &&
                    long.TryParse(fileNameNoExt.Substring(2, fileNameNoExt.Length - 2), out _));
            }
            return retVal;
        }

        /// <summary>
        /// Adds the directory to delete collection.
        /// </summary>
        /// <param name="fullPath">The full path.</param>
        private static void AddDirectoryToDeleteCollection(string fullPath)
        {
            lock (addingToDeleteCollectionLock)
            {
                if (!DirectoriesToDelete.Contains(fullPath))
                    DirectoriesToDelete.Add(fullPath);
            }
        }

        /// <summary>
        /// Adds the file to delete collection.
        /// </summary>
        /// <param name="fullPath">The full path.</param>
        private static void AddFileToDeleteCollection(string fullPath)
        {
            try
            {
                // Reading the length throws if the file is already gone; the empty catch then
                // leaves the collections and the total untouched.
                var fileInfo = new FileInfo(fullPath);
                lock (addingToDeleteCollectionLock)
                {
                    if (FilesToDelete.ContainsKey(fullPath))    // If file exists in the collection (means that it have changed)
                    {   // Subtract the old size of the file and add the new one
                        // This is safe, because in the recycler the same file or folder can`t have twise different names on the file system
                        long oldSized = FilesToDelete[fullPath];
                        FilesToDelete[fullPath] = fileInfo.Length;
                        // Only the difference is added; for example, a file recorded at 100 bytes
                        // that now has 150 adds 50.
                        TrashSize += FilesToDelete[fullPath] - oldSized;
                    }
                    else    // if file isn`t in the collection, then add the file to the collection and add its size to the total trash bin size
                    {
                        FilesToDelete.Add(fullPath, fileInfo.Length);
                        TrashSize += FilesToDelete[fullPath];
                    }
                }
            }
            catch {  }
        }

        /// <summary>
        /// Adds the file to delete collection.
        /// </summary>
        /// <param name="file">The file.</param>
        private static void AddFileToDeleteCollection(FileInfo file)
        {
            // Lower-cased here as well, so entries from the scan and from the watcher use the same
            // key.
            string fullPath = file.FullName.ToLower();
            try
            {
                lock (addingToDeleteCollectionLock)
                {
                    if (FilesToDelete.ContainsKey(fullPath))    // If file exists in the collection (means that it have changed)
                    {   // Subtract the old size of the file and add the new one
                        // This is safe, because in the recycler the same file or folder can`t have twise different names on the file system
                        long oldSized = FilesToDelete[fullPath];
                        FilesToDelete[fullPath] = file.Length;
                        TrashSize += FilesToDelete[fullPath] - oldSized;
                    }
                    else    // if file isn`t in the collection, then add the file to the collection and add its size to the total trash bin size
                    {
                        FilesToDelete.Add(fullPath, file.Length);
                        TrashSize += FilesToDelete[fullPath];
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Removes the directory from delete collections.
        /// </summary>
        /// <param name="fullPath">The full path.</param>
        private static void RemoveDirectoryFromDeleteCollections(string fullPath)
        {
            long decreaseSize = 0;

            DirectoriesToDelete.Remove(fullPath);

            List<string> filesToRemove = new List<string>();
            // Find all files, which are in this folder, and remove them from the
            // deletion collection and keep the total folder size.
            foreach (var file in FilesToDelete)
            {
                if (file.Key.StartsWith(fullPath + Path.DirectorySeparatorChar))
                {
                    filesToRemove.Add(file.Key);
                    decreaseSize += file.Value;
                }
            }
            // Keys are gathered first and removed afterwards, because a dictionary cannot change
            // while it is being enumerated.
            foreach (string file in filesToRemove)
                FilesToDelete.Remove(file);

            // Remove all sub-directories
            for (int i = DirectoriesToDelete.Count - 1; i >= 0; --i)
            {
                string path = DirectoriesToDelete[i];
                if (path.StartsWith(fullPath + Path.DirectorySeparatorChar))
                    DirectoriesToDelete.RemoveAt(i);
            }

            TrashSize -= decreaseSize;
        }

        /// <summary>
        /// Computes the size of the trash bins.
        /// </summary>
        public static void ComputeTrashSize()
        {
            // Runs on the scan thread; entries go through the locking add methods, so watcher
            // events can interleave safely.
            foreach (string recycle in recycles)
            {   // For each recycle bin on the system at computes its size
                if (!Directory.Exists(recycle))
                    continue;
                ComputeTrashDirSize(recycle);
            }
            SizeComputed = true;        // Indicates that we are finished
            computingSizeThread = null; // Remove the thread
        }

        /// <summary>
        /// Computes the trash dir size.
        /// </summary>
        /// <param name="recycle">The recycle.</param>
        private static void ComputeTrashDirSize(string recycle)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(recycle);

            // Only real directories and files are passed to the callbacks, so junctions and links
            // add nothing to the total.
            FileIOHelper.FindAllFileSystemEntries(dirInfo, "*.*",
                new Action<List<DirectoryInfo>>((dirs) =>   // List<DirectoryInfo> is used to say that this is real directory and not a junction.
                {
                    foreach (DirectoryInfo dir in dirs) // If we have found some folders, then add them to the collection of folders.
                        AddDirectoryToDeleteCollection(dir.FullName.ToLower());
                }),
                new Action<List<FileInfo>>((files) => // List<FileInfo> is used to say that these are real files and not a symbolic links (Shortcuts on Windows XP)
                {
                    foreach (FileInfo fileInfo in files)    // Add the sizes to the collection of files.
                        AddFileToDeleteCollection(fileInfo);
                }), true, false);
        }

        /// <summary>
        /// Updates the state.
        /// </summary>
        public static void UpdateState()
        {
            RaiseTrashSizeChanged(trashSize);
        }

        /// <summary>
        /// Starts the cleaning.
        /// </summary>
        /// <param name="availableSize">The expected size for cleaning.</param>
        public static void StartClean(Int64 availableSize)
        {
            cleaningThread = new Thread(delegate()
            {
                Dictionary<string, long> filesToDelete;
                List<string> directoriesToDelete;
                long trashSize;
                // The collections are copied under the lock, so watcher updates during the clean
                // do not disturb the enumeration. The total is captured too, as the base for
                // progress.
                lock (addingToDeleteCollectionLock)
                {
                    cleaningInProgress = true;
                    trashSize = CleanMyPCWatcher.trashSize;
                    filesToDelete = new Dictionary<string, long>(FilesToDelete);            // Copy the collection
                    directoriesToDelete = new List<string>(DirectoriesToDelete);            // of files and folders
                }

                bool somethingBig = false, somethingSmall = false;
                Int64 cleanedSize = 0;
                Int64 progress = 0;
                double lastProgress = 0.0;
                foreach (var file in filesToDelete)
                {
                    // A file larger than the remaining budget is skipped and flagged; smaller
                    // files later in the list may still fit.
                    if (availableSize >= 0 && file.Value > availableSize)
                    {
                        somethingBig = true;
                    }
                    else if (FileIOHelper.DeleteFile(file.Key))
                    {   // Delete all files - until the required size is reached (Availible size minus the file sizes)
                        availableSize -= file.Value;
                        cleanedSize += file.Value;
                    }
                    else
                    {
                        // A failed delete drops the entry from the live collection and the total,
                        // so it is not reported again.
                        somethingSmall = true;
                        lock (addingToDeleteCollectionLock)
                        {
                            if (FilesToDelete.ContainsKey(file.Key))
                            {
                                CleanMyPCWatcher.TrashSize -= CleanMyPCWatcher.FilesToDelete[file.Key];
                                FilesToDelete.Remove(file.Key);
                            }
                        }
                    }

                    progress += file.Value;

                    // File progress spans 0 to 95 percent, and 100 is sent at the end. For
                    // example, 50 of 200 bytes gives 23.75. A captured total of zero gives
                    // infinity or NaN.
                    var newProgress = progress * 95.0 / trashSize;
                    // Reports are sent only after a rise of at least half a point, so large lists
                    // do not flood the callback.
                    if ((newProgress - lastProgress) >= 0.5)
                    {
                        if (CleanProgressChanged != null)
                            CleanProgressChanged(newProgress);

                        lastProgress = newProgress;
                    }
                }

                // Folders are removed only when the cleaned bytes equal the captured total,
                // meaning every file was deleted; otherwise the folders stay.
                if(cleanedSize == trashSize)        // If we have deleted everything ...
                {
                    // Sorted by length, ascending, and then walked from the end, so deeper paths
                    // are removed before their parents.
                    directoriesToDelete.Sort(delegate(string s1, string s2) { return s1.Length - s2.Length; });
                    for (int i = directoriesToDelete.Count - 1; i >= 0; --i)
                    {   // ... delete all folders
                        string dir = directoriesToDelete[i];
                        FileIOHelper.DeleteDirectory(dir, true);
                    }
                }

                if(CleanProgressChanged != null)
                    CleanProgressChanged(100);

                if (CleanFinished != null)
                    CleanFinished(cleanedSize, somethingBig, somethingSmall);

                // cleaningInProgress is cleared under the same lock that set it, which keeps it
                // consistent with the collection snapshot.
                lock (addingToDeleteCollectionLock)
                {
                    cleaningInProgress = false;
                }
            }) { IsBackground = true, Name = "CleanMyPCService.CleanMyPCWatcher.StartClean>Thread" };
            cleaningThread.Start();
        }

        /// <summary>
        /// Cancels the cleaning.
        /// </summary>
        public static void CancelClean()
        {
            if (cleaningThread != null)
            {
                try
                {
                    // Aborting can stop the thread between steps, so CleanFinished may never be
                    // raised for this clean.
                    cleaningThread.Abort();
                }
                catch { }
            }
            cleaningInProgress = false;
        }

        #endregion
    }
}
