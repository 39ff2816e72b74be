using System.Globalization;
using System.Numerics;
using Bridge.Kit.Storage;
using Windows.UI.Composition;

namespace Bridge.Kit.Wallpaper;

/// <summary>
/// Bridge's live wallpapers: patterns it draws itself in two colours, moving slowly. A key stands where a file's path
/// would: "live:dots" for one in Bridge's colours, "live:dots:112233:445566:32" for a theme's (colours, cell size in DIPs).
/// </summary>
public static class LiveWallpapers
{
    const string Prefix = "live:";

    /// <summary>Bridge's wallpaper while none is chosen.</summary>
    internal const string Default = "live:waves";

    static readonly (string Pattern, string Name, string Colour1, string Colour2)[] Builtin =
    [
        ("waves", "Waves", "0b1622", "17344e"),
        ("dots", "Dots", "101820", "2b3d5c"),
        ("grid", "Grid", "0e0e14", "252e48"),
        ("stripes", "Stripes", "14121c", "272039"),
    ];

    // The size live wallpapers' pictures are drawn at: the panel App puts at the bottom of its scene.
    static Vector2 _thumbSize = new(480, 300);

    /// <summary>The window's hidden panel for the live wallpapers: their pictures are drawn at its size.</summary>
    public static void UseWindow(nint hwnd, ContainerVisual panel)
    {
        if (panel.Size.X >= 1 && panel.Size.Y >= 1) _thumbSize = panel.Size;
    }

    /// <summary>Whether this is a live wallpaper's key (of a pattern Bridge draws) rather than a file.</summary>
    public static bool Is(string? path) => Parse(path) is not null;

    /// <summary>
    /// The key of a generated pattern in two colours: null for a pattern Bridge doesn't draw or a colour that isn't
    /// #rgb or #rrggbb. The cell size is kept between 8 and 96 DIPs.
    /// </summary>
    public static string? Pattern(string generated, string colour1, string colour2, int size)
    {
        var pattern = generated.Trim().ToLowerInvariant();
        if (!Builtin.Any(b => b.Pattern == pattern) || Hex(colour1) is not { } a || Hex(colour2) is not { } b) return null;
        return $"{Prefix}{pattern}:{a}:{b}:{Math.Clamp(size, 8, 96)}";
    }

    /// <summary>Draws a live wallpaper's picture for the list; its path, or null for a key that isn't live.</summary>
    public static async Task<string?> MakeThumb(LiveWallpaper wallpaper)
    {
        if (Parse(wallpaper.Key) is not { } live) return null;
        var size = _thumbSize;
        var pixels = await Task.Run(() => Draw(live, (int)size.X, (int)size.Y, 1));
        var png = await WallpaperImage.Encode(pixels, png: true);
        var path = ThumbPath(live);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllBytesAsync(path, png);
        return path;
    }

    internal static string ThumbPath(LiveWallpaper wallpaper) =>
        Path.Combine(Paths.Root, "wallpaper-pictures", wallpaper.Key.Replace(':', '-') + ".png");

    /// <summary>The live wallpapers to choose from: Bridge's own, and the current one when it is a theme's.</summary>
    internal static List<LiveWallpaper> All(string? current)
    {
        var all = Builtin.Select(b => Parse(Prefix + b.Pattern)!).ToList();
        if (Parse(current) is { } theirs && all.All(w => w.Key != theirs.Key)) all.Insert(0, theirs);
        return all;
    }

    internal static LiveWallpaper? Parse(string? key)
    {
        if (key is null || !key.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        var parts = key[Prefix.Length..].Split(':');
        var b = Builtin.FirstOrDefault(x => x.Pattern == parts[0]);
        if (b.Pattern is null) return null;
        if (parts.Length == 1) return new LiveWallpaper { Key = key, Name = b.Name, Pattern = b.Pattern, Colour1 = b.Colour1, Colour2 = b.Colour2, Size = 32 };
        if (parts.Length != 4 || Hex(parts[1]) != parts[1] || Hex(parts[2]) != parts[2]
            || !int.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out var size) || size is < 8 or > 96) return null;
        return new LiveWallpaper { Key = key, Name = b.Name, Pattern = b.Pattern, Colour1 = parts[1], Colour2 = parts[2], Size = size };
    }

    // "#abc", "#aabbcc" (the # optional) as six lower-case digits; null otherwise.
    static string? Hex(string colour)
    {
        var digits = colour.Trim().TrimStart('#').ToLowerInvariant();
        if (!digits.All(Uri.IsHexDigit)) return null;
        return digits.Length switch
        {
            3 => string.Concat(digits.Select(c => $"{c}{c}")),
            6 => digits,
            _ => null,
        };
    }

    /// <summary>How far the pattern repeats, in pixels across and down: the wallpaper moves by this much and starts over.</summary>
    internal static (int X, int Y) Period(LiveWallpaper wallpaper, float scale)
    {
        var p = Cell(wallpaper, scale);
        return wallpaper.Pattern == "waves" ? (4 * p, p) : (p, p);
    }

    static int Cell(LiveWallpaper wallpaper, float scale) => Math.Max(4, (int)MathF.Round(wallpaper.Size * scale));

    /// <summary>Draws a live wallpaper, width × height pixels, its cells at the given scale.</summary>
    internal static Pixels Draw(LiveWallpaper wallpaper, int width, int height, float scale)
    {
        var coverage = Coverage(wallpaper.Pattern, Cell(wallpaper, scale));
        var a = Convert.FromHexString(wallpaper.Colour1);
        var b = Convert.FromHexString(wallpaper.Colour2);
        var bgra = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var t = coverage(x, y);
                var i = (y * width + x) * 4;
                bgra[i] = (byte)(a[2] + (b[2] - a[2]) * t);
                bgra[i + 1] = (byte)(a[1] + (b[1] - a[1]) * t);
                bgra[i + 2] = (byte)(a[0] + (b[0] - a[0]) * t);
                bgra[i + 3] = 255;
            }
        return new Pixels(width, height, bgra);
    }

    // How much of the second colour a pixel takes, 0 to 1, edges softened over a pixel; p is the cell in pixels.
    static Func<int, int, float> Coverage(string pattern, int p)
    {
        var line = Math.Max(1, p / 16);
        return pattern switch
        {
            "dots" => (x, y) =>
            {
                float dx = x % p + 0.5f - p / 2f, dy = y % p + 0.5f - p / 2f;
                return Math.Clamp(p * 0.18f + 0.5f - MathF.Sqrt(dx * dx + dy * dy), 0, 1);
            },
            "grid" => (x, y) => x % p < line || y % p < line ? 1 : 0,
            "stripes" => (x, y) => Math.Clamp(p / 4f + 0.5f - MathF.Abs((x + y) % p - p / 4f), 0, 1),
            _ => (x, y) =>      // waves: a band an eighth of a cell thick, swinging over four cells
            {
                var v = ((y - MathF.Sin(2 * MathF.PI * x / (4 * p)) * p / 4) % p + p) % p;
                return Math.Clamp(p / 8f + 0.5f - MathF.Abs(v - p / 2f), 0, 1);
            },
        };
    }
}

/// <summary>A live wallpaper: its key, its name, and the pattern, colours (six hex digits) and cell size it is drawn with.</summary>
public class LiveWallpaper
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public string Pattern { get; set; } = "";
    public string Colour1 { get; set; } = "";
    public string Colour2 { get; set; } = "";
    public int Size { get; set; } = 32;
}
