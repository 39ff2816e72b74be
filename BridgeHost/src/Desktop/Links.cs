using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace Bridge.Host.Desktop;

/// <summary>
/// A link given on the command line: taken out of the arguments, opened as a new tab, and handed to the running
/// Bridge's window (WM_COPYDATA) when this copy is a second one.
/// </summary>
internal static class Links
{
    const uint WM_COPYDATA = 0x004A, SMTO_ABORTIFHUNG = 0x0002;
    /// <summary>Marks Bridge's own WM_COPYDATA ("BLNK"), so data another program sends is not taken for a link.</summary>
    const nint Tag = 0x424C4E4B;

    [StructLayout(LayoutKind.Sequential)]
    struct CopyDataStruct
    {
        public nint Data;
        public int Size;
        public nint Bytes;
    }

    [DllImport("user32.dll")]
    static extern nint SendMessageTimeoutW(nint hwnd, uint msg, nint wParam, ref CopyDataStruct lParam, uint flags, uint timeoutMs, out nint result);

    /// <summary>Links waiting for the main shell to be ready, in the order they came.</summary>
    public static ConcurrentQueue<string> Waiting { get; } = new();

    /// <summary>Whether an argument is a link: an absolute http or https address.</summary>
    static bool IsLink(string text) =>
        Uri.TryCreate(text, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>The first link among the arguments (never an option's value), and the arguments without it.</summary>
    public static (string? Link, string[] Args) Split(string[] args)
    {
        for (var i = 0; i < args.Length; i++)
        {
            if (Options.ValueAfter(args, i) is not null) { i++; continue; }
            if (IsLink(args[i])) return (args[i], [.. args[..i], .. args[(i + 1)..]]);
        }
        return (null, args);
    }

    /// <summary>Hands a link to the running Bridge's window; gives up after five seconds when that one hangs.</summary>
    public static void Send(nint window, string link)
    {
        var bytes = Marshal.StringToHGlobalUni(link);
        try
        {
            var data = new CopyDataStruct { Data = Tag, Size = link.Length * 2, Bytes = bytes };
            SendMessageTimeoutW(window, WM_COPYDATA, 0, ref data, SMTO_ABORTIFHUNG, 5000, out _);
        }
        finally { Marshal.FreeHGlobal(bytes); }
    }

    /// <summary>The link in a WM_COPYDATA's COPYDATASTRUCT, or null when it is not Bridge's or not a link.</summary>
    public static string? Read(nint copyData)
    {
        var data = Marshal.PtrToStructure<CopyDataStruct>(copyData);
        if (data.Data != Tag || data.Bytes == 0 || data.Size <= 0 || data.Size % 2 != 0) return null;
        var link = Marshal.PtrToStringUni(data.Bytes, data.Size / 2);
        return IsLink(link) ? link : null;
    }
}
