using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;

namespace Bridge.Mode;

/// <summary>
/// Bridge Mode: Bridge as the desktop. The Bridge Mode add-on switches it on for this user by naming
/// <c>"…\Bridge.exe" --bridge-mode</c> as the user's shell (HKCU\Software\Microsoft\Windows NT\CurrentVersion\Winlogon,
/// value Shell, which Userinit starts at sign-in in place of explorer.exe). Bridge keeps its own record under
/// HKCU\Software\&lt;BridgeName&gt; (value BridgeMode, the Shell value it ran under), and what holds for this sign-in
/// only (left to the desktop, an update running, the Bridge the watchdog watches) in the volatile subkey Session,
/// which Windows drops when the user signs out.
/// </summary>
internal static class BridgeMode
{
    const string Winlogon = @"Software\Microsoft\Windows NT\CurrentVersion\Winlogon";
    const string AddOn = "bridge-mode";
    // A Bridge restarted by itself takes over the watch within this time; an update within the longer one.
    static readonly TimeSpan RestartWait = TimeSpan.FromSeconds(5), UpdateWait = TimeSpan.FromMinutes(10);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern nint FindWindowW(string cls, string? title);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern nint FindWindowExW(nint parent, nint after, string cls, string? title);
    [DllImport("user32.dll")]
    static extern bool ShowWindow(nint hwnd, int cmd);
    [DllImport("user32.dll")]
    static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int w, int h, uint flags);
    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int MessageBoxW(nint h, string text, string caption, uint type);

    static nint _window;

    /// <summary>The product's name: the key of Bridge's own record, and the caption of what it says.</summary>
    public static string BridgeName { get; set; } = "Bridge";

    static string Own => @"Software\" + BridgeName;

    /// <summary>Bridge Mode is switched on in Windows for this user (the shell is this Bridge.exe), with its add-on installed.</summary>
    public static bool IsOn => NamesBridge(Shell, Environment.ProcessPath) && PackageList.Find(AddOn) is { Usable: true };

    /// <summary>Bridge's own record that Bridge Mode was in effect here.</summary>
    public static bool Recorded
    {
        get { using var own = Registry.CurrentUser.OpenSubKey(Own); return own?.GetValue("BridgeMode") is string; }
    }

    /// <summary>This process runs as the desktop now.</summary>
    public static bool Active { get; private set; }

    /// <summary>The user left to Windows' desktop this sign-in, so a plain launch returns to Bridge Mode.</summary>
    public static bool ExitedToDesktop => Session("ExitedToDesktop") == 1;

    static string? Shell => Registry.GetValue(@"HKEY_CURRENT_USER\" + Winlogon, "Shell", null) as string;

    /// <summary>Whether a Shell value starts the Bridge.exe at this path, quoted or not, before any arguments.</summary>
    internal static bool NamesBridge(string? shell, string? exe)
    {
        if (string.IsNullOrWhiteSpace(shell) || string.IsNullOrEmpty(exe)) return false;
        var s = shell.Trim().TrimStart('"');
        return s.StartsWith(exe, StringComparison.OrdinalIgnoreCase) && (s.Length == exe.Length || s[exe.Length] is '"' or ' ');
    }

    /// <summary>
    /// What the watchdog does, from what this sign-in recorded, now that its Bridge has ended: false leaves things as
    /// they are (the user left to the desktop, or another Bridge took over the watch), null waits on (a restart or an
    /// update may still take over), true puts Windows' desktop back.
    /// </summary>
    internal static bool? PutBack(bool exited, bool updating, int watched, int bridgePid, TimeSpan since) =>
        exited || watched != bridgePid ? false
        : since < (updating ? UpdateWait : RestartWait) ? null
        : true;

    /// <summary>Bridge becomes the desktop: the taskbars hidden and the window in front, over the desktop.</summary>
    public static void Start(nint hwnd)
    {
        _window = hwnd;
        Active = true;
        using (var own = Registry.CurrentUser.CreateSubKey(Own)) own.SetValue("BridgeMode", Shell ?? "");
        Taskbars(false);
        SetWindowPos(hwnd, 0 /*HWND_TOP*/, 0, 0, 0, 0, 0x1 | 0x2 | 0x40 /*NOSIZE | NOMOVE | SHOWWINDOW*/);
        SetForegroundWindow(hwnd);
        Log.Info("Bridge Mode: Bridge is the desktop");
    }

    /// <summary>Windows' taskbars shown again (the main one and those on other displays).</summary>
    public static void TaskbarBack() => Taskbars(true);

    static void Taskbars(bool show)
    {
        var main = FindWindowW("Shell_TrayWnd", null);
        if (main != 0) ShowWindow(main, show ? 8 /*SW_SHOWNA*/ : 0 /*SW_HIDE*/);
        for (var w = FindWindowExW(0, 0, "Shell_SecondaryTrayWnd", null); w != 0; w = FindWindowExW(0, w, "Shell_SecondaryTrayWnd", null))
            ShowWindow(w, show ? 8 : 0);
    }

    /// <summary>While Bridge's start screen shows it covers the apps, as Windows' Start does; then it goes back among them.</summary>
    public static void StartScreenShowing(bool on)
    {
        if (!Active || _window == 0) return;
        SetWindowPos(_window, on ? -1 /*HWND_TOPMOST*/ : -2 /*HWND_NOTOPMOST*/, 0, 0, 0, 0, 0x1 | 0x2 | (on ? 0u : 0x10 /*NOACTIVATE*/));
        if (on) SetForegroundWindow(_window);
    }

    /// <summary>A plain launch after leaving to the desktop: Bridge is going back to being the desktop.</summary>
    public static void Returning()
    {
        SetSession("ExitedToDesktop", 0);
        Log.Info("Bridge Mode: returning from Windows' desktop");
    }

    /// <summary>
    /// Windows' desktop back, before Bridge's window closes: explorer.exe started when it isn't running (it takes the
    /// desktop and the taskbar, since the machine's shell is still explorer.exe), the taskbars shown, and the leaving
    /// recorded for this sign-in.
    /// </summary>
    public static void ExitToDesktop()
    {
        Active = false;
        SetSession("ExitedToDesktop", 1);
        // The desktop is in place before the caller's window goes: explorer's taskbar is waited for, 10 s at most.
        if (StartExplorer())
            for (var i = 0; i < 100 && FindWindowW("Shell_TrayWnd", null) == 0; i++) Thread.Sleep(100);
        TaskbarBack();
        Log.Info("Bridge Mode: Windows' desktop is back");
    }

    /// <summary>A failed start leaves the user Windows' desktop and says why.</summary>
    public static void BackToDesktop(string reason)
    {
        ExitToDesktop();
        MessageBoxW(0, reason + ". Windows' desktop is back for now; start " + BridgeName + " again to return to Bridge Mode.",
            BridgeName, 0x30 | 0x10000 | 0x40000 /*ICONWARNING | SETFOREGROUND | TOPMOST*/);
    }

    /// <summary>Bridge Mode off for this user (the uninstaller's step): the shell back to explorer.exe, Bridge's record gone.</summary>
    public static void TurnOff()
    {
        var recorded = Registry.GetValue(@"HKEY_CURRENT_USER\" + Own, "BridgeMode", null) as string;
        using (var winlogon = Registry.CurrentUser.OpenSubKey(Winlogon, true))
            if (winlogon?.GetValue("Shell") is string shell && (NamesBridge(shell, Environment.ProcessPath) || shell == recorded))
                winlogon.DeleteValue("Shell", false);       // with no per-user value, the machine's explorer.exe is the shell again
        using (var own = Registry.CurrentUser.OpenSubKey(Own, true))
        {
            own?.DeleteValue("BridgeMode", false);
            own?.DeleteSubKey("Session", false);
        }
        Active = false;
        StartExplorer();
        Log.Info("Bridge Mode: switched off");
    }

    /// <summary>Starts explorer.exe when its taskbar isn't there; false when it was there or didn't start.</summary>
    static bool StartExplorer()
    {
        if (FindWindowW("Shell_TrayWnd", null) != 0) return false;
        try
        {
            using var explorer = Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe")) { UseShellExecute = false });
            return true;
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            Log.Error("Bridge Mode: explorer didn't start", ex);
            return false;
        }
    }

    /// <summary>An installer runs from Bridge Mode (on), or didn't start (off): the watchdog doesn't take its closing Bridge for a crash.</summary>
    public static void Updating(bool on) => SetSession("Updating", on ? 1 : 0);

    /// <summary>Starts <c>Bridge.exe --watchdog &lt;pid&gt;</c> for this process, which takes over the watch from any earlier Bridge.</summary>
    public static void Watchdog()
    {
        SetSession("Watched", Environment.ProcessId);
        SetSession("Updating", 0);
        try { using var watchdog = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--watchdog " + Environment.ProcessId) { UseShellExecute = false }); }
        catch (System.ComponentModel.Win32Exception ex) { Log.Error("Bridge Mode: the watchdog didn't start", ex); }
    }

    /// <summary>
    /// The watchdog's run: waits for that Bridge to end; when it ended without leaving Bridge Mode, and neither a
    /// restarted Bridge nor an update took over, Windows' desktop comes back. Returns the exit code: 0.
    /// </summary>
    public static int RunWatchdog(int bridgePid)
    {
        try { using var bridge = Process.GetProcessById(bridgePid); bridge.WaitForExit(); }
        catch (ArgumentException) { }           // already ended
        var since = Stopwatch.StartNew();
        while (true)
        {
            // No record of the watch at all: Bridge Mode was switched off (TurnOff drops the session), nothing to put back.
            var decided = PutBack(ExitedToDesktop, Session("Updating") == 1, Session("Watched") ?? 0, bridgePid, since.Elapsed);
            if (decided == false) return 0;
            if (decided == true) break;
            Thread.Sleep(500);
        }
        Log.Warn("watchdog: Bridge ended without leaving Bridge Mode; putting Windows' desktop back");
        Updating(false);
        ExitToDesktop();
        return 0;
    }

    static int? Session(string name)
    {
        using var session = Registry.CurrentUser.OpenSubKey(Own + @"\Session");
        return session?.GetValue(name) as int?;
    }

    static void SetSession(string name, int value)
    {
        // The parent is made an ordinary key first: a volatile key may not have lasting children, and Bridge's own key has.
        using var own = Registry.CurrentUser.CreateSubKey(Own);
        using var session = own.CreateSubKey("Session", true, RegistryOptions.Volatile);
        session.SetValue(name, value, RegistryValueKind.DWord);
    }
}
