// Stand-in for ReminderSystem.exe, the separate reminder program, which is not part of these
// sources: it appends its command line as one line to ReminderSystem.log in its own folder and exits.
// The line is written under a lock on the log that holds between processes, since reminders can
// start together.
using System;
using System.IO;
using System.Text;
using System.Threading;

static class ReminderSystem
{
    static void Main(string[] args)
    {
        string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReminderSystem.log");
        byte[] line = Encoding.UTF8.GetBytes(string.Join(" ", args) + Environment.NewLine);
        using (var stream = new FileStream(log, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
        {
            while (true)
            {
                try
                {
                    stream.Lock(0, 1);
                    break;
                }
                catch (IOException)
                {
                    Thread.Sleep(10);
                }
            }
            stream.Seek(0, SeekOrigin.End);
            stream.Write(line, 0, line.Length);
            stream.Flush();
            stream.Unlock(0, 1);
        }
    }
}
