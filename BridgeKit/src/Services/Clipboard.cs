using System.Runtime.InteropServices;
using System.Text;
using Bridge.Kit.Storage;

namespace Bridge.Kit.Services;

/// <summary>
/// The Windows clipboard, through Win32: text as CF_UNICODETEXT, files as CF_HDROP with the shell's
/// "Preferred DropEffect" saying whether they were cut (a move) or copied.
/// </summary>
public static class Clipboard
{
    [DllImport("user32.dll", SetLastError = true)]
    static extern bool OpenClipboard(nint owner);
    [DllImport("user32.dll")]
    static extern bool CloseClipboard();
    [DllImport("user32.dll")]
    static extern bool EmptyClipboard();
    [DllImport("user32.dll")]
    static extern nint GetClipboardData(uint format);
    [DllImport("user32.dll")]
    static extern nint SetClipboardData(uint format, nint data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern uint RegisterClipboardFormatW(string name);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern nint CreateWindowExW(uint exStyle, string cls, string? title, uint style, int x, int y, int w, int h, nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll")]
    static extern bool DestroyWindow(nint hwnd);
    [DllImport("kernel32.dll")]
    static extern nint GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll")]
    static extern nint GlobalLock(nint memory);
    [DllImport("kernel32.dll")]
    static extern bool GlobalUnlock(nint memory);
    [DllImport("kernel32.dll")]
    static extern nint GlobalFree(nint memory);

    const uint Text = 13, Files = 15;              // CF_UNICODETEXT, CF_HDROP
    static readonly uint DropEffect = RegisterClipboardFormatW("Preferred DropEffect");

    /// <summary>The text on the clipboard, or "".</summary>
    public static string Read()
    {
        if (!Open(0)) return "";
        try { return Locked(GetClipboardData(Text), p => Marshal.PtrToStringUni(p)) ?? ""; }
        finally { CloseClipboard(); }
    }

    /// <summary>Puts this text on the clipboard; "" empties it.</summary>
    public static void Write(string text) => Put(text.Length == 0 ? [] : [(Text, Encoding.Unicode.GetBytes(text + "\0"))]);

    /// <summary>The files on the clipboard, and whether they were cut.</summary>
    public static (List<string> Paths, bool Cut) ReadFiles()
    {
        if (!Open(0)) return ([], false);
        try
        {
            var drop = GetClipboardData(Files);
            if (drop == 0) return ([], false);
            var cut = Locked(GetClipboardData(DropEffect), p => (Marshal.ReadInt32(p) & 2 /*DROPEFFECT_MOVE*/) != 0);
            return (Input.DragDrop.Files(drop), cut);
        }
        finally { CloseClipboard(); }
    }

    /// <summary>Puts these files on the clipboard, cut (to be moved where they are pasted) or copied.</summary>
    public static void WriteFiles(List<string> paths, bool cut)
    {
        // DROPFILES: where the list starts (its own 20 bytes), a point, fNC, fWide = 1; then each path ended by a
        // null, and one null more.
        var list = Encoding.Unicode.GetBytes(string.Concat(paths.Select(p => p + "\0")) + "\0");
        var drop = new byte[20 + list.Length];
        BitConverter.TryWriteBytes(drop.AsSpan(0), 20);
        BitConverter.TryWriteBytes(drop.AsSpan(16), 1);
        list.CopyTo(drop, 20);
        Put([(Files, drop), (DropEffect, BitConverter.GetBytes(cut ? 2 : 5))]);   // move, or copy | link as Explorer writes
    }

    // Another program may hold the clipboard for a moment.
    static bool Open(nint owner)
    {
        for (var i = 0; i < 10; i++)
        {
            if (OpenClipboard(owner)) return true;
            Thread.Sleep(20);
        }
        Log.Warn("clipboard: another program holds it: " + Marshal.GetLastPInvokeError());
        return false;
    }

    static T? Locked<T>(nint memory, Func<nint, T> read)
    {
        var p = memory == 0 ? 0 : GlobalLock(memory);
        if (p == 0) return default;
        try { return read(p); }
        finally { GlobalUnlock(memory); }
    }

    // The clipboard emptied and given these formats. A message-only window owns it, since data set without an owner
    // may be refused.
    static void Put((uint Format, byte[] Bytes)[] formats)
    {
        var owner = CreateWindowExW(0, "STATIC", null, 0, 0, 0, 0, 0, -3 /*HWND_MESSAGE*/, 0, 0, 0);
        try
        {
            if (!Open(owner)) return;
            try
            {
                EmptyClipboard();
                foreach (var (format, bytes) in formats)
                {
                    var memory = GlobalAlloc(0x2 /*GMEM_MOVEABLE*/, (nuint)bytes.Length);
                    var p = memory == 0 ? 0 : GlobalLock(memory);
                    if (p == 0) { if (memory != 0) GlobalFree(memory); Log.Warn("clipboard: no memory"); return; }
                    Marshal.Copy(bytes, 0, p, bytes.Length);
                    GlobalUnlock(memory);
                    if (SetClipboardData(format, memory) == 0) { GlobalFree(memory); Log.Warn("clipboard: Windows didn't take it"); }   // on success Windows owns it
                }
            }
            finally { CloseClipboard(); }
        }
        finally { if (owner != 0) DestroyWindow(owner); }
    }
}
