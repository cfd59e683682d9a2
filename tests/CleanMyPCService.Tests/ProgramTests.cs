using System.Diagnostics;
using System.IO;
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
            return Host.Run("mono", Path.Combine(folder, "WindowsHost.exe") + " " + name, folder, out output);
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
        public void Is_running_answers_1_without_an_SCM_and_2_while_the_reminder_program_runs()
        {
            string output;
            Assert.Equal(1, Switch("is_running", out output));
            using (Process reminders = Host.StartNamed("ReminderSystem"))
            {
                Assert.Equal(2, Switch("is_running", out output));
                reminders.Kill();
            }
        }

        [Theory]
        [InlineData("start")]
        [InlineData("stop")]
        public void Start_and_stop_swallow_the_missing_SCM(string name)
        {
            string output;
            Assert.Equal(0, Switch(name, out output));
        }

        [Fact]
        public void Close_guis_ends_the_reminder_program()
        {
            using (Process reminders = Host.StartNamed("ReminderSystem"))
            {
                string output;
                Assert.Equal(0, Switch("close_guis", out output));
                Assert.True(reminders.WaitForExit(5000));
            }
        }

        [Fact]
        public void The_service_starts_under_mono_service_and_ends_on_SIGTERM()
        {
            var service = new ServiceRun(folder);
            service.Dispose();
            string log = service.Log;
            foreach (string step in new[] { "START MAIN", "RUNNEED", "CNT ATTEMPTS = 1", "Starting wcf", "SERVICE STARTED", "ENDED pcReminderService", "END MAIN" })
                Assert.Contains(step, log);
        }
    }
}
