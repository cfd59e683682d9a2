/*
 * Tests the reminder watchers of the shared service without waiting for their timers: Tick looks
 * up a watcher in the reminders controller by field name and invokes its private callback through
 * reflection. Each watcher is expected to write its reminders as lines to ReminderSystem.log,
 * which the constructor clears before each test since xUnit makes a new instance per test.
 * Reminded polls that log for an exact content, and the negative checks wait a second for any line
 * at all. The tests change processes, registry values, settings and mounts, and put the registry
 * and watcher state back in finally blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using CleanMyPC.Common;
using Common;
using Microsoft.Win32;
using RegistryCleaner;
using SearchHelper.StartupManager;
using Xunit;

namespace CleanMyPCService.Tests
{
    /// <summary>
    /// The reminder watchers as ReminderWatchersController started them in OnStart; each test
    /// calls a watcher's timer callback instead of waiting for its timer. The USB drive detector
    /// runs on its own timer.
    /// </summary>
    [Collection("Service")]
    public class WatcherTests
    {
        private readonly ServiceFixture fixture;

        public WatcherTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
            ServiceFixture.ClearReminders();
        }

        /// <summary>
        /// With no state given, the callback receives the watcher's own firstListUpdate value;
        /// passing "" avoids that.
        /// </summary>
        private static void Tick(string watcher, string callback, object state = null)
        {
            object instance = ServiceFixture.Watcher(watcher);
            // Runs the callback on the test's thread, so the watcher's state has changed by the
            // time Tick returns.
            ServiceFixture.Call(instance, callback, state ?? ServiceFixture.Field(instance, "firstListUpdate"));
        }

        /// <summary>
        /// The whole log must equal the expected text, so an extra or repeated reminder line makes
        /// this false; it waits up to 5 seconds by default.
        /// </summary>
        private static bool Reminded(string expected, int milliseconds = 5000)
        {
            return Host.WaitFor(() => ServiceFixture.Reminders == expected, milliseconds);
        }

        [Fact]
        public void A_browser_gone_since_the_last_poll_gives_one_reminder_unless_disabled()
        {
            using (Process browser = Host.StartNamed("firefox"))
            {
                // The first poll sees the browser running, so the poll after it was killed finds
                // it gone.
                Tick("bWatcher", "UpdateBrowserInfos", "");
                browser.Kill();
                browser.WaitForExit();
            }
            Tick("bWatcher", "UpdateBrowserInfos", "");
            // A second poll with the browser still gone must not add a line, or the log would not
            // match a single reminder.
            Tick("bWatcher", "UpdateBrowserInfos", "");
            Assert.True(Reminded("-cmdline ReminderName=BrowserFirefox\n"), ServiceFixture.Reminders);

            using (Process browser = Host.StartNamed("firefox"))
            {
                Tick("bWatcher", "UpdateBrowserInfos", "");
                browser.Kill();
                browser.WaitForExit();
            }
            ServiceFixture.ClearReminders();
            // After the disable command, a browser gone since the last poll must give no reminder
            // within a second.
            fixture.Service.Command(CmpSystemResetCommands.DisableBrowserReminder);
            Tick("bWatcher", "UpdateBrowserInfos", "");
            Assert.False(Host.WaitFor(() => ServiceFixture.Reminders != "", 1000), ServiceFixture.Reminders);
            // The static EnableBrowserReminder is still expected to read true after the disable
            // command.
            Assert.True(CleanMyPCService.EnableBrowserReminder);
        }

        [Fact]
        public void A_new_run_value_gives_the_autorun_reminder_once_unless_disabled()
        {
            // A first poll records the run values already present, so only values added afterwards
            // count as new.
            Tick("autorunWatcher", "UpdateAutorunElements");
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(StartupManager.RunKey))
            {
                try
                {
                    // The reminder is expected to show the executable path without its quotes and
                    // without the -quiet argument.
                    run.SetValue("CmpTestAutorun", "\"/opt/cmp test/autorun.exe\" -quiet");
                    Tick("autorunWatcher", "UpdateAutorunElements");
                    Assert.True(Reminded("-cmdline ReminderName=Autorun;A new program starts with Windows;CmpTestAutorun;/opt/cmp test/autorun.exe\n"), ServiceFixture.Reminders);
                    ServiceFixture.ClearReminders();
                    // A second poll with no new value; the empty log checked below shows it added
                    // nothing.
                    Tick("autorunWatcher", "UpdateAutorunElements");

                    run.SetValue("CmpTestAutorun2", "/opt/other.exe");
                    // CmpTestAutorun2 is new, but the reminder is disabled before the next poll,
                    // so no line may appear.
                    fixture.Service.Command(CmpSystemResetCommands.DisableAutorunReminder);
                    Tick("autorunWatcher", "UpdateAutorunElements");
                    Assert.False(Host.WaitFor(() => ServiceFixture.Reminders != "", 1000), ServiceFixture.Reminders);
                }
                finally
                {
                    // The false argument keeps DeleteValue from throwing when a value was never
                    // written because an assert failed first.
                    run.DeleteValue("CmpTestAutorun", false);
                    run.DeleteValue("CmpTestAutorun2", false);
                }
            }
        }

        [Fact]
        public void Over_100_registry_errors_give_the_registry_reminder_and_stop_clears_a_scan()
        {
            var watcher = (ReminderWatchers.RegistryErrorsWatcher)ServiceFixture.Watcher("registryErrorsWatcher");
            var scanner = (RegScannerMasterClass)ServiceFixture.Field(watcher, "registryScanner");
            var scanned = new AutoResetEvent(false);
            // The scan runs apart from the call that starts it; the event signals the
            // AutoResetEvent so the test can wait for each scan's end.
            Common.Action onScanned = () => scanned.Set();
            scanner.ScaningCompited += onScanned;
            using (RegistryKey sharedDlls = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\SharedDLLs"))
            {
                try
                {
                    // 101 SharedDLLs values naming DLL files that do not exist, one more than the
                    // threshold of 100.
                    for (int i = 0; i < 101; i++)
                        sharedDlls.SetValue("/opt/cmp-missing/" + i + ".dll", 1);
                    ServiceFixture.Call(watcher, "UpdateRegistryErrors", (object)null);
                    Assert.True(scanned.WaitOne(20000));
                    Assert.True(Reminded("-cmdline ReminderName=Registry101\n"), ServiceFixture.Reminders);

                    ServiceFixture.ClearReminders();
                    // With one value removed 100 errors remain, not over 100, so the next scan
                    // must give no reminder.
                    sharedDlls.DeleteValue("/opt/cmp-missing/0.dll");
                    ServiceFixture.Call(watcher, "UpdateRegistryErrors", (object)null);
                    Assert.True(scanned.WaitOne(20000));
                    Assert.False(Host.WaitFor(() => ServiceFixture.Reminders != "", 1000));

                    // Starts a scan and stops the watcher at once; no completion within 3 seconds
                    // and an empty error list show that Stop ended the scan and cleared its
                    // results.
                    ServiceFixture.Call(watcher, "UpdateRegistryErrors", (object)null);
                    watcher.Stop();
                    Assert.False(scanned.WaitOne(3000));
                    Assert.Empty(HelpfulClass.RegistryCleaner.Error);
                }
                finally
                {
                    // Unsubscribes and restarts the watcher so other tests find it as OnStart left
                    // it; DeleteSubKeyTree with false does not throw when the key is missing.
                    scanner.ScaningCompited -= onScanned;
                    watcher.Start();
                    Registry.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\SharedDLLs", false);
                }
            }
        }

        /// <summary>
        /// Replaces the last scan with one entry for the current user, or with none when foundSize
        /// is negative, then reloads so the service reads the new values.
        /// </summary>
        private void SaveScan(DateTime date, long foundSize)
        {
            ServiceFixture.SaveSettings(settings =>
            {
                settings.LastScanDate = date;
                settings.LastTimeScanned.Clear();
                if (foundSize >= 0)
                    settings.LastTimeScanned.Add(new ScanStatistic { UserName = Environment.UserName, FoundSize = foundSize });
            });
            fixture.Service.Command(CmpSystemResetCommands.ReloadSettings);
        }

        [Fact]
        public void A_trial_with_a_scan_that_found_something_gives_the_regular_clean_reminder()
        {
            var date = new DateTime(2026, 12, 1, 10, 0, 0);
            SaveScan(date, 4096);
            Tick("regularCleanWatcher", "CheckTimeForClean", "");
            // The date is formatted with the current culture, as string.Format does for a
            // DateTime, in the same way as the line the watcher is expected to write.
            Assert.True(Reminded(string.Format("-cmdline ReminderName=RegularClean;True;{0};4096\n", date)), ServiceFixture.Reminders);

            ServiceFixture.ClearReminders();
            // Neither a scan date far in the past nor a scan that found 0 bytes may give a
            // reminder; the single check below covers both ticks.
            SaveScan(new DateTime(2000, 6, 1), 4096);
            Tick("regularCleanWatcher", "CheckTimeForClean", "");
            SaveScan(date, 0);
            Tick("regularCleanWatcher", "CheckTimeForClean", "");
            Assert.False(Host.WaitFor(() => ServiceFixture.Reminders != "", 1000), ServiceFixture.Reminders);
        }

        [Fact]
        public void A_scan_that_found_something_gives_the_general_popup_with_its_flags_once_per_marker()
        {
            object popups = ServiceFixture.Watcher("popupsFiring");
            // Sets the private stopped flag to false so the popups fire even if an earlier logon
            // stopped them.
            popups.GetType().GetField("stopped", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(popups, false);
            // 3 GiB, 3,221,225,472 bytes.
            long found = 3L * 1024 * 1024 * 1024;
            var disk = new DriveInfo("/");
            // Flags 1 and 2 always, and 4 when free space is under 30% of the disk and the found
            // size over 10% of free space; with 20 GB free on a 100 GB disk, 20 < 30 and 3.2 GB >
            // 2 GB, so flags is 7.
            int flags = 1 | 2 | (disk.AvailableFreeSpace < 0.3 * disk.TotalSize && found > 0.1 * disk.AvailableFreeSpace ? 4 : 0);
            SaveScan(DateTime.Now, found);
            Tick("popupsFiring", "CheckPopupsAndFire", "");
            Assert.True(Reminded("-cmdline ReminderName=General;" + flags + ";" + found + ";0\n"), ServiceFixture.Reminders);

            ServiceFixture.ClearReminders();
            using (RegistryKey diagnostics = Registry.LocalMachine.CreateSubKey(@"Software\Diagnostics"))
                diagnostics.SetValue("Faster Computer reminder", 1);
            Tick("popupsFiring", "CheckPopupsAndFire", "");
            using (RegistryKey diagnostics = Registry.LocalMachine.OpenSubKey(@"Software\Diagnostics"))
                Assert.Null(diagnostics.GetValue("Faster Computer reminder"));
            SaveScan(DateTime.Now, -1);
            Tick("popupsFiring", "CheckPopupsAndFire", "");
            Assert.False(Host.WaitFor(() => ServiceFixture.Reminders != "", 1000), ServiceFixture.Reminders);

            // A logon of the same user stops the firing, and Start runs once per user name.
            SaveScan(DateTime.Now, found);
            // A logon must set stopped within 10 seconds, after which a tick gives no popup though
            // the scan found something.
            fixture.Service.SessionChange(SessionChangeReason.SessionLogon, 3);
            Assert.True(Host.WaitFor(() => (bool)ServiceFixture.Field(popups, "stopped"), 10000));
            Tick("popupsFiring", "CheckPopupsAndFire", "");
            Assert.False(Host.WaitFor(() => ServiceFixture.Reminders != "", 1000), ServiceFixture.Reminders);
        }

        [Fact]
        public void A_drive_mounted_under_media_gives_the_usb_reminder()
        {
            // Bind-mounts a temporary folder under /media, and mount must exit with 0, so the USB
            // detector sees a new drive there.
            string source = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cmp-usb")).FullName;
            Directory.CreateDirectory("/media/cmp-usb");
            string output;
            Assert.Equal(0, Host.Run("mount", "--bind " + source + " /media/cmp-usb", "/", out output));
            try
            {
                // The detector runs on its own timer, so this waits 10 seconds; the reminder is
                // "Usb" followed by the mount path.
                Assert.True(Reminded("-cmdline ReminderName=Usb/media/cmp-usb\n", 10000), ServiceFixture.Reminders);
            }
            finally
            {
                // Unmounts even when the reminder never came, so the mount does not outlast the
                // test.
                Host.Run("umount", "/media/cmp-usb", "/", out output);
            }
        }
    }
}
