/*
 * Tests the service's start-up and its handling of clock changes by running it through ServiceRun
 * in a service folder of this class's own, apart from the folder the shared fixture uses. Each
 * case writes the settings, and any other input files, into that folder before ServiceRun starts
 * the service, because the service reads them at start. It then waits on files the service or its
 * drop agent write, and the checks run only after the using block has stopped the service again.
 * The clock test has the service and a separate writer process share one Mono local event log
 * through an environment variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CleanMyPC.Common;
using CleanMyPC.Data;
using Common;
using Xunit;

namespace CleanMyPCService.Tests
{
    /// <summary>
    /// The service's start-up and clock changes, in a service folder of their own under mono-service.
    /// </summary>
    public class ServiceCoreTests : InServiceFolder
    {
        /// <summary>
        /// Resolves a name against the folder inherited from InServiceFolder, so every file these
        /// tests read or write stays in their own service folder.
        /// </summary>
        private string InFolder(string name)
        {
            return Path.Combine(folder, name);
        }

        private void SaveSettings(UserSettings settings)
        {
            // Writes the settings to the path the service reads in that folder; it has to run
            // before the ServiceRun that should see them.
            XmlParser<UserSettings>.Save(InFolder(UserSettings.PathToSave), settings);
        }

        [Fact]
        public void Start_up_replaces_the_xml_base_and_patches_once_opening_the_drop_agent_in_the_gui_shell_first()
        {
            // A run count of 0 with the drop agent enabled makes this start the first one, which
            // the test expects to patch and to open the agent with -guishell.
            SaveSettings(new UserSettings { CountOfProgramRun = 0, EnableSecureEraseDropAgent = true });
            // The old and temporary bases differ in content, so the check below can tell that the
            // temporary one was moved over the base and not merely left in place.
            File.WriteAllText(InFolder(UserSettings.PathToXmlBase), "old");
            File.WriteAllText(InFolder(UserSettings.PathToTempXmlBase), "new");
            // The wait stays inside the using block so the service keeps running until the agent
            // has logged its arguments; on failure the service's own log becomes the assertion
            // message.
            using (var service = new ServiceRun(folder))
                Assert.True(Host.WaitFor(() => Host.ReadAll(InFolder("SecureEraseDropAgent.log")) == "-guishell\n"), service.Log);
            // These checks run after Dispose has stopped the service, so they see what start-up
            // left on disk.
            Assert.Equal("new", File.ReadAllText(InFolder(UserSettings.PathToXmlBase)));
            Assert.False(File.Exists(InFolder(UserSettings.PathToTempXmlBase)));
            Assert.True(File.Exists(InFolder("PatchedVersion.txt")));

            // The same build started again, with a program run recorded, does not patch: no GUI shell.
            SaveSettings(new UserSettings { CountOfProgramRun = 1, EnableSecureEraseDropAgent = true });
            using (var service = new ServiceRun(folder))
                Assert.True(Host.WaitFor(() => Host.ReadAll(InFolder("SecureEraseDropAgent.log")) == "-guishell\n\n"), service.Log);
            // The agent is looked up in /proc by the path of its executable in this folder, so
            // agents of the shared fixture's folder are not counted.
            Assert.True(Host.WaitFor(() => WcfTests.Agents(folder).Count == 0), "OnStop left the drop agent running");
        }

        [Fact]
        public void A_clock_change_in_the_system_log_adds_its_shift_to_the_stored_delta()
        {
            string eventLog = InFolder("eventlog");
            // The local: prefix makes Mono's EventLog keep its entries under this folder; the
            // service and the writer script both get this environment, so they read and write the
            // same log.
            var environment = new Dictionary<string, string> { { "MONO_EVENTLOG_TYPE", "local:" + eventLog } };
            // The stored delta starts at 2 minutes, which the assertion below builds on.
            SaveSettings(new UserSettings { TimeDeltaTicks = TimeSpan.FromMinutes(2).Ticks });
            using (new ServiceRun(folder, environment))
            {
                // A time that cannot be parsed must add nothing, or the total below would not be
                // exactly 7 minutes.
                WriteSystemEvent(environment, "Kernel-General", "not a date", "10:00");
                // An event from a source other than Kernel-General carries a one-hour shift; the
                // exact total shows it is not counted.
                WriteSystemEvent(environment, "Power-Troubleshooter", "2026-12-14 11:00", "2026-12-14 10:00");
                // A shift from 10:00 to 10:05 adds 5 minutes, so the stored delta becomes 2 + 5 =
                // 7 minutes, 4,200,000,000 ticks.
                WriteSystemEvent(environment, "Kernel-General", "2026-12-14 10:05", "2026-12-14 10:00");
                // The ticks are matched between > and < so that only a whole XML element value
                // equal to the new delta counts.
                Assert.True(Host.WaitFor(() => Host.ReadAll(InFolder(UserSettings.PathToSave)).Contains(">" + TimeSpan.FromMinutes(7).Ticks + "<")));
            }
            // A fresh start over the same event log must still find 7 minutes in the saved
            // settings.
            using (var service = new ServiceRun(folder, environment))
                Assert.Contains(">" + TimeSpan.FromMinutes(7).Ticks + "<", File.ReadAllText(InFolder(UserSettings.PathToSave)));
        }

        /// <summary>
        /// An Information entry with id 1 from Microsoft-Windows-SOURCE in the System log, written
        /// by another process: Mono's local event log crashes a process at its exit.
        /// </summary>
        private void WriteSystemEvent(Dictionary<string, string> environment, string source, string newTime, string oldTime)
        {
            string script = InFolder("event.csx");
            // Creates the Microsoft-Windows source in the System log when it is missing, then
            // writes one Information entry with id 1 whose two replacement strings are the new
            // time and the old time, in that order.
            File.WriteAllText(script, "var source = \"Microsoft-Windows-" + source + "\";\n" +
                "if (!System.Diagnostics.EventLog.SourceExists(source)) System.Diagnostics.EventLog.CreateEventSource(new System.Diagnostics.EventSourceCreationData(source, \"System\"));\n" +
                "System.Diagnostics.EventLog.WriteEvent(source, new System.Diagnostics.EventInstance(1, 0, System.Diagnostics.EventLogEntryType.Information), \"" + newTime + "\", \"" + oldTime + "\");\n");
            string output;
            // The script runs through Mono's csharp interpreter with the same environment; its
            // output and exit code are not checked.
            Host.Run("csharp", script, folder, out output, environment);
        }
    }

    /// <summary>
    /// The custom command ReloadSettings, sent by the caller that plays the SCM's part.
    /// </summary>
    [Collection("Service")]
    public class SettingsReloadTests
    {
        /// <summary>
        /// xUnit injects the one ServiceFixture of the "Service" collection, so this class works on
        /// the service that the watcher and WCF tests also use.
        /// </summary>
        private readonly ServiceFixture fixture;

        public SettingsReloadTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void Reload_settings_switches_recycle_monitoring_and_restarts_the_drop_agent_for_a_new_language()
        {
            // A monitor size of 0 is expected to turn recycle monitoring off once the settings are
            // reloaded.
            ServiceFixture.SaveSettings(settings => settings.AdvancedRecycleMonitorSize = 0);
            // OnCustomCommand runs on the test's thread, and the asserts that follow expect the
            // static flags to have changed by its return.
            fixture.Service.Command(CmpSystemResetCommands.ReloadSettings);
            Assert.False(CleanMyPCWatcher.DoRecycleMonitoring);
            Assert.False(CleanMyPCWatcher.NeedCleanRecycle);

            // The set of drop agent process ids before the language change, to compare with after.
            var agents = WcfTests.Agents();
            ServiceFixture.SaveSettings(settings => { settings.AdvancedRecycleMonitorSize = 100; settings.InterfaceLanguage = "Deutsch"; });
            try
            {
                fixture.Service.Command(CmpSystemResetCommands.ReloadSettings);
                Assert.True(CleanMyPCWatcher.DoRecycleMonitoring);
                // A restart is one new process id and at least one old one gone; checking only the
                // count would miss a restart.
                Assert.True(Host.WaitFor(() => WcfTests.Agents().Except(agents).Count() == 1 && agents.Except(WcfTests.Agents()).Any()));
            }
            finally
            {
                // Restores English and reloads even when an assert failed, so later tests in the
                // collection see the usual language.
                ServiceFixture.SaveSettings(settings => settings.InterfaceLanguage = "English");
                fixture.Service.Command(CmpSystemResetCommands.ReloadSettings);
            }
        }
    }
}
