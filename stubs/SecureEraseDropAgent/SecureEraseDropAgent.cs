// Stand-in for the secure-erase drop agent, a separate program not part of these sources: it
// appends its command line to SecureEraseDropAgent.log in its own folder and runs until it is ended.
using System;
using System.IO;
using System.Threading;

static class SecureEraseDropAgent
{
    static void Main(string[] args)
    {
        string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SecureEraseDropAgent.log");
        File.AppendAllText(log, string.Join(" ", args) + Environment.NewLine);
        Thread.Sleep(Timeout.Infinite);
    }
}
