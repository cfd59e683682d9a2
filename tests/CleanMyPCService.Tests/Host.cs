using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CleanMyPCService.Tests
{
    /// <summary>
    /// What the tests share: the host stand-in's patches, applied before anything touches the
    /// service, and the service's folders and processes.
    /// </summary>
    static class Host
    {
        public static readonly string Bin = Path.GetDirectoryName(typeof(CleanMyPCService).Assembly.Location);

        static Host()
        {
            WindowsHost.Patch(false);
        }

        public static void Ensure() { }

        /// <summary>
        /// A new service folder holding the service and its stand-ins.
        /// </summary>
        public static string NewServiceFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "cmpsvc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(Bin).Where(f => f.EndsWith(".exe") || f.EndsWith(".dll")))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            return folder;
        }

        public static Process Start(string file, string arguments, string folder, IDictionary<string, string> environment = null)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = folder };
            foreach (var variable in environment ?? new Dictionary<string, string>())
                info.EnvironmentVariables[variable.Key] = variable.Value;
            return Process.Start(info);
        }

        public static int Run(string file, string arguments, string folder, out string output, IDictionary<string, string> environment = null)
        {
            using (Process process = Start(file, arguments, folder, environment))
            {
                output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                return process.ExitCode;
            }
        }

        /// <summary>
        /// mono WindowsHost.exe SWITCH, run from the service folder as the README runs it.
        /// </summary>
        public static int Switch(string folder, string name, out string output, IDictionary<string, string> environment = null)
        {
            return Run("mono", "WindowsHost.exe " + name, folder, out output, environment);
        }

        /// <summary>
        /// Polls until the condition holds, for 20 s at the most.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds = 20000)
        {
            for (var watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < milliseconds; Thread.Sleep(100))
                if (condition())
                    return true;
            return condition();
        }

        public static string ReadAll(string path)
        {
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        /// <summary>
        /// A process under the given name, as the switches and watchers look processes up.
        /// </summary>
        public static Process StartNamed(string name)
        {
            string copy = Path.Combine(Path.GetTempPath(), name);
            if (!File.Exists(copy))
                File.Copy("/bin/sleep", copy);
            return Process.Start(copy, "300");
        }
    }

    /// <summary>
    /// A test that runs the service in a new service folder of its own, deleted afterwards.
    /// </summary>
    public abstract class InServiceFolder : IDisposable
    {
        protected readonly string folder = Host.NewServiceFolder();

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// The service started with the start switch in its own folder, as the README starts it, and
    /// stopped with the stop switch.
    /// </summary>
    sealed class ServiceRun : IDisposable
    {
        public readonly string Folder;
        private readonly IDictionary<string, string> environment;
        private readonly string lockFile;
        private readonly string pid;

        public ServiceRun(string folder, IDictionary<string, string> environment = null)
        {
            Folder = folder;
            this.environment = environment;
            lockFile = Path.Combine(folder, "CleanMyPCService.lock");
            int logged = Log.Length;
            string output;
            Assert.Equal(0, Switch("start", out output));
            Assert.True(Host.WaitFor(() => Log.Substring(logged).Contains("SERVICE STARTED") && Host.ReadAll(lockFile).Trim() != ""), Log);
            pid = File.ReadAllText(lockFile).Trim();
        }

        public string Log
        {
            get { return Host.ReadAll(Path.Combine(Folder, "CleanMyPCService.log")); }
        }

        public int Switch(string name, out string output)
        {
            return Host.Switch(Folder, name, out output, environment);
        }

        public void Dispose()
        {
            string output;
            Assert.Equal(0, Switch("stop", out output));
            Assert.True(Host.WaitFor(() => !Directory.Exists("/proc/" + pid) && !File.Exists(lockFile)), "the service did not end");
        }
    }
}
