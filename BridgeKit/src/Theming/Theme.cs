using System.Text.Json;
using Bridge.Kit.Storage;
using Bridge.Kit.Wallpaper;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Bridge.Kit.Theming;

/// <summary>
/// The two accent colours: a static look's own, else two learned from the wallpaper picture, remembered per
/// picture in colours.json in Bridge's data folder.
/// </summary>
public static class Theme
{
    /// <summary>Bridge's own accents, for a picture with nothing learned from it (yet).</summary>
    private const string Accent = "#5b8cff", Accent2 = "#b06bff";
    /// <summary>Pictures are read this many pixels square: enough for their colours.</summary>
    private const uint Side = 48;
    private static readonly object Gate = new();
    private static readonly HashSet<string> Learning = new(StringComparer.OrdinalIgnoreCase);
    private static Dictionary<string, Learned>? _learned;

    private static string CacheFile => Path.Combine(Paths.Root, "colours.json");

    public static (string, string) Colours(IWallpaperSettings settings, string? source)
    {
        // A static look ("manual" counts the same) has its own accent, and a second turned from it.
        if (settings.Extra.TryGetValue("theme", out var look) && look.ValueKind == JsonValueKind.String
            && look.GetString() is "static" or "manual"
            && settings.Extra.TryGetValue("accent", out var a) && a.ValueKind == JsonValueKind.String && ThemeColours.IsHex(a.GetString()))
        {
            var own = a.GetString()!.ToLowerInvariant();
            return (own, ThemeColours.Turn(own));
        }
        lock (Gate)
            return source is not null && Cache().TryGetValue(source, out var c) ? (c.Accent, c.Accent2) : (Accent, Accent2);
    }

    /// <summary>Learns the picture's colours off the window's thread, unless they are known for it as it is now;
    /// <paramref name="learned"/> is called once they are known, at once when there is nothing to learn (a live
    /// wallpaper, a picture already known).</summary>
    public static void Learn(string? path, Action learned)
    {
        if (path is null || !File.Exists(path)) { learned(); return; }
        var stamp = File.GetLastWriteTimeUtc(path).Ticks;
        lock (Gate)
        {
            if (Cache().TryGetValue(path, out var known) && known.Stamp == stamp || !Learning.Add(path)) { learned(); return; }
        }
        _ = Task.Run(async () =>
        {
            try
            {
                var (accent, accent2) = Pick(await Pixels(path));
                lock (Gate)
                {
                    var cache = Cache();
                    cache[path] = new Learned(accent, accent2, stamp);
                    if (cache.Count > 200) cache.Remove(cache.Keys.First(k => k != path));    // kept small: another picture is forgotten
                    AtomicFile.Write(CacheFile, cache);
                }
            }
            catch (Exception ex)    // a picture the decoders can't read (a video, a damaged file) keeps Bridge's colours
            {
                Log.Warn($"colours: {Path.GetFileName(path)} couldn't be read: {ex.Message}");
            }
            finally
            {
                lock (Gate) Learning.Remove(path);
            }
            learned();
        });
    }

    /// <summary>
    /// Two accents from Bgra8 pixels: the average of the most colourful hue (in twelve 30° bins, each pixel
    /// weighed by its chroma), and of the strongest hue at least 60° from it, else the first turned 40°;
    /// Bridge's own for a grey picture. Both are made bright enough to read on dark glass.
    /// </summary>
    internal static (string, string) Pick(byte[] bgra)
    {
        var weight = new double[12];
        var sum = new double[12, 3];
        for (var i = 0; i + 3 < bgra.Length; i += 4)
        {
            double b = bgra[i] / 255.0, g = bgra[i + 1] / 255.0, r = bgra[i + 2] / 255.0;
            var chroma = Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b));
            if (chroma < 0.1) continue;
            var bin = (int)(ThemeColours.Hsl(r, g, b).H / 30) % 12;
            weight[bin] += chroma;
            sum[bin, 0] += r * chroma; sum[bin, 1] += g * chroma; sum[bin, 2] += b * chroma;
        }
        var first = Array.IndexOf(weight, weight.Max());
        if (weight[first] < 0.02 * bgra.Length / 4) return (Accent, Accent2);
        var second = Enumerable.Range(0, 12).Where(k => Math.Min((k - first + 12) % 12, (first - k + 12) % 12) >= 2 && weight[k] > 0)
            .OrderByDescending(k => weight[k]).DefaultIfEmpty(-1).First();
        var accent = Readable(first);
        return (accent, second < 0 ? ThemeColours.Turn(accent) : Readable(second));

        string Readable(int k)
        {
            var (h, s, l) = ThemeColours.Hsl(sum[k, 0] / weight[k], sum[k, 1] / weight[k], sum[k, 2] / weight[k]);
            return ThemeColours.FromHsl(h, Math.Max(s, 0.5), Math.Clamp(l, 0.55, 0.7));
        }
    }

    private static async Task<byte[]> Pixels(string path)
    {
        using var stream = await FileRandomAccessStream.OpenAsync(path, FileAccessMode.Read);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        var pixels = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
            new BitmapTransform { ScaledWidth = Side, ScaledHeight = Side, InterpolationMode = BitmapInterpolationMode.Fant },
            ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
        return pixels.DetachPixelData();
    }

    private static Dictionary<string, Learned> Cache()
    {
        if (_learned is not null) return _learned;
        try { _learned = JsonSerializer.Deserialize<Dictionary<string, Learned>>(File.ReadAllText(CacheFile), AtomicFile.Json); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        return _learned ??= new();
    }

    private sealed record Learned(string Accent, string Accent2, long Stamp);
}
