using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Bridge.Kit.Storage;
using Bridge.Kit.Wallpaper;

namespace Bridge.Host.Storage;

/// <summary>Bridge's preferences, one AppData file (<see cref="Paths.Settings"/>). Everything the user can set.</summary>
internal sealed class Settings : IWallpaperSettings
{
    public string Wallpaper { get; set; }
    public int WallpaperDimming { get; set; }
    public string Monitor { get; set; }
    public bool StartWithWindows { get; set; }
    public bool TopBarSystem { get; set; }
    public bool Passkeys { get; set; }
    public string Mode { get; set; } = "dark";
    public string DisplayMode { get; set; } = "windowed";
    public string SearchEngine { get; set; } = "google";
    public bool ShieldsAds { get; set; } = true;
    public bool ShieldsHttps { get; set; } = true;
    public bool ShieldsFingerprint { get; set; } = true;
    public List<string> ShieldsOff { get; set; } = [];
    public List<string> ExtensionsPinned { get; set; } = [];

    /// <summary>Keys without a named property of their own: they survive a load and a save unchanged.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement> Extra { get; set; } = new();

    /// <summary>The editable settings arrive one at a time: one name and its value, stored in the named property
    /// when there is one and in <see cref="Extra"/> otherwise.</summary>
    public void Set(string key, string json)
    {
        // A key matches a property by its camelCase name, so "shieldsOff" sets ShieldsOff. Extra
        // is left out, so a key "extra" can't replace the whole dictionary.
        var property = typeof(Settings).GetProperties().FirstOrDefault(p => p.Name != nameof(Extra) && JsonNamingPolicy.CamelCase.ConvertName(p.Name) == key);
        // Malformed JSON, or a value of the wrong type, throws here before anything is saved.
        if (property is not null) property.SetValue(this, JsonSerializer.Deserialize(json, property.PropertyType, AtomicFile.Json));
        else Extra[key] = JsonDocument.Parse(json).RootElement.Clone();
        // Each single change rewrites the whole file.
        Save();
    }

    /// <summary>
    /// Only a JSON true or false counts. A missing key, or a string like "true", gives the
    /// fallback.
    /// </summary>
    public bool Flag(string key, bool fallback) => Extra.TryGetValue(key, out var json) && json.ValueKind is JsonValueKind.True or JsonValueKind.False
        ? json.GetBoolean()
        : fallback;

    public static Settings Load() => AtomicFile.Read<Settings>(Paths.Settings);
    public void Save() => AtomicFile.Write(Paths.Settings, this);
}
