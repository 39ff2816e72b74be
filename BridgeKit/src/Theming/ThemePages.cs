using System.Text.Json;
using System.Text.Json.Nodes;
using Bridge.Kit.Storage;

namespace Bridge.Kit.Theming;

/// <summary>What Bridge's pages do with the shared theme: hear it change, reset it, follow it or not, and ask
/// the themes add-on for its page.</summary>
public static class ThemePages
{
    private static readonly object Gate = new();
    private static Action? _changed;
    private static SynchronizationContext? _context;
    private static FileSystemWatcher? _watcher;
    private static Timer? _later;

    /// <summary>
    /// A file of the shared theme changed on disk (the record, a theme, who follows, the owner, a handover).
    /// Raised once for a burst of changes, on the thread that subscribed first when it has a context.
    /// </summary>
    public static event Action? Changed
    {
        add
        {
            lock (Gate)
            {
                _changed += value;
                _context ??= SynchronizationContext.Current;
                if (_watcher is null) Watch();
            }
        }
        remove { lock (Gate) _changed -= value; }
    }

    /// <summary>The theme goes back to the default: the dynamic look, no theme, and no switch waiting.</summary>
    public static void Reset()
    {
        var folder = ThemeStore.Folder;
        try
        {
            Directory.CreateDirectory(folder);
            ThemeRecovery.Keep(folder);
            ThemeStore.Update(folder, s => s with { Look = "dynamic", Theme = "" });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("themes: the theme couldn't be reset: " + ex.Message);
        }
    }

    /// <summary>Whether Bridge's pages (no package) or one add-on's follow the shared theme.</summary>
    public static void SetFollow(string? packageId, bool follow)
    {
        var folder = ThemeStore.Folder;
        var file = Path.Combine(folder, ThemeStore.FollowFile);
        try
        {
            var all = ThemeStore.Json(file) is { ValueKind: JsonValueKind.Object } o ? JsonObject.Create(o)! : new JsonObject();
            all[packageId ?? "bridge"] = follow;
            ThemeStore.Write(file, all.ToJsonString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("themes: who follows the theme couldn't be shared: " + ex.Message);
        }
    }

    /// <summary>Asks the themes add-on to show its page, or the named part of it: it watches the folder's open.json.</summary>
    public static void Open(string? part)
    {
        try
        {
            ThemeStore.Write(Path.Combine(ThemeStore.Folder, "open.json"), new JsonObject { ["part"] = part ?? "", ["at"] = DateTime.UtcNow }.ToJsonString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("themes: the themes page couldn't be asked for: " + ex.Message);
        }
    }

    private static void Watch()
    {
        var folder = ThemeStore.Folder;
        try
        {
            Directory.CreateDirectory(folder);
            // Bridge's own files don't count: only what the add-on (or a switch) changes does.
            var own = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ThemeStore.HomeWallpaper(folder), Path.Combine(folder, "accents.json"),
                Path.Combine(folder, "recovery.json"), Path.Combine(folder, "open.json"),
            };
            _later = new Timer(_ => Raise());
            _watcher = new FileSystemWatcher(folder)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
            };
            FileSystemEventHandler seen = (_, e) =>
            {
                if (!own.Contains(e.FullPath) && !e.FullPath.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                    _later.Change(200, Timeout.Infinite);
            };
            _watcher.Changed += seen;
            _watcher.Created += seen;
            _watcher.Deleted += seen;
            _watcher.Renamed += (s, e) => seen(s, e);
            _watcher.Error += (_, _) => _later.Change(200, Timeout.Infinite);    // events were lost: read everything again
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Log.Warn("themes: the theme folder can't be watched: " + ex.Message);
        }
    }

    private static void Raise()
    {
        if (_context is { } context) context.Post(_ => _changed?.Invoke(), null);
        else _changed?.Invoke();
    }
}
