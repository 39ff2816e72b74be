/*
 * Decides from the command line what this run of the process does. A reset, watchdog or uninstall
 * run does only that job and returns its exit code without taking the single instance. A normal
 * run splits off any link, parses the options, and then either hands the link to the copy already
 * running or starts the App. The App's start is queued on a dispatcher queue created on this
 * thread, and HostWindow.Run then runs the message loop. A failed start exits with 1, and when
 * WebView2 is unavailable the user is first offered the runtime's download page.
 */
using Bridge.Host.Desktop;
using Bridge.Host.Storage;
using Bridge.Kit;
using Bridge.Kit.Composition;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;
using Bridge.Kit.Theming;
using Bridge.Kit.Web;
using Bridge.Mode;
using Windows.System;

namespace Bridge.Host;

/// <summary>
/// Entry point: handles the command-line modes, takes the single instance and
/// starts the app on a dispatcher queue.
/// </summary>
internal static class Program
{
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int MessageBoxW(nint h, string text, string caption, uint type);

    [STAThread]
    private static int Main(string[] args)
    {
        // These setup steps come before any argument check, so every mode gets them. Log.Start
        // comes after the reset branch, so a reset run returns before logging starts.
        KitApp.Start(AppInfo.DataFolder, AppInfo.WindowClass);
        BridgeMode.BridgeName = AppInfo.Name;
        HostWindow.CopyData = Links.Read;
        Kit.Ipc.SchemaCheck.Add(typeof(Program).Assembly, "bridge.schema.json");
        if (AppInfo.Dev) PackageList.Root = "Software\\Bridge Dev\\Packages";
        // --reset needs a reason, and its next argument, if any, goes to RunReset as watching.
        // With no reason, the pattern fails and the run goes on as a normal start.
        if (args is ["--reset", var reason, .. var resetArgs])
        {
            string? watching = resetArgs.FirstOrDefault();
            return Backup.RunReset(reason, watching);
        }
        Log.Start();
        // The result's high bit (0x8000) is set while the key is held down. Holding Shift at
        // launch therefore asks for a safe start, the same as passing --safe-theme.
        if (args.Contains("--safe-theme")
            || (GetAsyncKeyState(0x10 /*SHIFT*/) & 0x8000) != 0)
        {
            // Safe start: the theme goes back to the default, the apps stay.
            Log.Info("safe start: Bridge Default");
            ThemePages.Reset();
        }
        // Matches only when exactly one argument follows the flag. A value that isn't a number
        // exits with 2; otherwise RunWatchdog's result becomes the exit code.
        if (args is ["--watchdog", var pidText])
        {
            if (!int.TryParse(pidText, out int bridgePid))
            {
                Log.Warn("watchdog: not a process number, ignored");
                Log.Flush();
                return 2;
            }
            int done = BridgeMode.RunWatchdog(bridgePid);
            Log.Flush();
            return done;
        }
        if (args is ["--uninstall", ..])
        {
            // --keep-data counts only as the second argument with exactly one value after it. Any
            // other form uninstalls with keep set to null.
            string? keep = args is ["--uninstall", "--keep-data", var toKeep] ? toKeep : null;
            int uninstalled = Uninstall.Run(keep);
            Log.Flush();
            return uninstalled;
        }
        var (link, appArgs) = Links.Split(args);
        Options options = Options.Parse(appArgs);
        // A plain start with no link, while Bridge mode is on and was left for the desktop,
        // becomes a Bridge-mode return, as if the options had asked for it.
        if (!options.BridgeMode && link is null && BridgeMode.IsOn && BridgeMode.ExitedToDesktop)
            options = options with { BridgeMode = true, Return = true };
        if (link is not null) Links.Waiting.Enqueue(link);
        if (options.Return) BridgeMode.Returning();
        // A test run doesn't take the single instance.
        if (!options.Test && !TakeInstance(link))
        {
            Log.Info("Bridge is already running; bringing it forward");
            Log.Flush();
            return 0;
        }

        Log.Info($"Bridge {typeof(Program).Assembly.GetName().Version} starting");
        if (options.BridgeMode && BridgeMode.IsOn) BridgeMode.Watchdog();
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Error("unhandled: " + e.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Error("unobserved task", e.Exception);
            e.SetObserved();
        };

        // The dispatcher queue the app runs on.
        var controller = Native.CreateDispatcherQueue();
        var dispatcher = controller.DispatcherQueue;
        // With this context set, awaits inside StartAsync resume on the dispatcher thread.
        SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSyncContext(dispatcher));
        var app = new App(dispatcher, options);
        // Queued before the loop starts, so StartAsync runs only once HostWindow.Run is processing
        // the queue.
        dispatcher.TryEnqueue(async () =>
        {
            try
            {
                await app.StartAsync();
            }
            catch (WebHost.Unavailable ex)
            {
                Log.Error("WebView2 unavailable", ex);
                NoWebView(ex.Message == "missing");
                Environment.Exit(1);
            }
            catch (Exception ex)
            {
                Log.Error("start failed", ex);
                if (options.BridgeMode && BridgeMode.IsOn)
                    BridgeMode.BackToDesktop("Bridge couldn't start");   // Don't stay buried under the desktop it replaced
                Log.Flush();
                Environment.Exit(1);
            }
        });
        HostWindow.Run();
        Log.Info("Bridge closed");
        GC.KeepAlive(controller); // alive for the whole message loop
        return 0;
    }

    /// <summary>What it says when the WebView2 Runtime is missing, or installed but won't start.</summary>
    internal static string NoWebViewText(bool missing) => !missing
        ? "The Microsoft Edge WebView2 Runtime on this PC didn't start. It may be updating, or damaged.\n\n"
          + "Wait a minute and start Bridge again. If it keeps happening, open Microsoft's download page "
          + "now and reinstall the Evergreen runtime."
        : "Bridge needs the Microsoft Edge WebView2 Runtime, and it isn't installed on this PC.\n\n"
          + "Open Microsoft's download page now? Install the Evergreen runtime, then start Bridge again.";

    private static void NoWebView(bool missing)
    {
        if (BridgeMode.Active) BridgeMode.ExitToDesktop();   // Don't stay buried under the desktop it replaced
        const uint YesNo = 0x4 | 0x30;   // YesNo | Warning
        if (MessageBoxW(0, NoWebViewText(missing), AppInfo.Name, YesNo) != 6 /*IDYES*/) return;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "https://developer.microsoft.com/microsoft-edge/webview2/") { UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>Only one Bridge at a time; a second one asks the first rather than running again.</summary>
    private static bool TakeInstance(string? link)
    {
        // Returns true when this process takes the mutex. Otherwise the running window, if found,
        // receives any link and is brought forward, and the result is false either way.
        if (SingleInstance.Take(AppInfo.Mutex)) return true;
        nint existing = SingleInstance.RunningWindow();
        if (existing != nint.Zero)
        {
            if (link is not null) Links.Send(existing, link);
            Kit.Services.Foreground.Bring(existing);
        }
        return false;
    }
}
