using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Bridge.Kit.Storage;

namespace Bridge.Kit.Wallpaper;

/// <summary>
/// The wallpapers to choose from: Bridge's live ones and the pictures and videos in the user's wallpaper folder
/// (<see cref="Paths.WallpaperFolder"/>), and the schedule that changes the wallpaper by itself.
/// </summary>
public class Wallpapers
{
    // What Windows' own decoders (WIC, with the WebP extension Windows ships) and Media Foundation show.
    static readonly string[] Pictures = [".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".jxr", ".webp"];
    static readonly string[] Videos = [".mp4", ".m4v", ".mov", ".wmv", ".webm", ".mkv"];

    /// <summary>The kinds of file Bridge shows as a wallpaper: extensions in lower case, with the dot.</summary>
    public static IReadOnlySet<string> Kinds { get; } = Pictures.Concat(Videos).ToHashSet();

    internal static bool IsVideo(string path) => Videos.Contains(Path.GetExtension(path).ToLowerInvariant());

    readonly Func<IWallpaperSettings> _settings;
    readonly Action<string, bool> _use;
    readonly Dictionary<string, (DateTime At, string? Picture)> _pictures = [];
    readonly Timer _settle;
    FileSystemWatcher? _watcher;
    Timer? _timer;

    /// <summary>Takes the settings and what puts a wallpaper up (path, fade); the schedule starts as the settings say.</summary>
    public Wallpapers(Func<IWallpaperSettings> settings, Action<string, bool> use)
    {
        _settings = settings;
        _use = use;
        _settle = new Timer(_ => Changed?.Invoke());
        Watch();
        Schedule();
    }

    /// <summary>The wallpaper folder's files changed (raised once they settle).</summary>
    public event Action? Changed;

    /// <summary>A live wallpaper in the list has no picture yet.</summary>
    public event Action<LiveWallpaper>? MissingThumbs;

    /// <summary>Every wallpaper to choose from, the given one marked: the live ones first, then the folder's by name.</summary>
    public async Task<object> List(string? current)
    {
        Watch();
        var items = new List<WallpaperItem>();
        foreach (var live in LiveWallpapers.All(current))
        {
            var thumb = LiveWallpapers.ThumbPath(live);
            string? picture = null;
            if (File.Exists(thumb)) picture = "data:image/png;base64," + Convert.ToBase64String(await File.ReadAllBytesAsync(thumb));
            else MissingThumbs?.Invoke(live);
            items.Add(new WallpaperItem { Path = live.Key, Name = live.Name, Kind = "live", Current = live.Key == current, Picture = picture });
        }
        var files = Files().ToList();
        var pictures = await Task.WhenAll(files.Select(Picture));
        for (var i = 0; i < files.Count; i++)
            items.Add(new WallpaperItem
            {
                Path = files[i],
                Name = Path.GetFileNameWithoutExtension(files[i]),
                Kind = IsVideo(files[i]) ? "video" : "picture",
                Current = string.Equals(files[i], current, StringComparison.OrdinalIgnoreCase),
                Picture = pictures[i],
            });
        return new WallpaperList { Folder = Paths.WallpaperFolder, Items = items };
    }

    /// <summary>
    /// Starts, changes or stops the schedule as the settings say: wallpaperAuto turns it on, wallpaperEvery is the
    /// minutes between changes (30 when unset), and wallpaperOrder "random" picks at random, else the folder's order.
    /// </summary>
    public void Schedule()
    {
        var s = _settings();
        _timer?.Dispose();
        _timer = null;
        if (!s.Flag("wallpaperAuto", false)) return;
        var every = TimeSpan.FromMinutes(Minutes(s));
        var random = s.Extra.TryGetValue("wallpaperOrder", out var order) && order.ValueKind == JsonValueKind.String && order.GetString() == "random";
        _timer = new Timer(_ =>
        {
            if (Next(Files().ToList(), _settings().Wallpaper, random, Random.Shared) is { } next) _use(next, true);
        }, null, every, every);
    }

    /// <summary>The wallpaper after the current one: the next file by name (the first after the last), or any other at
    /// random; null when there is nothing else to change to.</summary>
    internal static string? Next(IReadOnlyList<string> files, string? current, bool random, Random rng)
    {
        var others = files.Where(f => !string.Equals(f, current, StringComparison.OrdinalIgnoreCase)).ToList();
        if (others.Count == 0) return null;
        if (random) return others[rng.Next(others.Count)];
        var at = files.ToList().FindIndex(f => string.Equals(f, current, StringComparison.OrdinalIgnoreCase));
        return files[(at + 1) % files.Count];
    }

    static double Minutes(IWallpaperSettings s) =>
        s.Extra.TryGetValue("wallpaperEvery", out var e)
        && (e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out var m)
            || e.ValueKind == JsonValueKind.String && double.TryParse(e.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out m))
        && m >= 1 ? m : 30;

    static IEnumerable<string> Files() => Directory.Exists(Paths.WallpaperFolder)
        ? Directory.EnumerateFiles(Paths.WallpaperFolder).Where(f => Kinds.Contains(Path.GetExtension(f).ToLowerInvariant())).Order(StringComparer.OrdinalIgnoreCase)
        : [];

    /// <summary>Makes a file's picture for the list (Windows' decoders; the tests, which run without them, set their own).</summary>
    internal static Func<string, Task<string>> Thumb = WallpaperImage.Thumb;

    // A file's small picture, made once for each version of the file.
    async Task<string?> Picture(string file)
    {
        var at = File.GetLastWriteTimeUtc(file);
        lock (_pictures) if (_pictures.TryGetValue(file, out var known) && known.At == at) return known.Picture;
        string? picture;
        try { picture = await Thumb(file); }
        catch (Exception) { picture = null; }      // a file Windows can't decode is listed without a picture
        lock (_pictures) _pictures[file] = (at, picture);
        return picture;
    }

    // The folder is watched once it exists; a burst of changes (a copy in progress) is told once.
    void Watch()
    {
        if (_watcher is not null || !Directory.Exists(Paths.WallpaperFolder)) return;
        _watcher = new FileSystemWatcher(Paths.WallpaperFolder) { NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite };
        _watcher.Created += (_, _) => _settle.Change(500, Timeout.Infinite);
        _watcher.Deleted += (_, _) => _settle.Change(500, Timeout.Infinite);
        _watcher.Changed += (_, _) => _settle.Change(500, Timeout.Infinite);
        _watcher.Renamed += (_, _) => _settle.Change(500, Timeout.Infinite);
        _watcher.EnableRaisingEvents = true;
    }
}

/// <summary>What wallpaper.list answers.</summary>
internal sealed class WallpaperList
{
    [JsonPropertyName("folder")] public string Folder { get; set; } = "";
    [JsonPropertyName("items")] public List<WallpaperItem> Items { get; set; } = [];
}

/// <summary>One wallpaper to choose from.</summary>
internal sealed class WallpaperItem
{
    /// <summary>A file's path or a live wallpaper's key: what wallpaper.set takes.</summary>
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    /// <summary>"picture", "video" or "live".</summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("current")] public bool Current { get; set; }
    /// <summary>A small picture of it as a data address; null while there is none.</summary>
    [JsonPropertyName("picture")] public string? Picture { get; set; }
}
