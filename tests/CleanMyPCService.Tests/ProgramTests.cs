using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Xunit;

namespace CleanMyPCService.Tests
{
    /// <summary>
    /// The switches, run as the README runs them: mono WindowsHost.exe SWITCH in a service folder.
    /// </summary>
    public class ProgramTests : InServiceFolder
    {
        private int Switch(string name, out string output)
        {
            return Host.Switch(folder, name, out output);
        }

        [Fact]
        public void Install_creates_the_service_then_sets_its_recovery_and_description()
        {
            string output;
            Assert.Equal(0, Switch("install", out output));
            Assert.Equal(
                "create CleanMyPCService start= auto obj= LocalSystem binPath= " + Path.Combine(folder, "CleanMyPCService.exe") + " DisplayName= \"CleanMyPC RealTime Protection\"\n" +
                "failure CleanMyPCService reset= 60 actions= restart/5000/restart/5000//5000/\n" +
                "description CleanMyPCService \"Detects and clean USB Devices and Recycles\"\n", output);
        }

        [Fact]
        public void Uninstall_deletes_the_service()
        {
            string output;
            Assert.Equal(0, Switch("uninstall", out output));
            Assert.Equal("delete CleanMyPCService\n", output);
        }

        [Fact]
        public void Is_running_answers_2_while_the_reminder_program_runs()
        {
            // A copy of sleep named ReminderSystem, so the switch's lookup by process name finds
            // it.
            using (Process reminders = Host.StartNamed("ReminderSystem"))
            {
                string output;
                Assert.Equal(2, Switch("is_running", out output));
                reminders.Kill();
            }
        }

        [Fact]
        public void Close_guis_ends_the_reminder_program()
        {
            using (Process reminders = Host.StartNamed("ReminderSystem"))
            {
                string output;
                Assert.Equal(0, Switch("close_guis", out output));
                // close_guis must end the process within five seconds.
                Assert.True(reminders.WaitForExit(5000));
            }
        }

        /// <summary>
        /// True when a TCP connection to the local port succeeds; a refused connection raises
        /// SocketException.
        /// </summary>
        private static bool Listens(int port)
        {
            try
            {
                using (new TcpClient("localhost", port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        [Fact]
        public void Start_is_running_and_stop_run_and_end_the_service_through_the_SCM_stand_in()
        {
            var service = new ServiceRun(folder);
            // Splitting on the phrase gives six pieces when it appears exactly five times, once
            // for each WCF host opened.
            Assert.True(Host.WaitFor(() => service.Log.Split(new[] { "WCF host opened" }, StringSplitOptions.None).Length == 6), service.Log);
            Assert.True(Listens(8731));
            string output;
            // While the service runs, is_running answers 0; while the reminder program runs, it
            // answers 2.
            Assert.Equal(0, service.Switch("is_running", out output));
            // Sends the stop switch and waits until the service's pid and lock file are gone.
            service.Dispose();
            Assert.Contains("ENDED pcReminderService", service.Log);
            // Range(8731, 5) covers ports 8731 to 8735, and none of them may still accept a
            // connection.
            Assert.DoesNotContain(Enumerable.Range(8731, 5), Listens);
        }
    }
}
