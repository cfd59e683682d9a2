/*
 * Serves as the process entry point. It either runs the service or, when started interactively
 * with one argument, acts as a command-line helper. The interactive verbs install or delete the
 * service through sc.exe, report whether the GUI processes or the service exist, start or stop the
 * service and wait up to ten seconds, or kill the reminder processes. Every verb swallows its own
 * errors. Only is_running can return something other than 0, so any other argument count or an
 * unknown verb returns 0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceProcess;
using CleanMyPC.Common;
using System.Windows;
using System.Windows.Threading;
using System.Reflection;

namespace CleanMyPCService
{
    static class Program
    {
        /// <summary>
        /// Used by ServiceController for is_running, start and stop. Install and uninstall use the
        /// ProgramNames service names instead.
        /// </summary>
        private const String ServiceName = "CleanMyPCService";
        private const String Description = "Detects and clean USB Devices and Recycles";
        private const String ProcessName = "CleanMyPC";
        private const String RemSysProcessName = "ReminderSystem";

        /// <summary>
        /// The first Log call triggers the service class's static constructor, so the endpoint
        /// parameters are built even for the helper verbs.
        /// </summary>
        static int Main(string[] args)
        {

            CleanMyPCService.Log("START MAIN CleanMyPCService");
            // A process started by the service control manager is not interactive and goes to
            // ServiceBase.Run.
            if (Environment.UserInteractive)
            {
                if (args.Length == 1)
                switch (args[0])
                {
                    case "install":
                        try
                        {
                            Process proc;

                            // In sc syntax each option keeps its "=" attached to the name and
                            // needs a space before the value.
                            ProcessStartInfo startInfo1 = new ProcessStartInfo("sc.exe");

                            // Newer Windows versions get auto start and the LocalSystem account;
                            // older ones use sc defaults. Both names are the one the service runs
                            // under, which the later failure and description calls use too.
                            if (Environment.OSVersion.Version > new Version(5, 3))
                            {
                                String s = string.Format(
                                    "create {0} start= auto obj= LocalSystem binPath= \"{1}\" DisplayName= \"CleanMyPC RealTime Protection\""
                                    , ProgramNames.ReminderSystemServiceNameNT, Assembly.GetExecutingAssembly().Location);
                                startInfo1.Arguments = s;

                            }
                            else
                            {
                                String s = string.Format("create {0} binPath= \"{1}\" DisplayName= \"CleanMyPC RealTime Protection\"",
                                    ProgramNames.ReminderSystemServiceName, Assembly.GetExecutingAssembly().Location);
                                startInfo1.Arguments = s;

                            }

                            startInfo1.WindowStyle = ProcessWindowStyle.Hidden;
                            startInfo1.CreateNoWindow = true;

                            proc = Process.Start(startInfo1);

                            // Waits up to ten seconds. If sc has not exited by then, the next step
                            // goes ahead anyway.
                            proc.WaitForExit(10000);


                            ProcessStartInfo startInfo2 = new ProcessStartInfo("sc.exe");
                            {

                                // The failure count resets after 60 seconds without a failure. The
                                // first and second failures restart the service after 5000 ms, and
                                // the third takes no action.
                                startInfo2.Arguments = string.Format("failure {0} reset= 60 actions= restart/5000/restart/5000/\"\"/5000/"
                                    , ProgramNames.ReminderSystemServiceNameNT);

                                startInfo2.WindowStyle = ProcessWindowStyle.Hidden;
                                startInfo2.CreateNoWindow = true;
                                proc = Process.Start(startInfo2);
                                proc.WaitForExit(10000);
                            }


                            ProcessStartInfo startInfo3 = new ProcessStartInfo("sc.exe");
                            {
                                startInfo3.Arguments = string.Format("description {0} \"{1}\""
                                    , ProgramNames.ReminderSystemServiceNameNT, Description);

                                startInfo3.WindowStyle = ProcessWindowStyle.Hidden;
                                startInfo3.CreateNoWindow = true;
                                proc = Process.Start(startInfo3);
                                proc.WaitForExit(10000);
                            }

                        }
                        catch
                        {
                        }
                        break;

                    case "uninstall":
                        try
                        {
                            ProcessStartInfo startInfo4 = new ProcessStartInfo("sc.exe");
                            startInfo4.Arguments = string.Format("delete {0}", ProgramNames.ReminderSystemServiceNameNT);
                            startInfo4.WindowStyle = ProcessWindowStyle.Hidden;
                            startInfo4.CreateNoWindow = true;
                            Process proc = Process.Start(startInfo4);

                            proc.WaitForExit(10000);
                        }
                        catch
                        {
                        }

                        break;

                    // Returns 2 if either GUI process is running. Otherwise it returns 1 if the
                    // service status query throws, and 0 after the break.
                    case "is_running":
                        Process[] cmpProc = Process.GetProcessesByName(ProcessName);
                        Process[] remProc = Process.GetProcessesByName(RemSysProcessName);
                        if ((cmpProc.Length > 0) || (remProc.Length > 0))
                            return 2;
                        
                        try
                        {

                            ServiceController sc = new ServiceController(ServiceName);
                            // Reading Status is what queries the service. ServiceController throws
                            // here when the service cannot be found.
                            string s = sc.Status.ToString();
                        }
                        catch
                        {
                            return 1;

                        }
                        break;
                    case "start":
                        try
                        {
                            ServiceController currService = new ServiceController(ServiceName);
                            currService.Start();

                            // WaitForStatus throws a timeout exception after ten seconds, and the
                            // empty catch swallows it.
                            currService.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                            currService.Close();
                        }
                        catch
                        { }
                        break;

                    case "stop":
                        try
                        {
                            ServiceController currService = new ServiceController(ServiceName);
                            currService.Stop();

                            currService.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                            currService.Close();
                        }
                        catch
                        { }

                        break;

                    // Collects the processes under both reminder names and kills each one in its
                    // own try, so one failure does not stop the rest.
                    case "close_guis":
                        try
                        {
                            var prc = new List<Process>();
                            prc.AddRange(Process.GetProcessesByName(ProgramNames.ReminderSystemProcessNameNT));
                            prc.AddRange(Process.GetProcessesByName(ProgramNames.ReminderSystemProcessName));
                            foreach (var process in prc)
                            {
                                try
                                {
                                    process.Kill();
                                }
                                catch { }
                            }

                        }
                        catch
                        { }

                        break;
                }
            }
            else
            {
                CleanMyPCService.Log("RUNNEED pcReminderService");
                // Blocks until the service stops, so the ENDED line is written only at shutdown.
                ServiceBase.Run(new CleanMyPCService());
                CleanMyPCService.Log("ENDED pcReminderService");
            }
            CleanMyPCService.Log("END MAIN CleanMyPCService");
            return 0;
        }
    }
}
