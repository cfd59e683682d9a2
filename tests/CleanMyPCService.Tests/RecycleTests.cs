using System;
using System.IO;
using System.Linq;
using Common;
using Xunit;

namespace CleanMyPCService.Tests
{
    /// <summary>
    /// The recycle bin as RecycleDetector, CleanMyPCWatcher and RecycledFilesWatcher watch it
    /// after OnStart; the bin is a folder of the test's (lower-case names: the watcher
    /// lower-cases paths).
    /// </summary>
    [Collection("Service")]
    public class RecycleTests
    {
        private readonly ServiceFixture fixture;
        private readonly string bin;

        public RecycleTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
            bin = fixture.Recycler;
            // Empties the bin the shared service watches and waits until the watcher has a
            // computed size of zero, so each test's totals count only its own files.
            foreach (string entry in Directory.GetFileSystemEntries(bin))
                if (File.Exists(entry)) File.Delete(entry); else Directory.Delete(entry, true);
            Assert.True(Host.WaitFor(() => CleanMyPCWatcher.SizeComputed && CleanMyPCWatcher.TrashSize == 0), "size " + CleanMyPCWatcher.TrashSize);
        }

        /// <summary>
        /// A file deleted to the bin as Vista does it: its $I info file, then its $R copy.
        /// </summary>
        internal static void Recycle(string bin, string rName)
        {
            File.WriteAllText(Path.Combine(bin, "$I" + rName.Substring(2)), "info");
            File.WriteAllText(Path.Combine(bin, rName), "recycled");
        }

        private void Write(string name, int length)
        {
            // Creates subfolders so that names such as sub/f2.txt can be written.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(bin, name)));
            File.WriteAllText(Path.Combine(bin, name), new string('x', length));
        }

        private static void AssertSize(long size)
        {
            Assert.True(Host.WaitFor(() => CleanMyPCWatcher.TrashSize == size), "size " + CleanMyPCWatcher.TrashSize + ", expected " + size);
        }

