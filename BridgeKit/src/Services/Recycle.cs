using System.Runtime.InteropServices;

namespace Bridge.Kit.Services;

/// <summary>Files and folders to the Recycle Bin, never deleted outright.</summary>
public static class Recycle
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct FileOp
    {
        public nint Hwnd;
        public uint Func;
        public string From;
        public string? To;
        public ushort Flags;
        public bool Aborted;
        public nint Mappings;
        public string? Title;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHFileOperationW(ref FileOp op);

    // FOF_SILENT | FOF_NOCONFIRMATION | FOF_ALLOWUNDO | FOF_NOERRORUI | FOF_WANTNUKEWARNING: no questions, except
    // when something can't go to the Recycle Bin and would be deleted outright, which Windows asks about first.
    const ushort Flags = 0x4 | 0x10 | 0x40 | 0x400 | 0x4000;

    /// <summary>Moves these full paths to the Recycle Bin; false when Windows didn't (an error, or the user said no).</summary>
    public static bool ToBin(string[] paths)
    {
        var op = new FileOp { Func = 3 /*FO_DELETE*/, From = string.Join('\0', paths) + '\0', Flags = Flags };   // a double-null-ended list
        return SHFileOperationW(ref op) == 0 && !op.Aborted;
    }
}
