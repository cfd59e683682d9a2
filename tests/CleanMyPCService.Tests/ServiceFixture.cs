/*
 * Builds the one service that every class in the "Service" collection shares, started in this
 * process through TestService. The constructor makes Host.Bin the current directory so relative
 * settings paths resolve there, deletes files a previous run left, points the watcher's recycle
 * list at a fresh temporary folder, seeds the settings, starts the service and waits until its log
 * shows five WCF hosts opened. Dispose stops it, removes the folder and kills leftover drop
 * agents. Static helpers read the logs, edit settings, open WCF clients and reach private members
 * through reflection. TestService exposes ServiceBase's protected hooks that Mono has no SCM to
 * call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;
using CleanMyPC.Common;
using CleanMyPC.Data;
using Common;
using Common.Wcf;
using Xunit;

namespace CleanMyPCService.Tests
{
    /// <summary>
    /// The service of the test folder, started once in this process through its own OnStart, with
    /// its recycle bin in a folder of its own; the tests of the "Service" collection share it.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public readonly TestService Service;
        /// <summary>
        /// "N" formats the Guid as 32 hex digits without hyphens, giving each run a folder name of
        /// its own.
        /// </summary>
        public readonly string Recycler = Path.Combine(Path.GetTempPath(), "cmp-recycler-" + Guid.NewGuid().ToString("N"));

        public ServiceFixture()
        {
            Host.Ensure();
            // Must come before the deletions and SaveSettings, since UserSettings.PathToSave and
            // the other names are relative.
            Directory.SetCurrentDirectory(Host.Bin);
            // File.Delete raises no error for a file that does not exist, so a first run with none
            // of these files still passes.
            foreach (string file in new[] { UserSettings.PathToSave, "PatchedVersion.txt", "CleanMyPCService.log", "SecureEraseDropAgent.log" })
                File.Delete(file);
            ClearReminders();
            Directory.CreateDirectory(Recycler);
            // Set before Start so the service's recycle monitoring sees only this temporary
            // folder.
            CleanMyPCWatcher.recycles = new List<string> { Recycler };
            SaveSettings(settings => { settings.AdvancedRecycleMonitorSize = 100; settings.EnableSecureEraseDropAgent = true; });
            Service = new TestService();
            Service.Start();
            // The log split on the marker yields one piece more than there are markers, so 6
            // pieces means exactly five hosts reported opened.
            Assert.True(Host.WaitFor(() => Log.Split(new[] { "WCF host opened" }, StringSplitOptions.None).Length == 6), Log);
        }

        public void Dispose()
        {
            Service.Stop();
            Directory.Delete(Recycler, true);
            // Ends every drop agent started from Host.Bin that is still running, whether or not
            // the service knew of it.
            foreach (int agent in WcfTests.Agents())
                System.Diagnostics.Process.GetProcessById(agent).Kill();
        }

        public static string Log
        {
            // Reads the file anew on each access, so polling with Host.WaitFor sees lines written
            // since the last read.
            get { return Host.ReadAll(Path.Combine(Host.Bin, "CleanMyPCService.log")); }
        }

        public static string Reminders
        {
            get { return Host.ReadAll(Path.Combine(Host.Bin, "ReminderSystem.log")); }
        }

        public static string AgentLog
        {
            get { return Host.ReadAll(Path.Combine(Host.Bin, "SecureEraseDropAgent.log")); }
        }

        public static void ClearReminders()
        {
            File.Delete(Path.Combine(Host.Bin, "ReminderSystem.log"));
        }

        /// <summary>
        /// Edits the settings file, as the desktop program does.
        /// </summary>
        public static void SaveSettings(Action<UserSettings> change)
        {
            // When Load yields null a default UserSettings is used; only what the action changes
            // differs from the loaded values.
            UserSettings settings = XmlParser<UserSettings>.Load(UserSettings.PathToSave) ?? new UserSettings();
            change(settings);
            XmlParser<UserSettings>.Save(UserSettings.PathToSave, settings);
        }

        public static T Client<T>(WCFServiceName name)
        {
            // Creates a new channel to the default address of the named host on each call, with
            // the binding the hosts use.
            return ChannelFactory<T>.CreateChannel(WCFHostParameters.CreateBinding(), new EndpointAddress(WCFHostParameters.GetDefaultHostParameters(name).Address));
        }

        public static object Field(object owner, string name)
        {
            // A Type as owner selects a static field read with a null target; only non-public
            // fields are searched, and a name that is not found makes GetField return null and
            // GetValue throw.
            Type type = owner as Type ?? owner.GetType();
            return type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).GetValue(owner is Type ? null : owner);
        }

        public static object Call(object owner, string method, params object[] arguments)
        {
            // Only non-public instance methods of the runtime type are found; an exception thrown
            // inside reaches the caller wrapped in a TargetInvocationException.
            return owner.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, arguments);
        }

        /// <summary>
        /// The reminders controller's watcher of that field, as OnStart started it.
        /// </summary>
        public static object Watcher(string field)
        {
            // Reads the static remindersController of CleanMyPCService, then the named field of
            // that controller.
            return Field(Field(typeof(CleanMyPCService), "remindersController"), field);
        }
    }

    /// <summary>
    /// Plays the SCM's part, which Mono lacks: start, stop, custom commands and session changes.
    /// </summary>
    public class TestService : CleanMyPCService
    {
        public void Start() { OnStart(new string[0]); }
        /// <summary>
        /// Hides ServiceBase.Stop with new, so OnStop runs directly.
        /// </summary>
        public new void Stop() { OnStop(); }
        /// <summary>
        /// Custom commands reach OnCustomCommand as the enum's integer value.
        /// </summary>
        public void Command(CmpSystemResetCommands command) { OnCustomCommand((int)command); }

        public void SessionChange(SessionChangeReason reason, int sessionId)
        {
            // SessionChangeDescription has no public constructor; its non-public one taking the
            // reason and the session id is called through reflection.
            OnSessionChange((SessionChangeDescription)Activator.CreateInstance(typeof(SessionChangeDescription),
                BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { reason, sessionId }, null));
        }
    }

    /// <summary>
    /// Binds ServiceFixture to the "Service" collection: xUnit builds it once for all classes
    /// marked with that collection and runs them one after another.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
}
