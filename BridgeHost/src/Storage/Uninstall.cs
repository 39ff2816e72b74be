using System.Diagnostics;
using System.Runtime.InteropServices;
using Bridge.Host.Contracts;
using Bridge.Kit.Services;
using Bridge.Kit.Storage;
using Bridge.Mode;

namespace Bridge.Host.Storage;

/// <summary>
/// The uninstaller's run: puts Windows back, closes a running Bridge, exports the user's data when asked,
/// sends the wallpapers to the Recycle Bin and clears the temp folders.
/// </summary>
internal static class Uninstall
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindowW(string cls, string? title);
    [DllImport("user32.dll")]
    private static extern bool PostMessageW(nint h, uint msg, nint w, nint l);

    public static int Run(string? keepReport = null)
    {
        Log.Info("uninstall: putting Windows back");
        try
        {
            // Either sign that Bridge Mode is in effect is enough to turn it off.
            if (BridgeMode.Recorded || BridgeMode.IsOn) BridgeMode.TurnOff();
        }
        catch (Exception ex) { Log.Error("uninstall: Bridge Mode", ex); }

        // Each step logs its own failure, so one step going wrong still lets the rest of the
        // uninstall run.
        CloseBridge();

        try { BridgeMode.TaskbarBack(); } catch (Exception ex) { Log.Error("uninstall: taskbar", ex); }

        // The export first, the recycling second: if the export doesn't reach the disk, the wallpapers stay put.
        var exported = true;
        if (keepReport is not null)
        {
            var r = Backup.Export(true);
            exported = r.Ok;
            if (!r.Ok) Log.Error("uninstall: couldn't save your data: " + r.Error);
            // The report holds the export's path, or is empty when nothing was exported.
            try { File.WriteAllText(keepReport, r.Ok ? r.Path : ""); }
            catch (Exception ex) { Log.Error("uninstall: report", ex); }
        }

        // Without keepReport, exported stays true and the wallpapers are recycled with no export.
        if (exported) RecycleWallpapers();
        RemoveTemp();
        // Failures are only logged; the result is always 0.
        return 0;
    }

    /// <summary>Bridge may be running while its uninstaller is; an open window gets WM_CLOSE, which runs every close
    /// path the window has. A process that won't close is ended.</summary>
    private static void CloseBridge()
    {
        var self = Environment.ProcessId;
        // Processes are matched by file name first, then by full path, so a same-named program
        // installed elsewhere is left alone. The uninstaller itself is excluded.
        var running = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Environment.ProcessPath!))
            .Where(p => p.Id != self && SameProgram(p))
            .ToList();
        if (running.Count == 0) return;

        var window = FindWindowW(AppInfo.WindowClass, null);
        // 0x0010 is WM_CLOSE. It goes to one window of Bridge's class only.
        if (window != 0) PostMessageW(window, 0x0010, 0, 0);

        foreach (var p in running)
        {
            try
            {
                // Each process gets up to 15 s to close on its own, then is killed and given 5 s
                // more.
                if (!p.WaitForExit(15_000))
                {
                    Log.Warn("uninstall: Bridge didn't close; ending it");
                    p.Kill();
                    p.WaitForExit(5000);
                }
            }
            catch (Exception ex) { Log.Warn("uninstall: closing Bridge: " + ex.GetType().Name); }
        }
    }

    private static bool SameProgram(Process p)
    {
        // MainModule throws for a process that has exited or can't be opened; such a process is
        // treated as not Bridge.
        try { return string.Equals(p.MainModule?.FileName, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary>The wallpaper folder lands in the Recycle Bin — never deleted outright.</summary>
    private static void RecycleWallpapers()
    {
        if (!Directory.Exists(Paths.WallpaperFolder)) return;
        try
        {
            if (Recycle.ToBin(new[] { Paths.WallpaperFolder })) Log.Info("uninstall: wallpapers to the Recycle Bin");
            else Log.Warn("uninstall: wallpapers stayed where they are");
        }
        catch (Exception ex) { Log.Warn("uninstall: wallpapers: " + ex.Message); }
    }

    /// <summary>The temp folders this host has used: its archives, its autologon runs, its updates, its PDFs.</summary>
    private static void RemoveTemp()
    {
        var temp = Path.GetTempPath();
        foreach (var mask in new[] { "Bridge archives", "Bridge autologon *", "Bridge update *", "bridge-pdf-*" })
        {
            // The * masks catch suffixed folders, while "Bridge archives" matches exactly. A
            // folder that won't delete is logged and the others are still removed.
            foreach (var d in Directory.EnumerateDirectories(temp, mask))
            {
                try { Directory.Delete(d, true); }
                catch (Exception ex) { Log.Warn($"uninstall: {Path.GetFileName(d)}: {ex.GetType().Name}"); }
            }
        }
    }
}
