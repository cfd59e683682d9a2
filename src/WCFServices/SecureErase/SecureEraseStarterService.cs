using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel;
using CleanMyPC.Common;
using Common;

namespace CleanMyPCService.WCFServices.SecureErase
{
    [ServiceContract]
    public interface ISecureEraseStarterService
    {
        /// <summary>
        /// The drop agent of a session reports that it has closed.
        /// </summary>
        [OperationContract]
        void ReportEraseDropAgentClosed(int sessionId);
    }

    /// <summary>
    /// Starts the secure-erase drop agent in the users' sessions and ends it.
    /// </summary>
    public class SecureEraseStarterService : ISecureEraseStarterService
    {
        private const string GuiShellSwitch = "-guishell";

        private static readonly object agentsLock = new object();
        private static readonly Dictionary<int, Process> agents = new Dictionary<int, Process>();

        public void ReportEraseDropAgentClosed(int sessionId)
        {
            MarkEraseDropAgentAsStoped(sessionId);
        }

        /// <summary>
        /// With stopForAllUsers, or the agent turned off in the settings, ends it in every
        /// session; else starts it in the session (-1: the active one) unless it runs there.
        /// </summary>
        public static void StartOrStopEraseDropAgent(int sessionId, bool inGuiShell, bool stopForAllUsers)
        {
            lock (agentsLock)
            {
                if (stopForAllUsers || !UserSettings.Current.EnableSecureEraseDropAgent)
                {
                    // Mono names a process by its runtime, so the agents this service started
                    // are ended by their handles as well as by name.
                    var running = new List<Process>(agents.Values);
                    running.AddRange(Process.GetProcessesByName(ProgramNames.SecureEraseDropAgentProcessName));
                    foreach (Process agent in running)
                    {
                        try
                        {
                            agent.Kill();
                        }
                        catch { }
                    }
                    agents.Clear();
                    return;
                }

                if (sessionId == -1)
                    sessionId = CmpProcessCreation.GetActiveSessionId();
                Process agentInSession;
                if (agents.TryGetValue(sessionId, out agentInSession) && !agentInSession.HasExited)
                    return;
                agents[sessionId] = CmpProcessCreation.StartProcess(ProgramNames.SecureEraseDropAgentProcessName + ".exe", inGuiShell ? GuiShellSwitch : "", sessionId);
            }
        }

        public static void MarkEraseDropAgentAsStoped(int sessionId)
        {
            lock (agentsLock)
                agents.Remove(sessionId);
        }
    }
}
