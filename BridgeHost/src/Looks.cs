using Bridge.Host.Storage;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;
using Bridge.Kit.Theming;
using Bridge.Kit.Wallpaper;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Bridge.Host;

/// <summary>
/// How Bridge looks: the chosen look, its glass and colours, and what is shared
/// with the themes package.
/// </summary>
internal static class Looks
{
    /// <summary>
    /// Unknown or missing values fall back to "dynamic", and "manual" counts the same as "static".
    /// "custom" counts only while the themes package owns the folder, so removing the package turns
    /// the look back to dynamic without a settings write.
    /// </summary>
    public static string Kind(Settings s)
    {
        string kind = s.Extra.TryGetValue("theme", out JsonElement t)
            && t.ValueKind == JsonValueKind.String ? t.GetString()! : "dynamic";
        return kind switch
        {
            "static" or "manual" => "static",
            "custom" when ThemesInstalled => "custom",
            _ => "dynamic",
        };
    }

    /// <summary>
    /// Whether the themes package owns the theme folder.
    /// </summary>
    public static bool ThemesInstalled =>
        ThemeStore.Owner(ThemeStore.Folder) == "themes";

    /// <summary>
    /// Whether the dynamic window material is off — never true except on the Dynamic
    /// look, where it can be turned off.
    /// </summary>
    public static bool GlassOff(Settings s) => Kind(s) == "dynamic" && s.Flag("glassOff", false);

    /// <summary>
    /// Wallpaper dimming applies only to the Dynamic look; every other look gets 0 whatever the
    /// setting holds.
    /// </summary>
    public static int Dimming(Settings s) =>
        Kind(s) == "dynamic" ? s.WallpaperDimming : 0;

    /// <summary>
    /// How see-through the glass is, 0 to 100; 50 when it isn't set.
    /// </summary>
    public static double Glass(Settings s)
    {
        // A value that is missing or not a number gives 50; anything else is clamped, so 140
        // becomes 100 and -5 becomes 0.
        if (!s.Extra.TryGetValue("glass", out JsonElement v) || v.ValueKind != JsonValueKind.Number || !v.TryGetDouble(out double g))
            return 50;
        return Math.Clamp(g, 0, 100);
    }

    /// <summary>
    /// The look's tokens: the two accent colours, and flat glass tokens when the
    /// glass is off.
    /// </summary>
    public static Dictionary<string, string> Tokens(Settings s, string accent, string accent2)
    {
        var tokens = new Dictionary<string, string>
        {
            ["accent.primary"] = accent,
            ["accent.secondary"] = accent2,
        };
        if (GlassOff(s))
        {
            // Flat glass: a fully opaque tint, no blur and no adapting, so the page draws solid
            // panels instead of material.
            tokens["glass.tint"] = "rgba(14, 14, 20, 1)";
            tokens["glass.blur"] = "0px";
            tokens["glass.adapt"] = "0";
        }
        return tokens;
    }

    /// <summary>
    /// Writes the current wallpaper, its colours and the glass where the themes
    /// package reads them.
    /// </summary>
    public static void TellWallpaper(Settings s, string? path, string accent, string accent2)
    {
        // In a dev build, nothing is written until a dev theme folder is set.
        if (AppInfo.Dev && ThemeStore.DevFolder is null) return;
        string json = new JsonObject
        {
            ["path"] = path ?? "",
            ["accent"] = accent,
            ["accent2"] = accent2,
            ["dynamic"] = Kind(s) == "dynamic",
            ["glass"] = Glass(s),
        }.ToJsonString();
        // Skips the write when the JSON is the same as the last one written. Only a successful
        // write updates the cached value, so a failed one is tried again next time.
        if (json == _wallpaper) return;
        try
        {
            string file = ThemeStore.HomeWallpaper(ThemeStore.Folder);
            // The wallpaper file's folder may not exist yet on first run.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            ThemeStore.Write(file, json);
            _wallpaper = json;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("themes: the wallpaper couldn't be shared: " + ex.Message);
        }
    }

