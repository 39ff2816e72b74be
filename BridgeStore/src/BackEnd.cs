#nullable enable
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;
using Bridge.Store.Contracts;

namespace Bridge.Store;

/// <summary>The Store's back end; updating everything leaves Bridge Apps itself out.
/// <para>
/// It lists the catalog and leaves the one thing it can't do: writing the apps down. Installing
/// and updating are the updater's, in its own process, because an update can close the app that's
/// doing it. Opening one starts the executable its manifest names. Bridge itself is left out of
/// the list, so no update of its comes through here.
/// </para>
/// <para>
/// State is a snapshot: the catalog, or the bundled one, and each package's update as it was when
/// last checked, lost when Bridge closes. A note goes out when a listing or a check finishes and is
/// never taken back, because the channel doesn't know when the surface that shows it closes.
/// </para>
/// </summary>
internal sealed class BackEnd : IBackEnd, IDisposable
{
    const string Self = "bridge-apps";

    readonly object _lock = new object();
    readonly IDisposable _watch;
    IReadOnlyList<Entry> _catalog = Catalog.Bundled();
    bool _bundled = true;
    string? _checked, _error;
    // What each installed package's own feed says about its next version, as last asked. Read by
    // State, and emptied and refilled under the lock once Refresh's asks are back.
    readonly Dictionary<string, string> _ready = new();
    // What's being installed or updated now, and as what percentage, kept apart so a card can be
    // busy before its download reports any percentage.
    readonly Dictionary<string, string> _busy = new();
    readonly Dictionary<string, int> _percent = new();

    /// <summary>Notices out: a listing, an ask, a percentage, an install finishing somewhere else.</summary>
    public event Action<string, object?>? Notify;

    public BackEnd()
    {
        // Any change to the installed packages, including one made by the updater's own process,
        // is told to the surface.
        _watch = PackageList.Watch(Changed);
        // Not awaited: the constructor can't wait, and until the fetch ends the bundled catalog is
        // what State lists.
        _ = Quietly(ReadCatalog());
    }

    // None of these can be awaited at the call that starts them, and a failure must be written down.
    static async Task Quietly(Task work)
    {
        try { await work; }
        catch (Exception found) { Log.Warn("store: " + found.Message); }
    }

    async Task ReadCatalog()
    {
        var fetched = await Catalog.Fetch();
        // Null means the fetch didn't give a catalog; the bundled one stays and Bundled stays
        // true.
        if (fetched is null) return;

        // Catalog and flag change together, so State never shows a fetched catalog marked bundled.
        lock (_lock) { _catalog = fetched; _bundled = false; }
        Changed();
    }

    // A notice has no way back, so a surface that closes without hearing it can't deadlock anything.
    void Changed() => Notify?.Invoke(Methods.StoreChanged, State());

    /// <summary>
    /// What it asks above what this Bridge is, or null when nothing is asked at all.
    /// </summary>
    internal static string? Newer(string? needs)
    {
        if (needs is null || !Version.TryParse(needs, out var asked)) return null;
        // Only a version above 2.0 counts as asking for more: "2.0" and "1.9" give null, "2.1" and
        // "3.0" give the string back. A value that doesn't parse gives null too.
        return asked.Major > 2 || (asked.Major == 2 && asked.Minor > 0) ? needs : null;
    }

    /// <summary>The Bridge version an installed package asked above this one with, or null.</summary>
    static string? NeedsOf(InstalledPackage p)
    {
        if (p.Manifest is null || p.Problem is null) return null;
        var needs = Manifests.KitProblem(p.Manifest);
        const string Lead = "it needs Bridge Kit ";
        // Taken from the Kit range, not from the problem text: the first word with its two leading
        // characters cut, so ">=2.3 <3" gives "2.3". It is read only when KitProblem's text opens
        // with the lead.
        return needs is not null && needs.StartsWith(Lead, StringComparison.Ordinal)
            ? p.Manifest.Kit.Split(' ')[0][2..]
            : null;
    }

