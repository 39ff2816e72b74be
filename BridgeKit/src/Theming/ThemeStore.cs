using System.Text.Json;
using System.Text.Json.Serialization;
using Bridge.Kit.Storage;

namespace Bridge.Kit.Theming;

/// <summary>
/// The folder Bridge shares with the themes add-on. It holds owner.json (<c>{"owner":"themes"}</c> while the add-on
/// has the folder), state.json (the look, the theme and keep-layout), themes/ (the themes on offer, each
/// <c>&lt;id&gt;/theme.json</c> or <c>&lt;id&gt;.json</c>), follow.json, recovery.json, accents.json, open.json and
/// home/ (Bridge's wallpaper.json, and a handover.json the add-on leaves for Bridge to adopt).
/// </summary>
public static class ThemeStore
{
    internal const string FollowFile = "follow.json";
    private static readonly object Gate = new();

    /// <summary>Beside Bridge's data folder (%LOCALAPPDATA%\Bridge Themes), so every build finds the same one;
    /// a dev theme folder, when set, replaces it.</summary>
    public static string Folder => DevFolder ?? Path.Combine(Path.GetDirectoryName(Paths.Root)!, "Bridge Themes");

    /// <summary>The folder a dev build shares instead, from BRIDGE_THEMES_DEV; null while that isn't set.</summary>
    public static string? DevFolder =>
        Environment.GetEnvironmentVariable("BRIDGE_THEMES_DEV") is { Length: > 0 } dev ? dev : null;

    /// <summary>Who has the folder: the owner.json the themes add-on writes while it is installed, else null.</summary>
    public static string? Owner(string folder) =>
        Json(Path.Combine(folder, "owner.json")) is { ValueKind: JsonValueKind.Object } o
        && o.TryGetProperty("owner", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>The file with Bridge's wallpaper and its colours; its folder also holds handover.json.</summary>
    public static string HomeWallpaper(string folder) => Path.Combine(folder, "home", "wallpaper.json");

    /// <summary>Writes beside the file (its folder made first), then moves it over, so a reader sees the whole file or the old one.</summary>
    public static void Write(string file, string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        var temp = $"{file}.{Environment.ProcessId}.tmp";
        File.WriteAllText(temp, json);
        File.Move(temp, file, true);
    }

    /// <summary>The file's JSON, or null when it is missing, can't be read or is damaged.</summary>
    public static JsonElement? Json(string file)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            return doc.RootElement.Clone();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>The recorded look, theme and keep-layout; the defaults when there is no good record.</summary>
    public static ThemeState ReadState(string folder)
    {
        try { return Json(StateFile(folder))?.Deserialize<ThemeState>(AtomicFile.Json) ?? new(); }
        catch (JsonException) { return new(); }
    }

    /// <summary>Changes the record, writing it whole.</summary>
    public static void Update(string folder, Func<ThemeState, ThemeState> change)
    {
        lock (Gate) Write(StateFile(folder), JsonSerializer.Serialize(change(ReadState(folder)), AtomicFile.Json));
    }

    /// <summary>The themes on offer, by name.</summary>
    public static IEnumerable<ThemeEntry> Themes(string folder)
    {
        var root = Path.Combine(folder, "themes");
        if (!Directory.Exists(root)) return [];
        return Directory.EnumerateDirectories(root).Select(Path.GetFileName)
            .Concat(Directory.EnumerateFiles(root, "*.json").Select(Path.GetFileNameWithoutExtension))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(id => ReadTheme(folder, id!))
            .OfType<ThemeEntry>()
            .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>One theme, or null when there is none by that id (or the id isn't a plain name).</summary>
    public static ThemeEntry? ReadTheme(string folder, string id)
    {
        if (ThemeJson(folder, id) is not { } t) return null;
        var accent = Hex(t, "accent") ?? "";
        return new ThemeEntry { Id = id, Name = Text(t, "name") ?? id, Accent = accent, Accent2 = Hex(t, "accent2") ?? accent };
    }

    /// <summary>A theme's file as an object: themes/&lt;id&gt;/theme.json, else themes/&lt;id&gt;.json.</summary>
    internal static JsonElement? ThemeJson(string folder, string id)
    {
        if (Names.Problem(id) is not null) return null;
        var root = Path.Combine(folder, "themes");
        var theme = Json(Path.Combine(root, id, "theme.json")) ?? Json(Path.Combine(root, id + ".json"));
        return theme is { ValueKind: JsonValueKind.Object } ? theme : null;
    }

    internal static string? Text(JsonElement o, string key) =>
        o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    internal static string? Hex(JsonElement o, string key) =>
        Text(o, key) is { } v && ThemeColours.IsHex(v) ? v.ToLowerInvariant() : null;

    private static string StateFile(string folder) => Path.Combine(folder, "state.json");
}

/// <summary>One theme on offer.</summary>
public class ThemeEntry
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Accent { get; set; } = "";
    public string Accent2 { get; set; } = "";
}

/// <summary>The record of the look, the theme and whether the layout is kept.</summary>
public sealed record ThemeState
{
    [JsonPropertyName("look")] public string Look { get; init; } = "dynamic";
    /// <summary>The applied theme's id; empty for the default.</summary>
    [JsonPropertyName("theme")] public string Theme { get; init; } = "";
    [JsonPropertyName("keepLayout")] public bool KeepLayout { get; init; }
}
