using System.Text.Json;

namespace Bridge.Kit.Theming;

/// <summary>
/// The applied theme as it comes to Bridge ("bridge") or to one add-on: the theme's tokens and skin, with the
/// add-on's own part of the theme (<c>"apps": {"&lt;id&gt;": {"tokens", "skin"}}</c>) over them; nothing while
/// that one doesn't follow the theme.
/// </summary>
public static class SharedTheme
{
    public static SharedThemeFile Read(string packageId)
    {
        var folder = ThemeStore.Folder;
        var follow = !(ThemeStore.Json(Path.Combine(folder, ThemeStore.FollowFile)) is { ValueKind: JsonValueKind.Object } all
            && all.TryGetProperty(packageId, out var f) && f.ValueKind == JsonValueKind.False);
        var tokens = new Dictionary<string, string>();
        if (!follow || ThemeStore.ThemeJson(folder, ThemeStore.ReadState(folder).Theme) is not { } theme)
            return new SharedThemeFile { Tokens = tokens, Follow = follow };
        JsonElement? own = theme.TryGetProperty("apps", out var apps) && apps.ValueKind == JsonValueKind.Object
            && apps.TryGetProperty(packageId, out var a) && a.ValueKind == JsonValueKind.Object ? a : null;
        // The theme's accents are its first tokens; its own tokens, then the add-on's, can replace them.
        if (ThemeStore.Hex(theme, "accent") is { } accent) tokens["accent.primary"] = accent;
        if (ThemeStore.Hex(theme, "accent2") is { } accent2) tokens["accent.secondary"] = accent2;
        foreach (var part in own is { } o ? new[] { theme, o } : new[] { theme })
            if (part.TryGetProperty("tokens", out var t) && t.ValueKind == JsonValueKind.Object)
                foreach (var token in t.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.String))
                    tokens[token.Name] = token.Value.GetString()!;
        return new SharedThemeFile { Tokens = tokens, Skin = Skin(own) ?? Skin(theme), Follow = true };

        static JsonElement? Skin(JsonElement? part) => part is { } p && p.TryGetProperty("skin", out var s) ? s : null;
    }

    /// <summary>The skin's text size as a zoom: its "textSize" percentage, kept between 90 and 140 like the setting.</summary>
    public static float? TextSize(SharedThemeFile theme) =>
        theme.Skin is { ValueKind: JsonValueKind.Object } skin && skin.TryGetProperty("textSize", out var v)
        && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var pct)
            ? (float)Math.Clamp(pct, 90, 140) / 100 : null;
}

/// <summary>The theme as one app takes it.</summary>
public class SharedThemeFile
{
    public IReadOnlyDictionary<string, string> Tokens { get; set; } = new Dictionary<string, string>();
    public JsonElement? Skin { get; set; }
    public bool Follow { get; set; }
}
