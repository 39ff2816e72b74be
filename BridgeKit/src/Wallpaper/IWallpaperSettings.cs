using System.Text.Json;

namespace Bridge.Kit.Wallpaper;

/// <summary>What the Kit reads of Bridge's settings (Bridge's Settings class has these members).</summary>
public interface IWallpaperSettings
{
    /// <summary>The main screen's wallpaper: a file's path or a live wallpaper's key.</summary>
    string? Wallpaper { get; }

    /// <summary>The keys without a property of their own (wallpaperAuto, wallpaperEvery, wallpaperOrder, …).</summary>
    Dictionary<string, JsonElement> Extra { get; }

    /// <summary>A JSON true or false under the key, else the fallback.</summary>
    bool Flag(string key, bool fallback);
}
