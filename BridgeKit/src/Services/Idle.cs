using System.Runtime.InteropServices;

namespace Bridge.Kit.Services;

/// <summary>
/// Watches for the desktop going idle: once no key, pointer or controller has been used for the screensaver's minutes, and no
/// add-on says someone is present, the screensaver is started, once for each idle stretch. The check runs on a
/// timer of the given window, so on its thread.
/// </summary>
public class Idle
{
    const int CheckMs = 10_000;
    static readonly nint TimerId = 0x1D1E;

    delegate void TimerProc(nint hwnd, uint msg, nint id, uint time);

    [StructLayout(LayoutKind.Sequential)]
    struct LastInputInfo
    {
        public int Size;
        public uint Time;
    }

    [DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LastInputInfo info);
    [DllImport("user32.dll")] static extern nint SetTimer(nint hwnd, nint id, uint ms, TimerProc proc);

    readonly TimerProc _tick;         // kept alive while the timer calls it
    long _lastIdle;
    bool _started;

    /// <summary>Starts watching; <paramref name="minutes"/> gives the screensaver's delay, 0 for none.</summary>
    public Idle(nint hwnd, Func<int> minutes, Func<bool> presenceActive, Action startScreensaver)
    {
        _tick = (_, _, _, _) =>
        {
            var idle = SinceInput();
            if (idle < _lastIdle) _started = false;            // there was input since the last check
            _lastIdle = idle;
            if (_started || presenceActive()) return;
            var m = minutes();
            if (m <= 0 || idle < m * 60_000L) return;
            _started = true;
            startScreensaver();
        };
        SetTimer(hwnd, TimerId, CheckMs, _tick);
    }

    static long _padAt = long.MinValue / 2;

    /// <summary>A controller button went down: input that GetLastInputInfo doesn't see.</summary>
    public static void Pad() => Interlocked.Exchange(ref _padAt, Environment.TickCount64);

    /// <summary>Milliseconds since the last keyboard, pointer or controller input anywhere in the session.</summary>
    public static long SinceInput()
    {
        var info = new LastInputInfo { Size = Marshal.SizeOf<LastInputInfo>() };
        var since = GetLastInputInfo(ref info) ? unchecked((uint)Environment.TickCount - info.Time) : 0;
        return Math.Min(since, Environment.TickCount64 - Interlocked.Read(ref _padAt));
    }
}
