namespace Bridge.Kit.Storage;

/// <summary>Where Bridge keeps its files: %LOCALAPPDATA%\&lt;the data folder given to KitApp.Start&gt;.</summary>
public static class Paths
{
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), KitApp.DataFolder);
    public static string Settings => Path.Combine(Root, "settings.json");
    public static string State => Path.Combine(Root, "state.json");
    public static string Logs => Path.Combine(Root, "logs");

    /// <summary>The user's own wallpapers, which wallpaper.openFolder opens.</summary>
    public static string WallpaperFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), KitApp.DataFolder + " Wallpapers");
}