    /// <summary>
    /// What was sent last, so a colour that hasn't changed doesn't write the file
    /// again.
    /// </summary>
    private static string? _wallpaper;

    /// <summary>
    /// The theme's own accent colours, where the look is the custom one and both
    /// are hex; otherwise null.
    /// </summary>
    public static (string Accent, string Accent2)? CustomAccents(Settings s)
    {
        if (Kind(s) != "custom") return null;
        var t = SharedTheme.Read("bridge").Tokens;
        return t.TryGetValue("accent.primary", out string? a) && t.TryGetValue("accent.secondary", out string? b)
            && ThemeColours.IsHex(a) && ThemeColours.IsHex(b)
            ? (a, b) : null;
    }

    /// <summary>
    /// The theme's generated wallpaper pattern, drawn in the theme's colours. Null
    /// whenever there isn't one: no theme, no spec, or colours that aren't hex.
    /// </summary>
    public static string? ThemeWallpaper(Settings s)
    {
        if (Kind(s) != "custom"
            || SharedTheme.Read("bridge").Skin is not JsonElement skin
            || skin.ValueKind != JsonValueKind.Object) return null;
        if (!skin.TryGetProperty("wallpaper", out JsonElement sp)
            || sp.ValueKind != JsonValueKind.Object
            || !sp.TryGetProperty("generated", out JsonElement g)
            || g.ValueKind != JsonValueKind.String) return null;
        // Pattern size defaults to 32 and is clamped to 8..96, so 200 becomes 96 and 3.7 becomes
        // 8.
        int size = sp.TryGetProperty("size", out JsonElement z)
            && z.ValueKind == JsonValueKind.Number && z.TryGetDouble(out double zv)
            ? (int)Math.Clamp(zv, 8, 96) : 32;
        // Both colours have to be hex strings at index 0 and 1 of "colours"; if either is missing,
        // no pattern is made.
        string? a = Colour(0), b = Colour(1);
        return a is null || b is null ? null
            : LiveWallpapers.Pattern(g.GetString()!, a, b, size);

        string? Colour(int i) => sp.TryGetProperty("colours", out JsonElement cs)
            && cs.ValueKind == JsonValueKind.Array && cs.GetArrayLength() > i
            && cs[i].ValueKind == JsonValueKind.String
            && ThemeColours.IsHex(cs[i].GetString()) ? cs[i].GetString()! : null;
    }

