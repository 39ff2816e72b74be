using System.Diagnostics;
using System.Runtime.InteropServices;
using Bridge.Host.Contracts;

namespace Bridge.Host.Storage;

/// <summary>Bridge's own footprint, for the Setup tray's tooltip.</summary>
internal static class BridgeInfo
{
    /// <summary>
    /// The previous CPU sample. While _at is still default there is no earlier sample, so the first
    /// call reports 0 %.
    /// </summary>
    private static TimeSpan _cpuWas;
    private static DateTime _at;

    /// <summary>webView2: the UI's version, from the page itself — it knows which runtime it's running on.</summary>
    public static InfoView Get(string? webView2)
    {
        var processes = Processes();
        var memory = processes.Sum(p =>
        {
            // A process can exit between being listed and being read; it then adds nothing rather
            // than failing the whole tooltip.
            try { return p.WorkingSet64; } catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { return 0; }
        });
        var cpu = processes.Aggregate(TimeSpan.Zero, (t, p) =>
        {
            try { return t + p.TotalProcessorTime; } catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { return t; }
        });
        double percent = 0;
        if (_at != default)
            percent = (cpu - _cpuWas).TotalMilliseconds / Math.Max(1, (DateTime.UtcNow - _at).TotalMilliseconds) / Environment.ProcessorCount * 100;
        _cpuWas = cpu;
        _at = DateTime.UtcNow;
        // Every Process in the list is disposed here, including the current process.
        foreach (var p in processes)
            p.Dispose();
        return new InfoView
        {
            Bridge = AppInfo.Version,
            WebView2 = webView2 ?? "",
            MemoryMb = Math.Round(memory / 1048576.0),
            Cpu = Math.Round(Math.Max(0, percent), 1)
        };
    }

    /// <summary>Bridge's processes: this one, and the renderers WebView2 started for <i>this</i> process. The Windows
    /// shell on WebView2 is a second host that shares the same runtime folder; counting it would bill it to Bridge.</summary>
    private static List<Process> Processes()
    {
        var self = Process.GetCurrentProcess();
        var mine = new List<Process> { self };
        foreach (var p in Process.GetProcessesByName("msedgewebview2"))
        {
            if (Chain(p.Id).Contains(self.Id)) mine.Add(p);
            else p.Dispose();
        }
        return mine;
    }

    private static HashSet<int> Chain(int pid)
    {
        // The parent pid from the PEB — it still tells the truth after the parent has exited. Toolhelp's snapshot doesn't.
        var seen = new HashSet<int>();
        // Walks up at most six ancestors. It stops at pid 0, and seen.Add stops it if a pid
        // repeats, so a loop in the chain can't spin forever.
        for (var i = 0; i < 6 && pid > 0 && seen.Add(pid); i++, pid = Parent(pid)) { }
        return seen;
    }

    private static int Parent(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            var info = default(PROCESS_BASIC_INFORMATION);
            // Class 0 is ProcessBasicInformation. A non-zero status counts as "no parent", which
            // ends the chain.
            return NtQueryInformationProcess(p.Handle, 0, ref info, Marshal.SizeOf(info), out _) == 0 ? (int)info.InheritedFromUniqueProcessId : 0;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return 0;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_BASIC_INFORMATION
    {
        /// <summary>
        /// Every field is pointer-sized, so the layout matches the native structure on both 32- and
        /// 64-bit.
        /// </summary>
        public nint ExitStatus, PebBaseAddress, AffinityMask, BasePriority, UniqueProcessId, InheritedFromUniqueProcessId;
    }

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(nint process, int cls, ref PROCESS_BASIC_INFORMATION info, int size, out int ret);
}
