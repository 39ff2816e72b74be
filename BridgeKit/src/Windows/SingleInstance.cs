using System.Runtime.InteropServices;

namespace Bridge.Kit;

/// <summary>One running copy of the program: a named mutex held for its life, and its window found by class.</summary>
public static class SingleInstance
{
    static Mutex? _mutex;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern nint FindWindowW(string className, string? windowName);

    /// <summary>Takes the mutex; false when another process holds it.</summary>
    public static bool Take(string mutexName)
    {
        var mutex = new Mutex(true, mutexName, out var created);
        if (!created) { mutex.Dispose(); return false; }
        _mutex = mutex;
        return true;
    }

    /// <summary>The running copy's window (of the class KitApp was given), or zero.</summary>
    public static nint RunningWindow() => FindWindowW(KitApp.WindowClass, null);

    /// <summary>Lets go of the mutex, so a new copy can take it (a restart).</summary>
    public static void Release()
    {
        if (_mutex is null) return;
        _mutex.ReleaseMutex();
        _mutex.Dispose();
        _mutex = null;
    }
}