        [Fact]
        public void The_total_follows_the_bins_files_and_passes_the_limit_only_above_it()
        {
            // Stopping and restarting the watcher makes its first scan count the files already
            // there: a.txt counts 30 and desktop.ini adds nothing.
            CleanMyPCWatcher.StopWatcher();
            Write("a.txt", 30);
            Write("desktop.ini", 5);
            CleanMyPCWatcher.StartWatcher();
            Assert.True(Host.WaitFor(() => CleanMyPCWatcher.SizeComputed));
            AssertSize(30);

            // Trace: 30 + 40 = 70; appending 10 gives 80; the rename keeps 80; deleting a.txt
            // leaves 50; the folder moved in with 50 bytes brings the total to 100.
            Write("b.txt", 40);
            AssertSize(70);
            File.AppendAllText(Path.Combine(bin, "b.txt"), new string('x', 10));
            AssertSize(80);
            File.Move(Path.Combine(bin, "b.txt"), Path.Combine(bin, "c.txt"));
            Assert.True(Host.WaitFor(() => CleanMyPCWatcher.FilesToDelete.ContainsKey(Path.Combine(bin, "c.txt"))));
            File.Delete(Path.Combine(bin, "a.txt"));
            AssertSize(50);
            string outside = Path.Combine(Path.GetTempPath(), "cmp-folder-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(outside);
            File.WriteAllText(Path.Combine(outside, "d.txt"), new string('x', 50));
            Directory.Move(outside, Path.Combine(bin, "folder"));
            AssertSize(100);
            // At exactly 100 no clean is needed; one more byte, making 101, passes the limit.
            Assert.False(CleanMyPCWatcher.NeedCleanRecycle);
            Write("e.txt", 1);
            AssertSize(101);
            Assert.True(CleanMyPCWatcher.NeedCleanRecycle);
        }

        [Fact]
        public void The_client_hears_of_a_changed_bin_over_the_limit_once_the_detector_has_ticked()
        {
            var client = new TrashMonitorClient();
            // Cleared so that the 150-byte write alone does not reach the client; only the
            // detector's tick lets the size through.
            CleanMyPCWatcher.RecycleBinTimerElapsed = false;
            Write("big.txt", 150);
            AssertSize(150);
            // The service's private detector, ticked by hand instead of after ten minutes.
            var detector = (RecycleDetector)ServiceFixture.Field(typeof(CleanMyPCService), "recycleDetector");
            Assert.Empty(client.Sizes);
            detector.OnTimerElapsed(null);
            Assert.True(Host.WaitFor(() => client.Sizes.SequenceEqual(new long[] { 150 })));

            File.Delete(Path.Combine(bin, "big.txt"));
            AssertSize(0);
            Write("small.txt", 50);
            AssertSize(50);
            // At 50 bytes, which is under the limit, a tick sends nothing within a second.
            detector.OnTimerElapsed(null);
            Assert.False(Host.WaitFor(() => client.Sizes.Count > 1, 1000));

            string logBefore = ServiceFixture.Log;
            // Re-arming the timer at another interval and back again must log no exception.
            fixture.Service.Command(CmpSystemResetCommands.ChangeRecycleDetectorToEach1Hour);
            fixture.Service.Command(CmpSystemResetCommands.ChangeRecycleDetectorToEach10Min);
            Assert.DoesNotContain("Exception", ServiceFixture.Log.Substring(logBefore.Length));
        }

        [Fact]
        public void A_clean_deletes_files_then_folders_within_its_budget_and_can_be_cancelled()
        {
            var client = new TrashMonitorClient();
            Write("f1.txt", 40);
            Write("sub/f2.txt", 60);
            AssertSize(100);
            // A budget of -1 cleans everything: 100 bytes are deleted, neither flag is set,
            // progress ends at 100 and the bin is left empty.
            client.Channel.StartClean(-1);
            Assert.True(Host.WaitFor(() => client.Finished != null));
            Assert.Equal("100 False False", client.Finished);
            Assert.Equal(100, client.Progress.Last());
            Assert.Empty(Directory.GetFileSystemEntries(bin));
            Assert.False(CleanMyPCWatcher.RecycleBinChanged);

            Write("sub2/f3.txt", 80);
            Write("f4.txt", 10);
            AssertSize(90);
            client.Finished = null;
            // A budget of 50 deletes only the 10-byte f4.txt; the 80-byte file stays and the first
            // flag comes back True.
            client.Channel.StartClean(50);
            Assert.True(Host.WaitFor(() => client.Finished != null));
            Assert.Equal("10 True False", client.Finished);
            Assert.True(File.Exists(Path.Combine(bin, "sub2/f3.txt")));

            for (int i = 0; i < 3000; i++)
                Write("many/" + i + ".txt", 1);
            // 3000 one-byte files plus the 80-byte file left from the step before.
            AssertSize(3080);
            client.Finished = null;
            CleanMyPCWatcher.StartClean(-1);
            // Cancelled at once, so no finish arrives within 3 s and files remain.
            CleanMyPCWatcher.CancelClean();
            Assert.False(Host.WaitFor(() => client.Finished != null, 3000));
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(bin, "many")));
        }

        [Fact]
        public void Files_arriving_in_the_bin_give_one_reminder_two_seconds_after_the_last()
        {
            // Opens a session, which becomes Instance.
            new TrashMonitorClient();
            ServiceFixture.ClearReminders();
            Recycle(bin, "$rone001.txt");
            Assert.True(Host.WaitFor(() => ServiceFixture.Reminders != ""));
            Assert.Equal("-cmdline ReminderName=CleanedUp1\n", ServiceFixture.Reminders);

            ServiceFixture.ClearReminders();
            Recycle(bin, "$rthr001.txt");
            Recycle(bin, "$rthr002.txt");
            Recycle(bin, "$rthr003.txt");
            Assert.True(Host.WaitFor(() => ServiceFixture.Reminders != ""));
            // Three files in quick succession give one line, CleanedUp3, and the log stays exactly
            // that for 3 s.
            Assert.False(Host.WaitFor(() => ServiceFixture.Reminders != "-cmdline ReminderName=CleanedUp3\n", 3000), ServiceFixture.Reminders);
        }
    }
}
