using System.Diagnostics;
using System.IO;

namespace Common
{
    /// <summary>
    /// Starts the service's companion programs from the service's own folder.
    /// </summary>
    public static class CmpProcessCreation
    {
        public static readonly string ServiceFolder = Path.GetDirectoryName(typeof(CmpProcessCreation).Assembly.Location);

        /// <summary>
        /// The session of the user at the console. Mono here has one session, the one this
        /// process runs in.
        /// </summary>
        public static int GetActiveSessionId()
        {
            return Process.GetCurrentProcess().SessionId;
        }

        public static void StartReminderSystem(string cmdline, int sessionId)
        {
            StartProcess("ReminderSystem.exe", cmdline, sessionId);
        }

        /// <summary>
        /// Starts a program of the service folder in a session, -1 being the active one. With one
        /// session here, the program starts in it.
        /// </summary>
        public static Process StartProcess(string fileName, string arguments, int sessionId)
        {
            if (sessionId == -1)
                sessionId = GetActiveSessionId();
            global::CleanMyPCService.CleanMyPCService.Log("Starting " + fileName + " " + arguments + " in session " + sessionId);
            return Process.Start(new ProcessStartInfo(Path.Combine(ServiceFolder, fileName), arguments) { UseShellExecute = false });
        }
    }
}