    StoreState State()
    {
        // Bridge itself is the updater's own concern, and is left out by its id and by its kind.
        var installed = PackageList.All()
            .Where(p => p.Id != "bridge" && p.Manifest?.Kind != "bridge")
            .ToDictionary(p => p.Id);

        // The version its feed last offered, when that is above the one installed.
        string? UpdateOf(InstalledPackage p) =>
            _ready.TryGetValue(p.Id, out var ready)
            && Version.TryParse(ready, out var next)
            && Version.TryParse(p.Version, out var now)
            && next > now
                ? ready
                : null;

        lock (_lock)
        {
            var rows = _catalog.Select(e =>
            {
                // p stays null when the entry isn't installed, and Installed and Update are then
                // null.
                installed.TryGetValue(e.Id, out var p);
                return new StorePackage
                {
                    Id = e.Id,
                    Name = e.Name,
                    ShortName = e.ShortName,
                    Kind = e.Kind,
                    Publisher = e.Publisher,
                    ByBridge = e.ByBridge,
                    Icon = e.Icon,
                    Summary = e.Summary,
                    Description = e.Description,
                    Adds = e.Adds.Select(a => new StoreLine { Icon = a.Icon, Text = a.Text }).ToList(),
                    Permissions = e.Permissions.ToList(),
                    Mobile = e.Mobile,
                    Featured = e.Featured,
                    Listed = true,
                    Installed = p?.Version,
                    Update = p is null ? null : UpdateOf(p),
                    // The same test install applies, so the card and the refusal never disagree.
                    NeedsBridge = (p is null ? null : NeedsOf(p)) ?? Newer(e.Needs),
                    Busy = _busy.GetValueOrDefault(e.Id),
                    Percent = _percent.TryGetValue(e.Id, out var percent) ? percent : null,
                    // canOpen lives here so both hosts render the same buttons.
                    CanOpen = p is { Usable: true, Manifest.Kind: "app", Manifest.Exe: not null },
                };
            }).ToList();

            // Installed packages the catalog doesn't list follow the listed ones, sorted by name
            // regardless of case, and are marked unlisted.
            foreach (var p in installed.Values.Where(p => _catalog.All(e => e.Id != p.Id)).OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
                rows.Add(new StorePackage
                {
                    Id = p.Id,
                    Name = p.Name,
                    ShortName = p.Manifest?.ShortName,
                    Kind = p.Manifest?.Kind == "addon" ? "addon" : "app",
                    Publisher = p.Manifest?.Publisher?.Name,
                    ByBridge = p.Manifest?.Publisher?.Key == "ed25519:a4adcc483c086621a24d4bc04e016cfbbbed94ad352b328081741d7bfcf6138d",
                    Permissions = p.Manifest?.Permissions?.ToList(),
                    Listed = false,
                    Installed = p.Version,
                    Update = UpdateOf(p),
                    NeedsBridge = NeedsOf(p),
                    Busy = _busy.GetValueOrDefault(p.Id),
                    Percent = _percent.TryGetValue(p.Id, out var percent) ? percent : null,
                    // canOpen lives here so both hosts render the same buttons.
                    CanOpen = p is { Usable: true, Manifest.Kind: "app", Manifest.Exe: not null },

                    Icon = (p.Manifest?.Contributes?.Tab
                            ?? p.Manifest?.Contributes?.Icon
                            ?? p.Manifest?.Contributes?.Flyout)?.Icon,
                });

            return new StoreState { Packages = rows, Checked = _checked, Bundled = _bundled, Error = _error };
        }
    }

    // Asks each installed package's own feed whether it has a new version, and says which, so the
    // list and the update-all button say it. Nothing downloads here. What's asked is what it
    // declared: a feed that isn't reachable reads as nothing to do, unless every feed failed.
    async Task<StoreState> Refresh()
    {
        await ReadCatalog();

        // Only usable packages that name a feed are asked; asked and results stay in the same
        // order, so results[i] belongs to asked[i].
        var asked = PackageList.All().Where(p => p.Usable && p.Id != "bridge" && p.Manifest!.Updates?.Feed is not null).ToList();
        // A read allowed to fail somewhere can't fail everything.
        var results = await Task.WhenAll(asked.Select(Updater.Check));

        lock (_lock)
        {
            // Emptied before refilling, so a package whose feed no longer offers anything loses
            // its update.
            _ready.Clear();
            for (var i = 0; i < asked.Count; i++)
                if (results[i] is { Available: true, Version: { } have })
                    _ready[asked[i].Id] = have;
            // Round-trip UTC, so either host can parse it as an exact time.
            _checked = DateTime.UtcNow.ToString("o");
            // An error is kept only when every asked feed failed, and it is the first one's. With
            // no feed asked at all, there is none.
            _error = asked.Count > 0 && results.All(s => s.Error is not null) ? results[0].Error : null;
        }

        Changed();
        return State();
    }

    static StoreResult No(string why) => new() { Ok = false, Error = why };

    // Gets id from its feed and hands the installer over, with busy saying which is doing what.
    async Task<StoreResult> Run(string id, string doing, InstalledPackage from, bool reopen)
    {
        // Check and claim together, so two calls can't both start the same download. Held only around
        // the check and the mark, never across the await or the notify that can take the surface's lock.
        lock (_lock) { if (_busy.ContainsKey(id)) return No("It is already being installed."); _busy[id] = doing; }
        Changed();

        // Each change of percentage is told, so the card can show it.
        var (path, version, error) = await Updater.Fetch(from, percent =>
        {
            // The percentage is written under the lock because State reads it from other threads,
            // and Changed runs outside it.
            lock (_lock) { _percent[id] = percent; }
            Changed();
        });
        
        // However the download ended, its percentage goes.
        lock (_lock) { _percent.Remove(id); }

        // The claim is released on failure, so the package can be tried again.
        if (path is null) { lock (_lock) { _busy.Remove(id); } Changed(); return No(error ?? "That didn't work. Try again."); }

        Log.Info($"store: {doing} {id} {version}");
        // The surface may be closed before the installer ends, and this must not throw into a
        // surface that isn't there any more.
        _ = Updater.Run(path, reopen).ContinueWith(done =>
        {
            // -1 is written when the installer's task faulted or was cancelled, so the log line
            // never throws.
            Log.Info($"store: {id}'s installer ended ({(done.IsCompletedSuccessfully ? done.Result : -1)})");
            // The feed's offer is dropped as well whether the installer succeeded or not; the next
            // Refresh asks again.
            lock (_lock) { _busy.Remove(id); _ready.Remove(id); }
            Changed();
        });

        // The answer says the installer started; its end is told as a notice.
        return new StoreResult { Ok = true };
    }
    Task<StoreResult> Install(string id)
    {
        Entry? from;
        lock (_lock) from = _catalog.FirstOrDefault(e => e.Id == id);
        if (from is null) return Task.FromResult(No("The Store doesn't have that."));
        // Checked against the installed list, not the catalog, so a package installed from
        // elsewhere can't be installed twice.
        if (PackageList.Find(id) is not null) return Task.FromResult(No("It is already installed."));
        // Refused before the download, which is the whole of why needs exists: a copy that starts
        // and then doesn't do what it said is a bug report, and this isn't.
        if (Newer(from.Needs) is { } needs)
            return Task.FromResult(No("It needs Bridge " + needs + ". Update Bridge first."));

        var start = new PackageManifest
        {
            Id = from.Id,
            Name = from.Name,
            Kind = from.Kind,
            Version = "0.0.0",
            // .0 so any Bridge build of the kit the app was written against will do.
            Kit = ">=2.0 <3",
            Publisher = new() { Name = from.Publisher, Key = from.Key },
            Updates = new() { Feed = from.Feed },
        };
        // A stand-in for the package that isn't there yet, carrying what the download needs.
        var placeholder = new InstalledPackage(from.Id, "", "0.0.0", "", start, null);
        // The placeholder manifest carries the catalog's feed and key, so the fetch can check the
        // download against the publisher the catalog names.
        return Run(id, "installing", placeholder, false);
    }

    Task<StoreResult> Update(string id)
    {
        var p = PackageList.Find(id);
        if (p is not { Usable: true } || p.Manifest!.Updates?.Feed is null)
            return Task.FromResult(No("That isn't installed, or it names nowhere to update from."));

        return Run(id, "updating", p, false);
    }

    async Task<StoreResult> UpdateAll()
    {
        List<string> ids;
        // The ids are copied under the lock; each Update then runs one after another, so only one
        // download is going at a time.
        lock (_lock) ids = _ready.Keys.Where(id => id != Self).OrderBy(x => x, StringComparer.Ordinal).ToList();
        if (ids.Count == 0) return No("Everything is up to date.");

        string? first = null;
        foreach (var id in ids)
        {
            var result = await Update(id);
            // The first failure is kept and the rest go on, so one package that can't update
            // doesn't stop the others.
            if (!result.Ok) first ??= result.Error;
        }

        return first is null ? new() { Ok = true } : No(first);
    }

    // Starts the app's own executable, as its manifest names it, in the app's folder.
    static StoreResult Open(string id)
    {
        var p = PackageList.Find(id);
        if (p is not { Usable: true, Manifest.Kind: "app" } || p.Manifest.Exe is not { } exe)
            return No("That app isn't installed.");

        try
        {
            // The executable is taken as a path inside the app's folder, and the folder is also
            // its working directory.
            var started = new ProcessStartInfo(Path.Combine(p.Folder, exe))
            {
                UseShellExecute = false,
                WorkingDirectory = p.Folder,
            };
            // The started process is only let go, not waited on; a null from Start is allowed.
            Process.Start(started)?.Dispose();
            return new() { Ok = true };
        }
        catch (Exception found) when (found is Win32Exception or InvalidOperationException or IOException)
        {
            Log.Warn($"store: {id} didn't open: {found.Message}");
            return No("It didn't open. Try again.");
        }
    }

    static string IdOf(JsonElement? param)
    {
        var id = param is { ValueKind: JsonValueKind.Object }
            ? JsonSerializer.Deserialize<StorePackageId>(param.Value, Rpc.Json)?.Id
            : null;
        // An id that is missing, empty or longer than 48 characters is refused before any lookup.
        return id is { Length: > 0 and <= 48 } ? id : throw new Plain("That couldn't be read. Try again.");
    }

    // Back ends don't use .Result to get tasks.
    public async Task<object?> Call(string method, JsonElement? param) => method switch
    {
        Methods.StoreGet => State(),
        Methods.StoreRefresh => await Refresh(),
        Methods.StoreInstall => await Install(IdOf(param)),
        Methods.StoreUpdate => await Update(IdOf(param)),
        Methods.StoreUpdateAll => await UpdateAll(),
        Methods.StoreOpen => Open(IdOf(param)),
        _ => throw new Plain("That isn't something Bridge Apps does."),
    };

    /// <summary>
    /// Stops the package-list watch; the catalog fetch and any installer already running aren't
    /// cancelled.
    /// </summary>
    public void Dispose() => _watch.Dispose();
}
