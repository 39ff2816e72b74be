using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using Bridge.Kit.Storage;

namespace Bridge.Kit.Composition;

/// <summary>
/// Frame figures of the last whole second: frames composed per second, the display's refresh rate, and the 99th
/// percentile and longest gap between frames. A background thread waits on DwmFlush, which returns once the desktop
/// compositor has presented a frame (a Win32 program has no CompositionTarget.Rendering), and times each return.
/// </summary>
public class FrameMeter
{
    const int ENUM_CURRENT_SETTINGS = -1;

    [StructLayout(LayoutKind.Explicit, Size = 220)]
    struct DevMode
    {
        [FieldOffset(68)] public short Size;
        [FieldOffset(184)] public int Frequency;
    }

    [DllImport("dwmapi.dll")] static extern int DwmFlush();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool EnumDisplaySettingsW(string? device, int mode, ref DevMode devMode);

    volatile bool _running;
    Thread? _thread;

    public FrameStats Last { get; private set; } = new();

    /// <summary>Starts measuring; in a dev build a second that stuttered while drawing is also logged.</summary>
    public void Start(bool dev)
    {
        if (_running) return;
        _running = true;
        _thread = new Thread(() => Measure(dev)) { IsBackground = true, Name = "frame meter", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    public void Stop() => _running = false;

    void Measure(bool dev)
    {
        var gaps = new List<double>();
        long windowStart = Stopwatch.GetTimestamp(), last = 0;
        while (_running)
        {
            var before = Stopwatch.GetTimestamp();
            DwmFlush();
            var now = Stopwatch.GetTimestamp();
            // A flush that didn't wait saw no frame (nothing to compose, or the display asleep): don't spin on it.
            if (Stopwatch.GetElapsedTime(before, now).TotalMilliseconds < 0.5) Thread.Sleep(1);
            else
            {
                if (last != 0) gaps.Add(Stopwatch.GetElapsedTime(last, now).TotalMilliseconds);
                last = now;
            }
            var elapsed = Stopwatch.GetElapsedTime(windowStart, now).TotalSeconds;
            if (elapsed < 1) continue;
            Last = Stats(gaps, elapsed, RefreshHz());
            if (dev && Last.RefreshHz > 0 && Last.Fps >= Last.RefreshHz / 2 && Last.P99GapMs > 2000 / Last.RefreshHz)
                Log.Info($"frames: {Last.Fps}/s at {Last.RefreshHz} Hz, p99 gap {Last.P99GapMs} ms, max {Last.MaxGapMs} ms");
            gaps.Clear();
            windowStart = now;
        }
    }

    /// <summary>A second's figures from its frame gaps (ms), over the time it took.</summary>
    internal static FrameStats Stats(List<double> gaps, double seconds, double refreshHz)
    {
        gaps.Sort();
        return new FrameStats
        {
            Fps = Math.Round(gaps.Count / seconds, 1),
            RefreshHz = refreshHz,
            P99GapMs = gaps.Count == 0 ? 0 : Math.Round(gaps[Math.Max(0, (int)Math.Ceiling(gaps.Count * 0.99) - 1)], 1),
            MaxGapMs = gaps.Count == 0 ? 0 : Math.Round(gaps[^1], 1),
        };
    }

    /// <summary>The primary display's refresh rate, or 0 when Windows doesn't say.</summary>
    static double RefreshHz()
    {
        var mode = new DevMode { Size = 220 };
        return EnumDisplaySettingsW(null, ENUM_CURRENT_SETTINGS, ref mode) && mode.Frequency > 1 ? mode.Frequency : 0;
    }
}

/// <summary>One second of frames (perf.get).</summary>
public class FrameStats
{
    [JsonPropertyName("fps")] public double Fps { get; set; }
    [JsonPropertyName("refreshHz")] public double RefreshHz { get; set; }
    [JsonPropertyName("p99GapMs")] public double P99GapMs { get; set; }
    [JsonPropertyName("maxGapMs")] public double MaxGapMs { get; set; }
}
