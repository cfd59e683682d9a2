using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace SearchHelper.StartupManager
{
    /// <summary>
    /// The programs that one or more Run values start: the file, the first value's name and the
    /// command of every value.
    /// </summary>
    public class StartupGroupedElement
    {
        public string FilePath { get; set; }
        public string Value { get; set; }
        public List<string> Elements { get; set; } = new List<string>();
    }

    /// <summary>
    /// The startup entries of the Run keys of HKCU and HKLM, grouped by the program file each
    /// command starts; each load from the registry is saved to the XML file for the desktop program.
    /// </summary>
    public class StartupManager
    {
        public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(List<StartupGroupedElement>));
        private readonly string pathToXml;

        public StartupManager(string pathToXml)
        {
            this.pathToXml = pathToXml;
        }

        public List<StartupGroupedElement> Elements { get; private set; } = new List<StartupGroupedElement>();

        /// <summary>
        /// Reads the Run keys, or with fromXml the list the last load saved.
        /// </summary>
        public void Load(bool fromXml)
        {
            if (fromXml)
            {
                using (var stream = File.OpenRead(pathToXml))
                    Elements = (List<StartupGroupedElement>)serializer.Deserialize(stream);
                return;
            }

            var elements = new List<StartupGroupedElement>();
            foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                using (RegistryKey run = root.OpenSubKey(RunKey))
                {
                    if (run == null)
                        continue;
                    foreach (string name in run.GetValueNames())
                    {
                        string command = Convert.ToString(run.GetValue(name));
                        string filePath = GetFilePath(command);
                        StartupGroupedElement group = elements.Find(element => string.Equals(element.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
                        if (group == null)
                        {
                            group = new StartupGroupedElement { FilePath = filePath, Value = name };
                            elements.Add(group);
                        }
                        group.Elements.Add(command);
                    }
                }
            }
            Elements = elements;
            try
            {
                using (var stream = File.Create(pathToXml))
                    serializer.Serialize(stream, elements);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// The program file a command starts: its quoted first part, else up to ".exe", else up
        /// to the first space.
        /// </summary>
        public static string GetFilePath(string command)
        {
            command = System.Environment.ExpandEnvironmentVariables(command.Trim());
            if (command.StartsWith("\""))
            {
                int end = command.IndexOf('"', 1);
                return end > 0 ? command.Substring(1, end - 1) : command.Trim('"');
            }
            int exe = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exe > 0)
                return command.Substring(0, exe + 4);
            int space = command.IndexOf(' ');
            return space > 0 ? command.Substring(0, space) : command;
        }
    }
}
