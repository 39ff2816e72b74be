using Bridge.Kit.Storage;
using Microsoft.Win32;

namespace Bridge.Host.Storage;

/// <summary>"Start with Windows", kept in the user's Run key — nothing the uninstaller doesn't find by name.</summary>
internal static class Startup
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private static readonly string Name = AppInfo.Name;

    /// <summary>At every start, so moving the program never leaves a dead path behind. We only touch the entry we
    /// put there.</summary>
    public static void Apply(Settings s)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
            // Without a Run key there is nothing to do.
            if (key is null) return;
            // The Start screen isn't a window program — someone who picked it doesn't want Bridge waking up behind it.
            var wanted = !AppInfo.Dev && s.StartWithWindows && s.DisplayMode != "bridge";
            // Quoted, so a path with spaces runs as one command.
            var command = "\"" + Environment.ProcessPath + "\"";
            // Writes only when the stored command differs and deletes only an existing value, so a
            // start with nothing changed leaves the key untouched.
            if (wanted && key.GetValue(Name) as string != command) key.SetValue(Name, command);
            else if (!wanted && key.GetValue(Name) is not null) key.DeleteValue(Name, false);
            // A development build may have left a Run\Bridge entry pointing at itself; take it out.
            if (AppInfo.Dev && key.GetValue("Bridge") as string == command) key.DeleteValue("Bridge", false);
        }
        catch (Exception ex)
        {
            Log.Error("Start with Windows", ex);
        }
    }
}
