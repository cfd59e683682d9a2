// Stand-in for ReminderSystem.exe, the separate reminder program, which is not part of these
// sources: it appends its command line as one line to ReminderSystem.log in its own folder and exits.
using System;
using System.IO;

static class ReminderSystem
{
    static void Main(string[] args)
    {
        string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReminderSystem.log");
        File.AppendAllText(log, string.Join(" ", args) + Environment.NewLine);
    }
}
