using Bridge.Mode;
using Windows.System;

namespace Bridge.Host;

/// <summary>
/// One power command, whether it came from the page or from a package —
/// packages can't act on the OS directly, so they go through here either way.
/// </summary>
internal static class Power
{
    public static void Run(string action, Kit.HostWindow window)
    {
        switch (action)
        {
            case "restart-bridge":
                // Starts Bridge again with the same arguments, then closes this one.
                string args = string.Join(' ', Environment.GetCommandLineArgs().Skip(1)
                    .Select(a => a.Contains(' ') ? "\"" + a + "\"" : a));
                // Lets the new instance take the single-instance lock.
                Kit.SingleInstance.Release();
                // Started while this instance is still running; the close comes after, so the old
                // window closes only once the new process has been launched.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!, args)
                { UseShellExecute = false });
                window.Command("close");
                break;
            case "close":
                window.Command("close");
                break;
            case "exit-to-desktop":
                // Leaves Bridge mode before the window closes, so the desktop is in place when the
                // window goes.
                BridgeMode.ExitToDesktop();
                window.Command("close");
                break;
            default:
                break;
        }
    }
}
