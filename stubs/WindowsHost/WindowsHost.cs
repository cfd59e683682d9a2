// Stand-in for the Windows host under Mono, which is not rebuilt. Mono's
// Dispatcher.Invoke(DispatcherPriority, Delegate) queues the call and then blocks for ever; this
// host makes it run the delegate on the dispatcher's thread and return its result. Mono's
// ServiceBase.RequestAdditionalTime throws; with no SCM to ask for more time, it does nothing here.
// Started with
// arguments it reports an interactive launch, as a console on Windows does. Then it runs
// CleanMyPCService.exe's own Main with the same arguments; mono-service starts it with none, so
// Main runs the service as the SCM would.
using System;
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
        if (interactiveLaunch)
            harmony.Patch(AccessTools.PropertyGetter(typeof(Environment), nameof(Environment.UserInteractive)),
                prefix: new HarmonyMethod(typeof(WindowsHost), nameof(UserInteractivePrefix)));
    }

    static bool SkipPrefix()
    {
        return false;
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
