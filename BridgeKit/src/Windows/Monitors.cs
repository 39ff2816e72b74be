using System.Runtime.InteropServices;

namespace Bridge.Kit;

/// <summary>The displays as Windows has them now: device name, whether primary, effective DPI, bounds.</summary>
public static class Monitors
{
    const int MONITORINFOF_PRIMARY = 1, MDT_EFFECTIVE_DPI = 0;
    static readonly nint PerMonitorAwareV2 = -4;
    static bool _aware;

    delegate bool MonitorEnumProc(nint monitor, nint hdc, nint rect, nint data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct MonitorInfoEx
    {
        public int Size;
        public MonitorRect Monitor, Work;
        public int Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Device;
    }

    [DllImport("user32.dll")] static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc proc, nint data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool GetMonitorInfoW(nint monitor, ref MonitorInfoEx info);
    [DllImport("shcore.dll")] static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);
    [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(nint context);

    /// <summary>
    /// Makes the process per-monitor DPI aware (v2) once, before any window or monitor is measured, so sizes
    /// and DPIs are the displays' own.
    /// </summary>
    internal static void PerMonitorAware()
    {
        if (_aware) return;
        _aware = true;
        SetProcessDpiAwarenessContext(PerMonitorAwareV2);    // fails harmlessly when a manifest already set it
    }

    public static IReadOnlyList<MonitorInfo> All()
    {
        PerMonitorAware();
        var all = new List<MonitorInfo>();
        EnumDisplayMonitors(0, 0, (handle, _, _, _) =>
        {
            if (Of(handle) is { } m) all.Add(m);
            return true;
        }, 0);
        return all;
    }

    /// <summary>The display with this device name, else the primary one.</summary>
    public static MonitorInfo Find(string? name)
    {
        var all = All();
        return all.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? all.FirstOrDefault(m => m.Primary) ?? all[0];
    }

    /// <summary>One monitor handle's info, or null when Windows no longer knows it.</summary>
    internal static MonitorInfo? Of(nint handle)
    {
        var info = new MonitorInfoEx { Size = Marshal.SizeOf<MonitorInfoEx>() };
        if (!GetMonitorInfoW(handle, ref info)) return null;
        var dpi = GetDpiForMonitor(handle, MDT_EFFECTIVE_DPI, out var x, out _) == 0 ? (int)x : 96;
        return new MonitorInfo
        {
            Name = info.Device, Primary = (info.Flags & MONITORINFOF_PRIMARY) != 0, Dpi = dpi,
            Bounds = info.Monitor, Work = info.Work,
        };
    }
}

/// <summary>One display.</summary>
public class MonitorInfo
{
    /// <summary>Windows' device name, like <c>\\.\DISPLAY1</c>.</summary>
    public string Name { get; set; } = "";
    public bool Primary { get; set; }
    /// <summary>The effective DPI (96 at 100 %).</summary>
    public int Dpi { get; set; }
    /// <summary>The whole display in virtual-screen pixels.</summary>
    public MonitorRect Bounds { get; set; }
    /// <summary>The display less the taskbar and docked bars.</summary>
    internal MonitorRect Work { get; set; }
}

/// <summary>A Win32 RECT.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct MonitorRect
{
    public int left { get; set; }
    public int top { get; set; }
    public int right { get; set; }
    public int bottom { get; set; }
}
