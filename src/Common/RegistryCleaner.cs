using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using Microsoft.Win32;
using SearchHelper.StartupManager;

namespace RegistryCleaner
{
    /// <summary>
    /// The registry errors found, all of them in Error and those of each section in a child.
    /// Its lists belong to the thread that created it and are changed through its Dispatcher.
    /// </summary>
    public class RegistryErrors : DispatcherObject
    {
        public RegistryErrors(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
        public List<string> Error { get; } = new List<string>();
        public List<RegistryErrors> Children { get; } = new List<RegistryErrors>();
        /// <summary>
        /// The length of the error entries found.
        /// </summary>
        public long Size { get; set; }
        /// <summary>
        /// Whether the errors are to be deleted.
        /// </summary>
        public bool Delete { get; set; }

        /// <summary>
        /// Empties the sections; with keepSections they stay, without their errors.
        /// </summary>
        public void ClearChildren(bool keepSections)
        {
            if (!keepSections)
                Children.Clear();
            foreach (RegistryErrors child in Children)
                child.Error.Clear();
        }
    }

    public static class HelpfulClass
    {
        private static readonly object registryCleanerLock = new object();
        private static RegistryErrors registryCleaner;

        /// <summary>
        /// Created by the thread that first reads it, whose dispatcher then owns it.
        /// </summary>
        public static RegistryErrors RegistryCleaner
        {
            get
            {
                lock (registryCleanerLock)
                {
                    if (registryCleaner == null)
                        registryCleaner = new RegistryErrors("Registry");
                    return registryCleaner;
                }
            }
        }
    }

    /// <summary>
    /// Scans the registry on a thread of its own for entries that name files that do not exist:
    /// the Run keys of HKCU and HKLM, App Paths and SharedDLLs.
    /// </summary>
    public class RegScannerMasterClass
    {
        private const string AppPathsKey = @"Software\Microsoft\Windows\CurrentVersion\App Paths";
        private const string SharedDllsKey = @"Software\Microsoft\Windows\CurrentVersion\SharedDLLs";

        private volatile bool stopRequested;
        private readonly RegistryErrors errors = HelpfulClass.RegistryCleaner;

        public event Common.Action ScaningCompited;
        public event Action<string> ScaningPathChanged;

        public void BeginScaningAll()
        {
            stopRequested = false;
            new Thread(ScanAll) { IsBackground = true, Name = "RegScannerMasterClass.ScanAll" }.Start();
        }

        /// <summary>
        /// Ends a running scan after the key in hand; a stopped scan does not report completion.
        /// </summary>
        public void StopScaning()
        {
            stopRequested = true;
        }

        private void ScanAll()
        {
            foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
                ScanSection("Run (" + root.Name + ")", root, StartupManager.RunKey, false, key =>
                    ValuesNamingMissingFiles(key, name => StartupManager.GetFilePath(Convert.ToString(key.GetValue(name)))));
            ScanSection("App Paths", Registry.LocalMachine, AppPathsKey, true, key =>
                ValuesNamingMissingFiles(key, name => name == "" ? Convert.ToString(key.GetValue(name)).Trim('"') : null));
            ScanSection("SharedDLLs", Registry.LocalMachine, SharedDllsKey, false, key =>
                ValuesNamingMissingFiles(key, name => name));

            if (!stopRequested && ScaningCompited != null)
                ScaningCompited();
        }

        private void ScanSection(string sectionName, RegistryKey root, string keyPath, bool withSubKeys, Func<RegistryKey, List<string>> findErrors)
        {
            var found = new List<string>();
            var keyPaths = new List<string> { keyPath };
            for (int i = 0; i < keyPaths.Count && !stopRequested; i++)
            {
                using (RegistryKey key = root.OpenSubKey(keyPaths[i]))
                {
                    if (key == null)
                        continue;
                    if (ScaningPathChanged != null)
                        ScaningPathChanged(root.Name + "\\" + keyPaths[i]);
                    found.AddRange(findErrors(key));
                    if (withSubKeys && i == 0)
                        foreach (string subKey in key.GetSubKeyNames())
                            keyPaths.Add(keyPaths[i] + "\\" + subKey);
                }
            }
            if (stopRequested || found.Count == 0)
                return;

            errors.Dispatcher.Invoke(DispatcherPriority.Normal, new Common.Action(() =>
            {
                var section = new RegistryErrors(sectionName);
                section.Error.AddRange(found);
                errors.Children.Add(section);
                errors.Error.AddRange(found);
                foreach (string error in found)
                    errors.Size += error.Length;
            }));
        }

        /// <summary>
        /// "key\value: file" for each value whose file, as fileOfValue gives it, does not exist.
        /// </summary>
        private static List<string> ValuesNamingMissingFiles(RegistryKey key, Func<string, string> fileOfValue)
        {
            var found = new List<string>();
            foreach (string name in key.GetValueNames())
            {
                string file = fileOfValue(name);
                if (!string.IsNullOrEmpty(file) && !File.Exists(file))
                    found.Add(key.Name + "\\" + name + ": " + file);
            }
            return found;
        }
    }
}
