/*
 * Reaches each of the five WCF hosts of the shared service with a real client and checks how they
 * behave as hosts are closed, reopened and blocked. The calls table maps every WCFServiceName to
 * one request, and Answers treats communication and socket errors as a host that does not answer.
 * Further tests read the service log and the reminder log to check data file serving, the newest
 * trash monitor session, the drop agents per session and the activation report. Agents finds
 * running drop agents through /proc and is also used by the other test classes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceProcess;
using CleanMyPC.Common;
using CleanMyPCService.WCFServices.Activation;
using CleanMyPCService.WCFServices.CmpDataFiles;
using CleanMyPCService.WCFServices.Logging;
using CleanMyPCService.WCFServices.SecureErase;
using CleanMyPCService.WCFServices.TrashMonitor;
using Common;
using Common.Wcf;
using Xunit;

namespace CleanMyPCService.Tests
{
    /// <summary>
    /// The five WCF hosts as OnStart opens them, each reached by a real client.
    /// </summary>
    [Collection("Service")]
    public class WcfTests
    {
        private readonly ServiceFixture fixture;

        public WcfTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// One request per host; the first test walks all enum values, so a value without an entry
        /// here throws KeyNotFoundException out of Answers.
        /// </summary>
        private static readonly Dictionary<WCFServiceName, System.Action> calls = new Dictionary<WCFServiceName, System.Action>
        {
            { WCFServiceName.Logging, () => ServiceFixture.Client<ILoggingService>(WCFServiceName.Logging).Log("ping") },
            { WCFServiceName.CmpDataFiles, () => ServiceFixture.Client<ICmpDataFilesService>(WCFServiceName.CmpDataFiles).GetFile(UserSettings.PathToSave) },
            { WCFServiceName.TrashMonitor, () => new TrashMonitorClient() },
            { WCFServiceName.SecureEraseDropAgent, () => ServiceFixture.Client<ISecureEraseStarterService>(WCFServiceName.SecureEraseDropAgent).ReportEraseDropAgentClosed(-2) },
            { WCFServiceName.ActivationNT, () => ServiceFixture.Client<IActivationNTService>(WCFServiceName.ActivationNT).ReportActivation() }
        };

        private static bool Answers(WCFServiceName name)
        {
            try
            {
                calls[name]();
                return true;
            }
            catch (Exception exc) when (exc is CommunicationException || exc is SocketException)
            {
                return false;
            }
        }

        [Fact]
        public void Each_host_answers_and_its_start_command_reopens_it_while_a_taken_port_is_logged()
        {
            foreach (WCFServiceName name in Enum.GetValues(typeof(WCFServiceName)))
                Assert.True(Answers(name), name.ToString());

            // Closes the trash monitor host directly, so only the start command can make it answer
            // again.
            CleanMyPCService.TrashMonitorServiceParams.Close();
            Assert.False(Answers(WCFServiceName.TrashMonitor));
            fixture.Service.Command(CmpSystemResetCommands.StartTrashMonitorService);
            Assert.True(Answers(WCFServiceName.TrashMonitor));

            var loggingHost = (WCFHostParameters)ServiceFixture.Field(typeof(CleanMyPCService), "loggingServiceParams");
            loggingHost.Close();
            // Holding the logging host's port on loopback makes the next reopen fail, which must
            // only be logged while the other hosts go on answering.
            var listener = new TcpListener(IPAddress.Loopback, loggingHost.Address.Port);
            listener.Start();
            try
            {
                fixture.Service.Command(CmpSystemResetCommands.StartLoggingService);
                Assert.Contains("WCF host " + loggingHost.Address + " failed", ServiceFixture.Log);
                Assert.True(Answers(WCFServiceName.CmpDataFiles));
            }
            finally
            {
                listener.Stop();
            }
            // With the listener stopped the port is free, so the same command now opens the host
            // again.
            fixture.Service.Command(CmpSystemResetCommands.StartLoggingService);
            Assert.True(Answers(WCFServiceName.Logging));
        }

        [Fact]
        public void A_clients_log_line_stands_in_the_service_log()
        {
            ServiceFixture.Client<ILoggingService>(WCFServiceName.Logging).Log("line from a client");
            Assert.Contains("line from a client", ServiceFixture.Log);
        }

        [Fact]
        public void Data_files_are_served_and_other_names_fault_without_harm_to_the_host()
        {
            var client = ServiceFixture.Client<ICmpDataFilesService>(WCFServiceName.CmpDataFiles);
            Assert.Equal(File.ReadAllText(UserSettings.PathToSave), client.GetFile(UserSettings.PathToSave));
            // A name that leaves the folder and a file that is not a data file must both fault;
            // the fresh clients after them show the host still serves.
            Assert.Throws<FaultException>(() => client.GetFile("../" + UserSettings.PathToSave));
            Assert.Throws<FaultException>(() => ServiceFixture.Client<ICmpDataFilesService>(WCFServiceName.CmpDataFiles).GetFile("CleanMyPCService.exe"));
            Assert.Contains("<UserSettings", ServiceFixture.Client<ICmpDataFilesService>(WCFServiceName.CmpDataFiles).GetFile(UserSettings.PathToSave));
        }

        [Fact]
        public void The_open_cleanup_window_of_the_newest_client_drops_the_recycled_files_reminder()
        {
            var first = new TrashMonitorClient();
            // The first client's open cleanup window suppresses the reminder for a file recycled
            // meanwhile, checked for 5 seconds.
            first.Channel.SetAutomaticCleanupWindowIsOpen(true);
            ServiceFixture.ClearReminders();
            RecycleTests.Recycle(fixture.Recycler, "$rwin001.txt");
            Assert.False(Host.WaitFor(() => ServiceFixture.Reminders != "", 5000));

            // A second client's session takes over; the first one's window no longer counts.
            new TrashMonitorClient();
            first.Channel.SetAutomaticCleanupWindowIsOpen(true);
            RecycleTests.Recycle(fixture.Recycler, "$rwin002.txt");
            // Only the newest session's window counts, so the first client's open window no longer
            // stops the CleanedUp1 reminder.
            Assert.True(Host.WaitFor(() => ServiceFixture.Reminders == "-cmdline ReminderName=CleanedUp1\n"), ServiceFixture.Reminders);
        }

        [Fact]
        public void Drop_agents_start_once_per_session_until_marked_stopped_and_end_when_turned_off()
        {
            // The fixture's start opened the first agent with -guishell, as the core tests also
            // expect.
            Assert.StartsWith("-guishell\n", ServiceFixture.AgentLog);
            // Counts log lines that name the agent's executable and end in "in session 7", i.e.
            // agent starts in session 7, and separately lines ending in " LOGON".
            Func<int> startsIn7 = () => ServiceFixture.Log.Split('\n').Count(line => line.Contains("SecureEraseDropAgent.exe") && line.EndsWith("in session 7"));
            Func<int> logons = () => ServiceFixture.Log.Split('\n').Count(line => line.EndsWith(" LOGON"));
            int before = startsIn7(), logonsBefore = logons();
            fixture.Service.SessionChange(SessionChangeReason.SessionLogon, 7);
            fixture.Service.SessionChange(SessionChangeReason.SessionLogon, 7);
            // Both logons are logged but only one agent start follows, since the service already
            // knows an agent in session 7.
            Assert.True(Host.WaitFor(() => logons() == logonsBefore + 2));
            Assert.Equal(before + 1, startsIn7());

            // Once the agent of session 7 is reported closed, the next logon there starts another.
            ServiceFixture.Client<ISecureEraseStarterService>(WCFServiceName.SecureEraseDropAgent).ReportEraseDropAgentClosed(7);
            fixture.Service.SessionChange(SessionChangeReason.SessionLogon, 7);
            Assert.True(Host.WaitFor(() => startsIn7() == before + 2));
            // A logoff followed by a logon also starts a new agent.
            fixture.Service.SessionChange(SessionChangeReason.SessionLogoff, 7);
            fixture.Service.SessionChange(SessionChangeReason.SessionLogon, 7);
            Assert.True(Host.WaitFor(() => startsIn7() == before + 3));

            // The agents reported closed are stand-ins that go on running; the service has
            // forgotten them, and ends the two it knows: those of the active session and of 7.
            int running = Agents().Count;
            // Turning the agent off and reloading ends the two agents the service still knows,
            // those of the active session and of session 7.
            ServiceFixture.SaveSettings(settings => settings.EnableSecureEraseDropAgent = false);
            fixture.Service.Command(CmpSystemResetCommands.ReloadSettings);
            Assert.True(Host.WaitFor(() => Agents().Count == running - 2));
            fixture.Service.SessionChange(SessionChangeReason.SessionLogon, 7);
            // While the agent is turned off a logon starts none, checked for 7 seconds.
            Assert.False(Host.WaitFor(() => startsIn7() > before + 3, 7000));

            ServiceFixture.SaveSettings(settings => settings.EnableSecureEraseDropAgent = true);
            fixture.Service.Command(CmpSystemResetCommands.ReloadSettings);
            // Turning it on again starts one agent, for the active session, leaving one fewer than
            // before it was turned off.
            Assert.True(Host.WaitFor(() => Agents().Count == running - 1));
        }

        /// <summary>
        /// The drop agents of a service folder, the test folder by default, that run now.
        /// </summary>
        public static List<int> Agents(string folder = null)
        {
            // The full path of the agent executable, which the process's /proc cmdline must
            // contain.
            string agent = Path.Combine(folder ?? Host.Bin, "SecureEraseDropAgent.exe");
            return Directory.GetDirectories("/proc").Where(process =>
            {
                // A process that ends between the listing and the read, or a /proc entry without a
                // cmdline file, throws and is skipped.
                try { return File.ReadAllText(process + "/cmdline").Contains(agent); }
                catch (Exception) { return false; }
            }).Select(process => int.Parse(Path.GetFileName(process))).ToList();
        }

        [Fact]
        public void An_activation_report_reloads_the_settings_and_sends_no_popup_closing_without_a_licence()
        {
            ServiceFixture.SaveSettings(settings => settings.AdvancedRecycleMonitorSize = 0);
            ServiceFixture.ClearReminders();
            try
            {
                // The report is expected to reload settings before it returns, so monitoring reads
                // off right after the call.
                ServiceFixture.Client<IActivationNTService>(WCFServiceName.ActivationNT).ReportActivation();
                Assert.False(CleanMyPCWatcher.DoRecycleMonitoring);
                // Without a licence the report sends no popup, so the cleared reminder log stays
                // empty.
                Assert.Equal("", ServiceFixture.Reminders);
                Assert.False(Activation.IsActivated);
                Assert.True(Activation.IsTrial());
            }
            finally
            {
                // Puts back the monitor size of 100 that the fixture seeded, and reloads so the
                // running service uses it again.
                ServiceFixture.SaveSettings(settings => settings.AdvancedRecycleMonitorSize = 100);
                fixture.Service.Command(CmpSystemResetCommands.ReloadSettings);
            }
        }
    }
}