    /// <summary>
    /// The settings changes that bring the look in line with the themes package's
    /// record, or that adopt a handover file while the package isn't installed.
    /// </summary>
    public static List<(string Key, string Raw)> Sync(Settings s)
    {
        var keys = new List<(string Key, string Raw)>();
        string folder = ThemeStore.Folder;
        // Reads the raw setting instead of calling Kind, because Kind already maps "custom" to
        // "dynamic" when the package is missing, which would hide the case handled below.
        string kind = s.Extra.TryGetValue("theme", out JsonElement t)
            && t.ValueKind == JsonValueKind.String ? t.GetString()! : "dynamic";
        if (!ThemesInstalled)
        {
            // Adopt the handover file once, then delete it.
            string migrationFile = Path.Combine(
                Path.GetDirectoryName(ThemeStore.HomeWallpaper(folder))!, "handover.json");
            // Same dev-build rule as TellWallpaper: no handover is adopted without a dev theme
            // folder.
            if ((!AppInfo.Dev || ThemeStore.DevFolder is not null)
                && ThemeStore.Json(migrationFile) is { } payload)
            {
                // A handover without a hex accent is still deleted below, just with nothing
                // adopted. The accent is stored in lower case and the glass rounded and clamped to
                // 0..100.
                if (ThemeColours.IsHex(Value(payload, "accent")))
                {
                    keys.Add(("theme", "\"static\""));
                    keys.Add(("accent", JsonSerializer.Serialize(
                        Value(payload, "accent")!.ToLowerInvariant())));
                    if (payload.TryGetProperty("glass", out JsonElement g)
                        && g.ValueKind == JsonValueKind.Number)
                        keys.Add(("glass", JsonSerializer.Serialize(
                            Math.Clamp(Math.Round(g.GetDouble()), 0, 100))));
                }
                try { File.Delete(migrationFile); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                // Returns here even when a custom look is set: the "static" look just adopted
                // replaces it.
                return keys;
            }
            if (kind == "custom")
            {
                // No theme and no handover: sent back rather than left pointing at
                // something nothing can draw from.
                keys.Add(("theme", "\"dynamic\""));
            }
            return keys;
        }
        // The package's record wins: a custom look there sets custom here, and a non-custom look
        // there replaces a custom one here with the package's own value.
        string look = ThemeStore.ReadState(folder).Look;
        if (look == "custom" && kind != "custom") keys.Add(("theme", "\"custom\""));
        else if (look != "custom" && kind == "custom") keys.Add(("theme", JsonSerializer.Serialize(look)));
        return keys;

        static string? Value(JsonElement root, string key) =>
            root.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;
    }

    /// <summary>
    /// Bridge's choice of look, recorded for the themes package whenever it changes.
    /// </summary>
    public static void Chosen(Settings s)
    {
        if (!ThemesInstalled) return;
        string kind = Kind(s);
        try
        {
            // Writes only when the recorded look differs, which avoids rewriting the shared state
            // on every settings change.
            if (ThemeStore.ReadState(ThemeStore.Folder).Look == kind) return;
            ThemeStore.Update(ThemeStore.Folder, st => st with { Look = kind });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("themes: the look couldn't be shared: " + ex.Message);
        }
    }

    /// <summary>The themes.info answer.</summary>
    public static Contracts.ThemesInfo Info()
    {
        string folder = ThemeStore.Folder;
        bool installed = ThemesInstalled;
        var state = ThemeStore.ReadState(folder);
        var info = new Contracts.ThemesInfo
        {
            Installed = installed,
            Theme = state.Theme,
            KeepLayout = state.KeepLayout,
        };
        var waiting = installed ? ThemeRecovery.Waiting(folder) : null;
        // Seconds left before an unanswered theme change goes back, rounded up and never below 0.
        // For example, with a 15 s window and 4.2 s gone, 10.8 rounds to 11.
        info.Waiting = waiting is null ? 0
            : Math.Max(0, Math.Ceiling((ThemeRecovery.Unanswered - (DateTime.UtcNow - waiting.At)).TotalSeconds));
        info.Themes = installed
            ? ThemeStore.Themes(folder)
                .Select(t => new Contracts.ThemeChoice
                {
                    Id = t.Id,
                    Name = t.Name,
                    Accent = t.Accent,
                    Accent2 = t.Accent2,
                }).ToList()
            : [];
        info.Apps = installed
            ? PackageList.All()
                .Where(p => p.Usable && p.Manifest.Ui is not null && p.Id != "bridge-themes")
                .Select(p => new Contracts.ThemeApp
                {
                    Id = p.Id,
                    Name = p.Manifest.Name,
                    Follow = SharedTheme.Read(p.Id).Follow,
                })
                .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
                .ToList()
            : [];
        return info;
    }

    public static bool Apply(string id)
    {
        string folder = ThemeStore.Folder;
        if (!ThemesInstalled || ThemeStore.ReadTheme(folder, id) is null) return false;
        // The current state is remembered before the switch, so a later Answer(false) can revert
        // to it.
        ThemeRecovery.Remember(folder);
        ThemeStore.Update(folder, s => s with { Look = "custom", Theme = id });
        return true;
    }

    public static bool Answer(bool keep)
    {
        if (!ThemesInstalled) return false;
        if (keep) ThemeRecovery.Keep(ThemeStore.Folder);
        else ThemeRecovery.Revert(ThemeStore.Folder);
        return true;
    }

    public static bool KeepLayout(bool on)
    {
        if (!ThemesInstalled) return false;
        ThemeStore.Update(ThemeStore.Folder, s => s with { KeepLayout = on });
        return true;
    }
}
