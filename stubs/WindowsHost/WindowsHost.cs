// Stand-in for the Windows host under Mono, which is not rebuilt. Mono's
// Dispatcher.Invoke(DispatcherPriority, Delegate) queues the call and then blocks for ever; this
// host makes it run the delegate on the dispatcher's thread and return its result. Mono's
// ServiceBase.RequestAdditionalTime throws; with no SCM to ask for more time, it does nothing here.
// Mono's ServiceController throws from every call to the SCM; here it is a plain stand-in SCM for
// this one service in this host's folder: Start runs mono-service with CleanMyPCService.lock, Stop
// sends SIGTERM to the pid in that lock, and Status is Running while that pid lives.
// A drive mounted under /media/, where Linux mounts removable media, reports itself Removable.
// Mono fills its configuration's tables on first use without a lock, so the five WCF hosts that
// OnStart opens at once could collide there; the system.serviceModel sections are read first here.
// Started with
// arguments it reports an interactive launch, as a console on Windows does. Then it runs
// CleanMyPCService.exe's own Main with the same arguments; mono-service starts it with none, so
// Main runs the service as the SCM would.
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Threading;
using HarmonyLib;

public static class WindowsHost
{
    static int Main(string[] args)
    {
        Patch(args.Length > 0);
        return (int)typeof(CleanMyPCService.CleanMyPCService).Assembly.EntryPoint.Invoke(null, new object[] { args });
    }

    public static void Patch(bool interactiveLaunch)
    {
        var harmony = new Harmony("WindowsHost");
        harmony.Patch(AccessTools.Method(typeof(Dispatcher), "Invoke", new[] { typeof(DispatcherPriority), typeof(Delegate) }),
            prefix: new HarmonyMethod(typeof(WindowsHost), nameof(InvokePrefix)));
        harmony.Patch(AccessTools.Method(typeof(ServiceBase), "RequestAdditionalTime"),
            prefix: new HarmonyMethod(typeof(WindowsHost), nameof(SkipPrefix)));
        foreach (string name in new[] { "Start", "Stop", "Refresh", "Close" })
            harmony.Patch(AccessTools.Method(typeof(ServiceController), name, Type.EmptyTypes),
                prefix: new HarmonyMethod(typeof(WindowsHost), name.StartsWith("S") ? name + "Prefix" : nameof(SkipPrefix)));
        foreach (string name in new[] { "ServiceName", "Status" })
            harmony.Patch(AccessTools.PropertyGetter(typeof(ServiceController), name),
                prefix: new HarmonyMethod(typeof(WindowsHost), name + "Prefix"));
        harmony.Patch(AccessTools.PropertyGetter(typeof(DriveInfo), nameof(DriveInfo.DriveType)),
            postfix: new HarmonyMethod(typeof(WindowsHost), nameof(DriveTypePostfix)));
        if (interactiveLaunch)
            harmony.Patch(AccessTools.PropertyGetter(typeof(Environment), nameof(Environment.UserInteractive)),
                prefix: new HarmonyMethod(typeof(WindowsHost), nameof(UserInteractivePrefix)));
        var serviceModel = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).GetSectionGroup("system.serviceModel");
        foreach (string section in serviceModel.Sections.Keys)
            ConfigurationManager.GetSection(serviceModel.SectionGroupName + "/" + section);
    }

    static bool SkipPrefix()
    {
        return false;
    }

    static readonly string folder = Path.GetDirectoryName(typeof(WindowsHost).Assembly.Location);
    static readonly string lockFile = Path.Combine(folder, "CleanMyPCService.lock");

    static string ServicePid()
    {
        string pid = File.Exists(lockFile) ? File.ReadAllText(lockFile).Trim() : "";
        return pid.Length > 0 && Directory.Exists("/proc/" + pid) ? pid : null;
    }

    static bool StartPrefix()
    {
        // mono-service starts nothing while its lock file exists, even one left by a service that
        // was killed before it could remove it.
        if (ServicePid() == null)
            File.Delete(lockFile);
        Process.Start("mono-service", "-l:" + lockFile + " -d:" + folder + " " + Path.Combine(folder, "WindowsHost.exe")).WaitForExit();
        return false;
    }

    static bool StopPrefix()
    {
        string pid = ServicePid();
        if (pid != null)
            Process.Start("kill", pid).WaitForExit();
        return false;
    }

    static bool ServiceNamePrefix(string ____name, ref string __result)
    {
        __result = ____name;
        return false;
    }

    static bool StatusPrefix(ref ServiceControllerStatus __result)
    {
        __result = ServicePid() != null ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
        return false;
    }

    static void DriveTypePostfix(DriveInfo __instance, ref DriveType __result)
    {
        if (__instance.Name.StartsWith("/media/"))
            __result = DriveType.Removable;
    }

    static bool UserInteractivePrefix(ref bool __result)
    {
        __result = true;
        return false;
    }

    static bool InvokePrefix(Dispatcher __instance, DispatcherPriority __0, Delegate __1, ref object __result)
    {
        if (__instance.CheckAccess())
        {
            __result = __1.DynamicInvoke();
            return false;
        }
        var done = new ManualResetEvent(false);
        DispatcherOperation operation = __instance.BeginInvoke(__0, __1);
        operation.Completed += (sender, e) => done.Set();
        operation.Aborted += (sender, e) => done.Set();
        if (operation.Status == DispatcherOperationStatus.Completed || operation.Status == DispatcherOperationStatus.Aborted)
            done.Set();
        done.WaitOne();
        __result = operation.Result;
        return false;
    }
}
