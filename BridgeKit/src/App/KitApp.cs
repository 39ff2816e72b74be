namespace Bridge.Kit;

/// <summary>What the program tells the Kit before anything else: its data folder and its window class.</summary>
public static class KitApp
{
    /// <summary>The data folder's name under %LOCALAPPDATA%.</summary>
    public static string DataFolder { get; private set; } = "Bridge";

    /// <summary>The Win32 class of the program's windows, which SingleInstance looks for.</summary>
    public static string WindowClass { get; private set; } = "Bridge.Host";

    public static void Start(string dataFolder, string windowClass)
    {
        DataFolder = dataFolder;
        WindowClass = windowClass;
    }
}
