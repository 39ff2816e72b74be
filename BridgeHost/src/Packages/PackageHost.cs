/*
 * Keeps the list of add-ons in _packages and puts almost every request through Shown. Load
 * rebuilds that list from the installed list, the development folders and the bundled store
 * folder. Shown turns away add-ons that are hidden, still new, updating or being removed. Start
 * wires the RPC handlers for shells and pages, then starts the hand-over host, the four-minute
 * pass timer and the back ends of background add-ons. Back ends are reached through one
 * BackEndLink per add-on: LinkFor creates it, EnsureLinked starts it, and its progress is kept in
 * _state and broadcast to every shell. Pages are View entries composited into a screen's shell
 * visuals, and panels are Fly entries embedded in desktop surfaces. Both reach their add-on as RPC
 * peers, and callbacks from timers, processes and links are queued onto _ui before they touch the
 * shared collections.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Bridge.Host.Contracts;
using Bridge.Host.Storage;
using Bridge.Kit.Ipc;
using Bridge.Kit.Input;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;
using Bridge.Kit.Web;
using Microsoft.Web.WebView2.Core;
using Windows.System;
using Windows.UI.Composition;

namespace Bridge.Host.Packages;

/// <summary>
/// Runs the add-ons: finds them (installed, in development folders, and the
/// bundled store), starts their back-end programs, shows their pages, panels
/// and overlays as WebView2 views over the glass, and answers the shell's
/// packages.* calls about them.
/// </summary>
sealed class PackageHost : IDisposable
{
    /// <summary>
    /// The RPC hub: shell handlers are registered on it, page peers are attached through it, and
    /// back-end and phone calls are routed by it.
    /// </summary>
    readonly Rpc _rpc;
    readonly Settings _settings;
    readonly DispatcherQueue _ui;
    /// <summary>
    /// Asked afresh on each use, so All always reaches the screens that exist at that moment.
    /// </summary>
    readonly Func<IReadOnlyList<Screen>> _screens;
    /// <summary>
    /// Maps a shell peer to its screen; handlers for layout and tools do nothing when this returns
    /// null.
    /// </summary>
    readonly Func<Peer, Screen?> _shellScreen;
    /// <summary>
    /// Builds the host.env payload for a screen. It is sent to a page when the page reports ready
    /// and again from EnvChanged.
    /// </summary>
    readonly Func<Screen, Env> _env;
    // Called whenever the glass over a screen changes.
    readonly Action<Screen> _glassChanged;
    // The user's development folders: add-ons run from there in place of an installed copy.
    readonly IReadOnlyList<string> _devFolders;
    /// <summary>
    /// Created in Start; it answers programs launched outside Bridge through Asked.
    /// </summary>
    HandOver.Host? _handOver;
    /// <summary>
    /// Resends each add-on's vouched files to its ready pages every four minutes, starting four
    /// minutes after Start.
    /// </summary>
    Timer? _passes;
    /// <summary>
    /// Id of the bundled store add-on. Hidden filters it out, FreshNow skips it, Removable refuses
    /// it and CheckAll leaves it out of update checks.
    /// </summary>
    internal const string Store = "bridge-apps";
    /// <summary>
    /// When true, add-ons found in development folders are also offered as new; otherwise only
    /// installed ones are.
    /// </summary>
    public bool AskAboutDevFolders;
    IDisposable? _watch;
    /// <summary>
    /// Id of the only add-on that may act as the mobile host (see IsMobileHost).
    /// </summary>
    const string MobileId = "bridge-mobile";
    /// <summary>
    /// Milliseconds MakeReady waits for a back end to link before it reports that the program
    /// didn't start.
    /// </summary>
    internal const int ReadyTime = 12000;

    /// <summary>
    /// Every add-on found, sorted by id and replaced whole by Load. The entry with id bridge, and
    /// any package of kind bridge, are excluded.
    /// </summary>
    List<InstalledPackage> _packages = [];
    /// <summary>
    /// Id → program path, only for usable add-ons that are shown and already accepted. It is the
    /// lookup the hand-over host is given, and it is cleared and refilled on each Load.
    /// </summary>
    readonly ConcurrentDictionary<string, string> _exes = new();
    /// <summary>
    /// At most one link per id: LinkFor adds it, and Drop and Dispose dispose it.
    /// </summary>
    readonly Dictionary<string, BackEndLink> _links = [];
    readonly Dictionary<string, string> _state = [];  // id → stopped / starting / ready
    readonly List<View> _views = [];                  // its pages, panels and overlays, over the glass
    readonly HashSet<string> _presence = [];          // add-ons with a presence active
    // Files an add-on is allowed to use, by add-on.
    readonly Dictionary<string, List<string>> _vouched = [];
    // An open request for an add-on whose page isn't ready yet — kept till it is.
    readonly Dictionary<string, AppOpened> _toOpen = new();
    /// <summary>
    /// Panels embedded in desktop surfaces; Embed keeps at most one per screen and surface.
    /// </summary>
    readonly List<Fly> _flys = [];
    readonly HashSet<string> _updating = [];          // being reinstalled by Bridge
    readonly HashSet<string> _fetching = [];          // an update's installer being downloaded
    HashSet<string> _fresh = [];                      // new add-ons the user hasn't accepted or left out yet
    // The versions available for each add-on, from the last update check.
    readonly Dictionary<string, string> _ready = [];
    readonly HashSet<string> _removing = [];          // being taken out
    // An intent.run waiting on the user's pick, by the ask it sent.
    readonly Dictionary<string, TaskCompletionSource<IntentChosen>> _choosing = [];

    /// <summary>
    /// Only stores its arguments; nothing is loaded or registered until Start runs.
    /// </summary>
    public PackageHost(Rpc rpc, Settings settings, DispatcherQueue ui, Func<IReadOnlyList<Screen>> screens,
                       Func<Peer, Screen?> shellScreen, Func<Screen, Env> env, Action<Screen> glassChanged,
                       IReadOnlyList<string> devFolders)
    {
        _rpc = rpc;
        _settings = settings;
        _ui = ui;
        _screens = screens;
        _shellScreen = shellScreen;
        _env = env;
        _glassChanged = glassChanged;
        _devFolders = devFolders;
    }

    // Hands the files an add-on vouched for to its ready pages, or to one page.
    void HandPasses(string id, Peer? only = null)
    {
        // Nothing is sent when the add-on never vouched for files or vouched for an empty list.
        if (!_vouched.TryGetValue(id, out var vouched) || vouched.Count == 0) return;
        // With no single page given, every ready page of the add-on that has a peer gets the
        // passes. A page that isn't ready yet gets them later from Ready(Peer).
        List<Peer> peers = only == null
            ? _views.Where(v => v.Id == id && v.IsReady && v.Peer != null).Select(v => v.Peer!).ToList()
            : [only];
        if (peers.Count == 0) return;
        // The passes are built once and the same object is sent to each peer.
        var granted = FilePasses.ForVouched(vouched);
        foreach (var peer in peers) peer.Notify("files.granted", granted);
    }

    /// <summary>
    /// Ready pages and every panel each get the environment of their own screen. Pages that aren't
    /// ready yet are skipped, since Ready(Peer) sends it to them when they come up.
    /// </summary>
    public void EnvChanged()
    {
        foreach (var v in _views.Where(v => v.IsReady)) v.Peer?.Notify("host.env", _env(v.Host));
        foreach (var f in _flys) f.Peer?.Notify("host.env", _env(f.Host));
    }

    /// <summary>Whether any add-on holds a presence.</summary>
    public bool PresenceActive => _presence.Count > 0;
    public event Action? PresenceChanged;
    public event Action? HdrSwitched;

    /// <summary>
    /// Sends one notification to the shell of every current screen; a screen without a shell is
    /// skipped.
    /// </summary>
    void All(string method, object? param)
    {
        foreach (var s in _screens()) s.Shell?.Notify(method, param);
    }

    /// <summary>
    /// The store folder sits next to the running program.
    /// </summary>
    internal static string StoreFolder => Path.Combine(AppContext.BaseDirectory.TrimEnd('\\'), "store");

    /// <summary>
    /// Set on every Load: true when a usable store add-on was among the packages found.
    /// </summary>
    internal static bool HasStore { get; private set; }

    /// <summary>
    /// Read from settings on every use. A missing or non-array setting means nothing is hidden, a
    /// null item becomes an empty string, and the store id is removed so it can never be hidden.
    /// </summary>
    HashSet<string> Hidden =>
        _settings.Extra.TryGetValue("packagesHidden", out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x != Store).ToHashSet()
            : new();

    // The first add-on this one requires that isn't usable here, by its display name.
    internal static string? Missing(InstalledPackage p, IReadOnlyList<InstalledPackage> all)
    {
        // An add-on that already has a problem keeps that problem instead of one about its
        // requirements.
        if (p.Problem != null) return null;
        // Returns the first required id that no usable entry in all carries; null when every
        // requirement is met or none is listed.
        var missing = p.Manifest?.Requires?.FirstOrDefault(id => !all.Any(o => o.Id == id && o.Usable));
        return missing == null ? null : Named(missing);
    }

    /// <summary>
    /// Turns an id into a title by capitalising each dash-separated word. For example,
    /// bridge-photo-sync becomes Bridge Photo Sync; the one id tested here is given its own
    /// spelling.
    /// </summary>
    static string Named(string id) =>
        id == "bridge-multi-displays"
            ? "Bridge Multi-displays"
            : string.Join(' ', id.Split('-').Select(w => char.ToUpperInvariant(w[0]) + w.Substring(1)));

    /// <summary>
    /// Order matters here. Installed add-ons come first, then each development folder replaces any
    /// entry with the same id, then the store folder replaces any store entry. Requirement problems
    /// are added only after that, so they are judged against the final set.
    /// </summary>
    void Load()
    {
        var found = PackageList.All().ToList();
        foreach (var folder in _devFolders)
        {
            string path = Path.Combine(folder, "bridge-package.json");
            var (m, error) = Manifests.Read(path);
            if (m == null)
            {
                // A folder without a readable manifest is skipped with a warning, and the other
                // folders still load.
                Log.Warn("packages: " + folder + " can't be used: " + error);
                continue;
            }
            // A development copy takes the place of an installed one with the same id. Its folder
            // is stored as a full path without a trailing backslash.
            found.RemoveAll(x => x.Id == m.Id);
            found.Add(new InstalledPackage(m.Id, Path.GetFullPath(folder).TrimEnd('\\'), m.Version, path, m, Manifests.KitProblem(m)));
        }
        string storeManifest = Path.Combine(StoreFolder, "bridge-package.json");
        if (File.Exists(storeManifest))
        {
            var sm = Manifests.Read(storeManifest).Manifest;
            // A manifest in the store folder is used only if its id is the store id.
            if (sm != null && sm.Id == Store)
            {
                found.RemoveAll(x => x.Id == Store);
                found.Add(new InstalledPackage(Store, StoreFolder, sm.Version, storeManifest, sm, Manifests.KitProblem(sm)));
            }
        }
        HasStore = found.Any(x => x.Id == Store && x.Usable);
        // Missing compares against this list, which has no requirement problems yet, so a usable
        // requirement counts as present even if its own requirements are missing.
        var all = found;
        found = all.Select(x => Missing(x, all) is { } missing
            ? x with { Problem = "it needs " + missing + ", which isn't installed" }
            : x).ToList();
        _packages = found.Where(x => x.Id != "bridge" && x.Manifest?.Kind != "bridge")
                         .OrderBy(x => x.Id, StringComparer.Ordinal).ToList();
        // Hidden is read once here rather than once per package.
        var hidden = Hidden;
        _exes.Clear();
        // FreshNow reads _packages, so it must follow the assignment above. It must also come
        // before the loop below, because new add-ons get no program entry.
        _fresh = FreshNow();
        // A program path is registered only for usable, visible, already accepted add-ons that
        // name a program.
        foreach (var p in _packages.Where(x => x.Usable && x.Manifest.Exe != null && !hidden.Contains(x.Id) && !IsFresh(x)))
            _exes[p.Id] = Path.Combine(p.Folder, p.Manifest.Exe);
        Log.Info($"packages: {_packages.Count} found ({_packages.Count(x => x.Usable)} usable): {string.Join(", ", _packages.Select(x => x.Id))}");
    }

    /// <summary>
    /// The gate that most requests go through. It returns null while the add-on is updating or
    /// being removed, and when it is unusable, hidden or still new.
    /// </summary>
    InstalledPackage? Shown(string id) =>
        _updating.Contains(id) || _removing.Contains(id)
            ? null
            : _packages.FirstOrDefault(p => p.Id == id && p.Usable && !Hidden.Contains(id) && !IsFresh(p));

    // Where an add-on with a tab and/or an icon sits in the bar: the user's choice, else its tab.
    internal static string? Place(PackageManifest? m, string? chosen)
    {
        var c = m?.Contributes;
        if (c == null || c.Tab == null && c.Icon == null) return null;
        return chosen is "tab" or "icon" ? chosen : c.Tab != null ? "tab" : "icon";
    }

    /// <summary>
    /// Id → place from settings. Non-string values are dropped, and a missing setting gives an
    /// empty map.
    /// </summary>
    Dictionary<string, string> Places =>
        _settings.Extra.TryGetValue("packagesPlace", out var a) && a.ValueKind == JsonValueKind.Object
            ? a.EnumerateObject().Where(x => x.Value.ValueKind == JsonValueKind.String).ToDictionary(x => x.Name, x => x.Value.GetString()!)
            : new();

    string? PlaceOf(InstalledPackage p) => Place(p.Manifest, Places.GetValueOrDefault(p.Id));

    /// <summary>
    /// Only tab or icon is accepted, and only for add-ons whose manifest has a tab or an icon. The
    /// map is saved sorted by id so the stored JSON stays in a stable order, then every shell is
    /// told.
    /// </summary>
    void SetPlace(PackagePlace choice)
    {
        if (choice.Place is not ("tab" or "icon")) return;
        var package = _packages.FirstOrDefault(x => x.Id == choice.Id);
        if (package == null || Place(package.Manifest, null) == null) return;
        var places = Places;
        places[choice.Id] = choice.Place;
        _settings.Extra["packagesPlace"] = JsonSerializer.SerializeToElement(places.OrderBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value));
        _settings.Save();
        All(Methods.PackagesChanged, null);
    }

    /// <summary>
    /// Copies the manifest's bar item into the shape the shell reads; null stays null.
    /// </summary>
    static PkgBarItem? Bar(BarItem? b) =>
        b == null ? null : new PkgBarItem { Label = b.Label, Icon = b.Icon, Order = b.Order, Page = b.Page };

    /// <summary>
    /// Availability and problem text put removal first, then updating, then the package's own
    /// problem.
    /// </summary>
    PackageInfo Info(InstalledPackage p)
    {
        var m = p.Manifest;
        var c = m?.Contributes;
        var overlay = c?.Overlay;
        // Kind is addon only when the manifest says exactly that; anything else, including none,
        // is app. Mark takes the icon of the tab, icon or flyout, else of the first panel, else of
        // the first settings section. ByBridge holds only for an exact match with one fixed
        // publisher key, and BuiltIn is true for the store and null otherwise.
        return new PackageInfo
        {
            Id = p.Id, Name = p.Name,
            ShortName = m?.ShortName,
            Kind = m?.Kind == "addon" ? "addon" : "app",
            Version = p.Version,
            Fresh = IsFresh(p),
            Usable = p.Usable && !_updating.Contains(p.Id) && !_removing.Contains(p.Id),
            Problem = _removing.Contains(p.Id) ? "It is being removed." : _updating.Contains(p.Id) ? "It is updating." : p.Problem,
            Shown = !Hidden.Contains(p.Id) && !IsFresh(p),
            State = _state.GetValueOrDefault(p.Id, "idle"),
            HasUi = m?.Ui != null,
            Tab = Bar(c?.Tab),
            Icon = Bar(c?.Icon),
            Flyout = Bar(c?.Flyout),
            Place = PlaceOf(p),
            Flyouts = c?.Flyouts?.Select(f => new PkgFlyout { Id = f.Id, Label = f.Label, Icon = f.Icon, Order = f.Order, Width = f.Width }).ToList(),
            Search = c?.Search?.Select(s => new PkgSearchGroup { Id = s.Id, Group = s.Group, Order = s.Order }).ToList(),
            Settings = c?.Settings?.Select(s => new PkgSettingsSection
            {
                Id = s.Id, Label = s.Label, Icon = s.Icon, Order = s.Order, Page = s.Page,
                Rows = s.Rows?.Select(r => new PkgSettingsRow
                {
                    Kind = r.Kind, Key = r.Key, Label = r.Label, Detail = r.Detail, Group = r.Group,
                    Min = r.Min, Max = r.Max, Step = r.Step, Action = r.Action, Button = r.Button,
                    Options = r.Options?.Select(o => new PkgChoice { Value = o.Value, Label = o.Label }).ToList()
                }).ToList()
            }).ToList(),
            Overlay = overlay == null ? null : new PkgOverlay { Id = overlay.Id, Page = overlay.Page },
            Background = c?.Background,
            Presence = c?.Presence,
            Power = c?.Power,
            Publisher = m?.Publisher?.Name,
            ByBridge = m?.Publisher?.Key == "ed25519:a4adcc483c086621a24d4bc04e016cfbbbed94ad352b328081741d7bfcf6138d",
            Mark = (c?.Tab ?? c?.Icon ?? c?.Flyout)?.Icon
                   ?? c?.Flyouts?.FirstOrDefault()?.Icon
                   ?? c?.Settings?.FirstOrDefault()?.Icon,
            Permissions = m?.Permissions?.ToList(),
            NeedsBridge = NeedsBridge(p),
            Update = Ready(p),
            Installed = IsInstalled(p),
            Removable = Removable(p),
            BuiltIn = p.Id == Store ? true : null
        };
    }

    /// <summary>
    /// Ids the user has already answered about, whether added or left out.
    /// </summary>
    HashSet<string> Known =>
        _settings.Extra.TryGetValue("packagesKnown", out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().Select(x => x.GetString() ?? "").ToHashSet()
            : new();

    bool IsFresh(InstalledPackage p) => _fresh.Contains(p.Id);

    /// <summary>
    /// New means usable, not the store, not yet answered, and either installed or allowed through
    /// AskAboutDevFolders.
    /// </summary>
    HashSet<string> FreshNow()
    {
        var known = Known;
        return _packages.Where(p => p.Usable && p.Id != Store && !known.Contains(p.Id) && (AskAboutDevFolders || IsInstalled(p)))
                        .Select(p => p.Id).ToHashSet();
    }

    // The user's answer about a new add-on: add it to Bridge or leave it out.
    void Accept(string id, bool add)
    {
        var package = _packages.FirstOrDefault(x => x.Id == id);
        if (package == null || !IsFresh(package)) return;
        var known = Known;
        known.Add(id);
        _settings.Extra["packagesKnown"] = JsonSerializer.SerializeToElement(known.OrderBy(x => x).ToArray());
        var hidden = Hidden;
        // The hidden setting is rewritten only when the add or remove actually changed the set.
        if (add ? hidden.Remove(id) : hidden.Add(id))
            _settings.Extra["packagesHidden"] = JsonSerializer.SerializeToElement(hidden.OrderBy(x => x).ToArray());
        _settings.Save();
        Log.Info("packages: " + id + " was " + (add ? "added to Bridge" : "left out of Bridge"));
        // Load recomputes _fresh from the saved known list, so from here on the add-on is no
        // longer new.
        Load();
        All(Methods.PackagesChanged, null);
        TellMobile();
        // A background add-on that the user just added has its back end started at once, without
        // waiting.
        if (add && Shown(id) is { } shown && shown.Manifest.Contributes?.Background == true && shown.Manifest.Exe != null)
            _ = EnsureLinked(id);
    }

    /// <summary>
    /// True only when the installed list's copy lives in this same folder, compared
    /// case-insensitively with trailing backslashes trimmed. A development copy that replaced an
    /// installed one is therefore not installed.
    /// </summary>
    static bool IsInstalled(InstalledPackage p)
    {
        var installed = PackageList.Find(p.Id);
        return installed != null
               && string.Equals(installed.Folder.TrimEnd('\\'), p.Folder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Looks for one fixed uninstaller file name in the add-on's folder; null when it isn't there.
    /// </summary>
    static string? Uninstaller(InstalledPackage p)
    {
        var exe = Path.Combine(p.Folder, "unins000.exe");
        return File.Exists(exe) ? exe : null;
    }

    /// <summary>
    /// True when any permission starts with desktop.; such add-ons are never offered for removal
    /// here.
    /// </summary>
    internal static bool ChangesWindows(PackageManifest? m) => m?.Permissions?.Any(x => x.StartsWith("desktop.", StringComparison.Ordinal)) ?? false;

    static bool Removable(InstalledPackage p) =>
        p.Id != Store && IsInstalled(p) && Uninstaller(p) != null && !ChangesWindows(p.Manifest);

    // The Bridge Kit version an add-on needs, when that is what keeps it from running.
    internal static string? NeedsBridge(InstalledPackage p)
    {
        var m = p.Manifest;
        if (m == null || p.Problem == null) return null;
        return Manifests.KitProblem(m) is { } problem && problem.StartsWith("it needs Bridge Kit ", StringComparison.Ordinal)
            ? m.Kit.Split(' ')[0].Substring(2)
            : null;
    }

    /// <summary>
    /// The offered version, but only when both versions parse and the offered one is strictly
    /// newer. Version compares numerically, so 1.10.0 counts as newer than 1.9.2.
    /// </summary>
    string? Ready(InstalledPackage p) =>
        _ready.TryGetValue(p.Id, out var v) && Version.TryParse(v, out var a) && Version.TryParse(p.Version, out var b) && a > b ? v : null;

    /// <summary>
    /// Checks every usable, installed add-on that has a feed, not the store, all in parallel.
    /// _ready is cleared only after all the checks return and is then refilled, so an add-on no
    /// longer offered an update drops out. Error is set only when every check failed, using the
    /// first one's message.
    /// </summary>
    async Task<PackagesChecked> CheckAll()
    {
        var asked = _packages.Where(p => p.Usable && p.Id != Store && IsInstalled(p) && p.Manifest.Updates?.Feed != null).ToList();
        var states = await Task.WhenAll(asked.Select(p => Updater.Check(p)));
        _ready.Clear();
        // states[i] belongs to asked[i] because Task.WhenAll keeps the order of its input.
        for (int i = 0; i < asked.Count; i++)
        {
            var state = states[i];
            if (state != null && state.Available && state.Version != null)
                _ready[asked[i].Id] = state.Version;
        }
        All(Methods.PackagesChanged, null);
        return new PackagesChecked
        {
            Checked = asked.Count,
            Ready = _ready.Count,
            Error = asked.Count > 0 && states.All(s => s.Error != null) ? states[0].Error : null
        };
    }

    // Runs an installed add-on's uninstaller silently; the list watch notices when it's gone.
    UpdateResult RemovePackage(string id)
    {
        var package = _packages.FirstOrDefault(x => x.Id == id);
        if (package == null || !Removable(package) || Uninstaller(package) is not { } uninstaller)
            return new UpdateResult { Ok = false, Error = "Bridge can't remove this one. Remove it in Windows' Settings, under Installed apps." };
        // Refused while a removal or an update of the same add-on is already running.
        if (_removing.Contains(id) || _updating.Contains(id))
            return new UpdateResult { Ok = false, Error = "It is already being changed." };
        // Marked as removing and unloaded before the uninstaller starts, so Shown turns away
        // further requests for it.
        _removing.Add(id);
        Drop(id);
        All(Methods.PackagesChanged, null);
        try
        {
            // The flags ask the uninstaller to run without any window, message box or restart.
            using var process = Process.Start(new ProcessStartInfo(uninstaller, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART") { UseShellExecute = false })
                                ?? throw new InvalidOperationException("the uninstaller didn't start");
            Log.Info("packages: removing " + id);
            // If the removing mark is still there after three minutes, it is dropped and the list
            // reloaded, so the add-on can't stay stuck. ListChanged clears the mark sooner once
            // the installed list no longer has the id.
            Task.Delay(TimeSpan.FromMinutes(3)).ContinueWith(_ => _ui.TryEnqueue(() =>
            {
                if (_removing.Remove(id)) ListChanged();
            }));
            return new UpdateResult { Ok = true };
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            Log.Warn("packages: " + id + " couldn't be removed: " + ex.Message);
            _removing.Remove(id);
            ListChanged();
            return new UpdateResult { Ok = false, Error = "It couldn't be removed. Try again." };
        }
    }

    /// <summary>
    /// Load must run first so the handlers and the hand-over host see the add-ons. Every handler is
    /// registered before the hand-over host starts and before any background back end is linked.
    /// </summary>
    public void Start()
    {
        Load();
        _rpc.On(Methods.PackagesList, (_, _) => Task.FromResult<object?>(new PackagesList
        {
            On = true,
            Packages = [.. _packages.Select(Info)]
        }));
        // A layout from a shell that isn't mapped to a screen is ignored.
        _rpc.On<PackageLayout>(Methods.PackagesLayout, (l, from) =>
        {
            if (_shellScreen(from) is { } screen) Layout(l, screen);
        });
        // Retries only an add-on that is shown and already has a link, and acknowledges either
        // way.
        _rpc.On<PackageId>(Methods.PackagesRetry, async (p, _) =>
        {
            if (Shown(p.Id) != null && _links.TryGetValue(p.Id, out var link))
                await Linking(p.Id, link.TryAgain());
            return new Ack { Ok = true };
        });
        _rpc.On(Methods.PackagesReady, async (_, from) => await MakeReady(_shellScreen(from)));
        _rpc.On<PackagePlace>(Methods.PackagesPlace, (p, _) =>
        {
            SetPlace(p);
            return Task.FromResult<object?>(new Ack { Ok = true });
        });
        _rpc.On<PackageShown>(Methods.PackagesShow, (p, _) =>
        {
            Show(p.Id, p.Shown);
            return Task.FromResult<object?>(new Ack { Ok = true });
        });
        _rpc.On<PackageAccept>(Methods.PackagesAccept, (a, _) =>
        {
            Accept(a.Id, a.Add);
            return Task.FromResult<object?>(new Ack { Ok = true });
        });
        _rpc.On(Methods.PackagesCheckUpdates, async (_, _) => await CheckAll());
        // Update and Remove need a recent user gesture; without one the shell is told to press
        // again.
        _rpc.On<PackageId>(Methods.PackagesUpdate, async (p, _) => Gesture.Recent()
            ? await Update(_packages.FirstOrDefault(x => x.Id == p.Id && x.Usable && IsInstalled(x)))
            : new UpdateResult { Ok = false, Error = "Press Update again." });
        _rpc.On<PackageId>(Methods.PackagesRemove, (p, _) => Task.FromResult<object?>(
            Gesture.Recent() ? RemovePackage(p.Id) : new UpdateResult { Ok = false, Error = "Press Remove again." }));
        _rpc.On<PageTools>("tools.set", (t, from) =>
        {
            // Which of the add-on's pages offers these tools.
            if (ViewOf(from) is { } v) { v.Tools = t; TellTools(v); }
        });
        // Goes only to the visible page-layer view of that add-on on the asking shell's screen.
        _rpc.On<PackageToolUse>(Methods.PackagesTool, (t, from) =>
        {
            // The user's click on a tool in an add-on's bar: back to its page.
            if (_shellScreen(from) is { } screen
                && _views.FirstOrDefault(v => v.Host == screen && v.Id == t.Id && v.Visible && v.Layer == "page") is { Peer: { } peer })
                peer.Notify("tools.use", new ToolUse { Tool = t.Tool });
        });
        _rpc.On<Presence>("presence.set", (p, from) =>
        {
            // Accepted only from an add-on page whose manifest contributes presence.
            // PresenceChanged fires only when the set actually changed.
            if (ViewOf(from) is not { } v || Shown(v.Id)?.Manifest.Contributes?.Presence != true) return;
            if (p.Active ? _presence.Add(v.Id) : _presence.Remove(v.Id))
                PresenceChanged?.Invoke();
        });
        // The screen is the one that owns the caller. An unknown caller, or a failed embed, gets
        // Ok false.
        _rpc.On<PackageEmbed>(Methods.PackagesEmbed, async (e, from) => new Ack
        {
            Ok = _screens().FirstOrDefault(s => s.Owns(from)) is { } screen && await Embed(e, screen, from)
        });
        // A panel's page reporting its height — passed to the add-on that embedded it.
        _rpc.On<PageSize>("app.size", (s, from) =>
        {
            // Only a panel's page reports its size; heights outside 1–9999 are dropped.
            if (FlyOf(from) is not { } f) return;
            if (s.Height is > 0 and < 10000)
                f.Owner?.Notify(Methods.PackagesSized, new PackageSized { Id = f.Id, Height = s.Height });
        });
        // A copy that isn't running from its installed folder gets a fixed not-installed answer
        // carrying its current version.
        _rpc.On<JsonElement?>("updater.check", async (_, from) =>
            InstalledOf(from) is { } p ? await Kit.AppHost.UpdateStateOf(p)
                : new UpdateState
                {
                    Available = false, Current = PackageOf(from)?.Version ?? "",
                    Error = "This copy isn't installed (it runs from its build folder), so it doesn't update itself."
                });
        _rpc.On<JsonElement?>("updater.install", async (_, from) => Gesture.Recent()
            ? await Update(InstalledOf(from))
            : new UpdateResult { Ok = false, Error = "Press Update again." });
        // The user's search query, to every add-on that contributes search groups.
        _rpc.On<PackageSearch>(Methods.PackagesSearch, (q, from) => { Search(q, from); });
        // Ok means the add-on answered at all, since Ask returns null only when there was no
        // answer.
        _rpc.On<PackageResultOpen>(Methods.PackagesSearchOpen, async (o, _) => new Ack { Ok = await Ask(o.Package, "search.open", new { group = o.Group, id = o.Id }) != null });
        _rpc.On<PackageId>(Methods.PackagesSettings, async (p, _) => await SettingsOf(p.Id));
        _rpc.On<PackageSettingSet>(Methods.PackagesSetSetting, async (s, _) => new Ack { Ok = await SetSetting(s) });
        // A settings row's action button.
        _rpc.On<PackageAction>(Methods.PackagesAction, async (a, _) => new Ack
        {
            Ok = await Ask(a.Id, "settings.action", new { action = a.Action }) != null
        });
        // A power action, only one the add-on's manifest lists.
        _rpc.On<PackageAction>(Methods.PackagesPower, async (a, _) => Gesture.Recent()
            && Shown(a.Id)?.Manifest?.Contributes?.Power?.Contains(a.Action) == true
            ? new Ack { Ok = await Ask(a.Id, "power.run", new { action = a.Action }) != null }
            : new Ack { Ok = false });
        // Intents.Run returns an error text or null. When it needs a pick, it asks the calling
        // page through Choose.
        _rpc.On<IntentAsk>("intent.run", async (a, from) => await Intents.Run(
            a.Intent, a.What, r => Choose(r, from)) is { } error
            ? new IntentResult { Ok = false, Error = error } : new IntentResult { Ok = true });
        // The chooser's pick (Choose), by the ask it sent.
        _rpc.On<IntentChosen>("intent.chosen", (c, _) =>
        {
            // A pick for an ask that is no longer waiting, because it timed out or was already
            // answered, is ignored.
            if (_choosing.Remove(c.Ask, out var box)) box.TrySetResult(c);
        });
        // The id list is copied before looping, and the resend runs on the UI thread, where
        // _vouched is changed.
        _passes = new Timer(_ => _ui.TryEnqueue(() =>
        {
            foreach (var id in _vouched.Keys.ToList()) HandPasses(id);
        }), null, TimeSpan.FromMinutes(4), TimeSpan.FromMinutes(4));
        // Any change to the installed list reloads on the UI thread through ListChanged.
        _watch = PackageList.Watch(() => _ui.TryEnqueue(ListChanged));
        // The lookup goes through _exes, so only accepted, shown add-ons that name a program can
        // be resolved.
        _handOver = new HandOver.Host(id => _exes.GetValueOrDefault(id),
            Asked, AppInfo.Dev);
        _handOver.Start();
        // Each registered program id is passed to NudgeRunning once the host is listening.
        foreach (var id in _exes.Keys.ToList()) HandOver.NudgeRunning(id);
        // Each background add-on that has a program gets its back end started without waiting.
        foreach (var p in _packages.Where(RunsInBackground)) _ = EnsureLinked(p.Id);
    }

    // The user showing or hiding an add-on.
    void Show(string id, bool shown)
    {
        if (_packages.All(p => p.Id != id)) return;
        var hidden = Hidden;
        // Showing needs the id to leave the hidden set, and hiding needs it to enter it; otherwise
        // there is nothing to do.
        if (shown ? !hidden.Remove(id) : !hidden.Add(id)) return;
        _settings.Extra["packagesHidden"] = JsonSerializer.SerializeToElement(hidden.Order().ToArray());
        _settings.Save();
        if (!shown) Drop(id);
        Load();
        All(Methods.PackagesChanged, null);
    }

    /// <summary>
    /// Only that one id, of kind addon and with the mobile.host permission, may act as the mobile
    /// host.
    /// </summary>
    static bool IsMobileHost(InstalledPackage p) =>
        p.Id == MobileId && p.Manifest is { Kind: "addon", Permissions: { } perms }
        && perms.Contains("mobile.host");

    /// <summary>
    /// Awaits the call and logs any failure, so fire-and-forget calls to the mobile host don't
    /// leave unobserved exceptions.
    /// </summary>
    static async Task Quietly(Task work)
    {
        try { await work; }
        catch (Exception ex) { Log.Warn("packages: bridge-mobile: " + ex.Message); }
    }

    // Tells the mobile host which shown add-ons are offered to phones.
    void TellMobile()
    {
        // Needs the mobile host's link to exist already; this never starts one.
        if (!_links.TryGetValue(MobileId, out var link)
            || _packages.FirstOrDefault(x => x.Id == MobileId) is not { } host || !IsMobileHost(host)) return;
        // Lists every shown add-on other than the host that enables mobile and has a program, with
        // its folder, entry and mark. Its name is the short name when there is one.
        var hidden = _packages
            .Where(p => p.Id != MobileId && Shown(p.Id) != null
                        && p.Manifest.Mobile is { Enabled: true } && p.Manifest.Exe != null)
            .Select(p => new
            {
                id = p.Id,
                name = p.Manifest.ShortName ?? p.Name,
                folder = p.Folder,
                entry = p.Manifest.Mobile!.Entry,
                offline = p.Manifest.Mobile.Offline == true,
                mark = (p.Manifest.Contributes?.Tab ?? p.Manifest.Contributes?.Icon ?? p.Manifest.Contributes?.Flyout)?.Icon
            }).ToList();
        _ = Quietly(link.Call("mobile.packages", JsonSerializer.SerializeToElement(new { hidden })));
    }

    // A phone's call to an add-on's back end, carried by the mobile host; the
    // answer goes back under the call's seq.
    async Task PhoneCall(BackEndLink mobile, JsonElement? param)
    {
        // A message without an integer seq is dropped, since there is nothing to answer it under.
        // Every other outcome, success or failure, sends exactly one mobile.answer with that seq.
        if (param is not { ValueKind: JsonValueKind.Object } q
            || !q.TryGetProperty("seq", out var s) || !s.TryGetInt64(out var seq)) return;
        // Reads a property only when it is a string; anything else counts as absent.
        string? Field(string name) =>
            q.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        object answer;
        try
        {
            string? id = Field("package");
            var p = id != null ? Shown(id) : null;
            // Hidden or unknown add-ons, the host itself, and add-ons without mobile enabled are
            // all refused with the same text.
            if (p == null || p.Id == MobileId
                || p.Manifest?.Mobile is not { Enabled: true })
                throw new Plain("That app isn't available on a phone.");
            // The back end is started before routing, so the route finds it running.
            if (p.Manifest.Exe != null) await EnsureLinked(p.Id);
            // RouteFromPhone fills refused when it returns null.
            Rpc.Refused refused = default;
            var route = _rpc.RouteFromPhone(p.Id, p.Manifest, Field("method"), true, ref refused);
            if (route == null)
            {
                Log.Warn("packages: a phone's call to " + p.Id + " was refused: " + refused.Why);
                // A refusal with code -32000 passes its own message through to the phone; any
                // other refusal gets a generic one.
                throw new Plain(refused.Code == -32000 ? refused.Message : "That isn't available on a phone.");
            }
            // Clone gives an element independent of q's document. Missing or null params become
            // null.
            var callParams = q.TryGetProperty("params", out var ps) && ps.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)
                ? ps.Clone() : (JsonElement?)null;
            answer = new { seq, result = await route(callParams) };
        }
        catch (Exception ex)
        {
            // Plain exceptions carry text meant for the user. Anything else is replaced by a
            // generic message and logged.
            answer = new { seq, error = ex is Plain ? ex.Message : "That didn't work. Try again." };
            if (ex is not Plain)
                Log.Warn("packages: a phone's call failed: " + ex.Message);
        }
        await Quietly(mobile.Call("mobile.answer", JsonSerializer.SerializeToElement(answer)));
    }

    // The installed list changed on disk.
    void ListChanged()
    {
        // Remembers each usable add-on's folder and version before reloading, so changes can be
        // spotted.
        var before = _packages.Where(p => p.Usable).ToDictionary(p => p.Id, p => (p.Folder, p.Version));
        Load();
        // A removal finished: the add-on is gone from the installed list.
        _removing.RemoveWhere(id => PackageList.Find(id) == null);
        // One that's gone, moved or changed version is unloaded.
        foreach (var (id, was) in before)
        {
            var now = _packages.FirstOrDefault(p => p.Id == id && p.Usable);
            // An add-on that is gone, unusable, moved or at a new version is dropped. For example,
            // one updated from 1.2 to 1.3 in the same folder is unloaded.
            if (now == null || now.Folder != was.Folder || now.Version != was.Version)
                Drop(id);
        }
        All(Methods.PackagesChanged, null);
        TellMobile();
    }

    // Pastes the clipboard's files through the asking add-on's back end.
    public async Task<FilesOpResult> Paste(Peer from, string dest)
    {
        // Only a page or panel of a shown add-on may paste.
        if (PackageOf(from) is not { } p)
            return new FilesOpResult { Ok = false, Error = "That app isn't shown in Bridge." };
        var (items, cut) = Kit.Services.Clipboard.ReadFiles();
        if (items.Count == 0) return new FilesOpResult { Ok = false, Error = "Nothing to paste." };
        // A cut is sent as move and anything else as copy, along with the file list and the
        // destination.
        var answer = await Ask(p.Id, "files.op",
            new { mode = cut ? "move" : "copy", paths = items, dest });
        // Any answer that isn't an object, including no answer, becomes a failure that names the
        // add-on.
        var result = answer is { ValueKind: JsonValueKind.Object } o
            ? o.Deserialize<FilesOpResult>(Rpc.Json) : null;
        if (result is null) return new FilesOpResult { Ok = false, Error = p.Name + " couldn't paste that." };
        if (result.Ok && cut) Kit.Services.Clipboard.Write("");   // the paste took the cut set — let go
        return result;
    }

    public bool Showing(string id) => Shown(id) != null;

    // The add-on whose page or panel a peer is.
    InstalledPackage? PackageOf(Peer from) =>
        (ViewOf(from)?.Id ?? FlyOf(from)?.Id) is { } id ? Shown(id) : null;

    // The add-on a peer is, when it runs from its installed folder.
    InstalledPackage? InstalledOf(Peer from) =>
        PackageOf(from) is { } p && PackageList.Find(p.Id) is { Usable: true } f
        && string.Equals(f.Folder.TrimEnd('\\'), p.Folder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) ? p : null;

    /// <summary>
    /// Downloads first, then unloads the add-on and runs the installer. It counts as updating from
    /// the end of the download until the installer exits.
    /// </summary>
    async Task<UpdateResult> Update(InstalledPackage? p)
    {
        if (p == null)
            return new UpdateResult { Ok = false, Error = "This copy isn't installed (it runs from its build folder), so it doesn't update itself." };
        // _fetching marks the download, so a second press while it runs is refused too.
        if (_updating.Contains(p.Id) || !_fetching.Add(p.Id)) return new UpdateResult { Ok = false, Error = "It is already updating." };
        var (installer, version, error) = await Updater.Fetch(p, null);
        // The download mark is cleared whether or not the download worked.
        _fetching.Remove(p.Id);
        if (installer == null) return new UpdateResult { Ok = false, Error = error };
        _updating.Add(p.Id);
        Drop(p.Id);                                           // unload first
        All(Methods.PackagesChanged, null);
        // When the installer ends, the UI thread clears the updating mark and reloads. A run that
        // failed logs -1 as its result.
        Updater.Run(installer, false).ContinueWith(done => _ui.TryEnqueue(() =>
        {
            _updating.Remove(p.Id);
            Log.Info($"packages: {p.Id}'s installer for {version} ended ({(done.IsCompletedSuccessfully ? done.Result : -1)})");
            ListChanged();
        }));
        // Ok means the installer was started, not that the update succeeded.
        return new UpdateResult { Ok = true };
    }

    public void StopAll()
    {
        // The ids are copied first because Drop changes the state that views and links hang on.
        foreach (var id in _packages.Select(p => p.Id).ToList()) Drop(id);
    }

    // Unload: close every page of the add-on and let its back end go.
    void Drop(string id)
    {
        // The order is: panels unembedded, views removed, link disposed, the id's RPC
        // registrations dropped, then state, presence and passes forgotten. Removing the state
        // matters because EnsureLinked won't start an add-on whose state is stopped.
        _flys.RemoveAll(f =>
        {
            if (f.Id != id) return false;
            f.Host.Surfaces?.Unembed(f.Surface);
            return true;
        });
        foreach (var v in _views.Where(v => v.Id == id).ToList()) Remove(v);
        if (_links.Remove(id, out var l)) l.Dispose();
        _rpc.DropOwn(id);
        _state.Remove(id);
        if (_presence.Remove(id)) PresenceChanged?.Invoke();
        _vouched.Remove(id);
    }

    /// <summary>
    /// Records the state and broadcasts it to every shell.
    /// </summary>
    void State(string id, string state)
    {
        _state[id] = state;
        All(Methods.PackagesState, new PackageState { Id = id, State = state });
    }

    // An add-on's back-end link, created once with its notifications and calls wired.
    BackEndLink LinkFor(InstalledPackage p)
    {
        // At most one link per id; the handlers below are attached only when the link is first
        // made.
        if (_links.TryGetValue(p.Id, out var existing)) return existing;
        var link = new BackEndLink(p);
        _links[p.Id] = link;
        // Every back-end notification is handled on the UI thread, where the collections it
        // touches live.
        link.Notified += (method, param) => _ui.TryEnqueue(() =>
        {
            if (method is "mobile.call" or "mobile.ready")
            {
                // Only the one mobile host may send these; from any other add-on they are logged
                // and ignored.
                if (!IsMobileHost(p))
                {
                    Log.Warn($"packages: {p.Id} asked for {method}, which is Bridge Mobile's alone");
                    return;
                }
                if (method == "mobile.call") _ = PhoneCall(link, param);
                else TellMobile();
                return;
            }
            if (method == "overlay.show")
            {
                // Broadcast only while the add-on is shown and contributes an overlay. Show is
                // true only for a JSON true.
                if (Shown(p.Id)?.Manifest.Contributes?.Overlay != null)
                    All(Methods.PackagesOverlay, new PackageOverlay
                        { Id = p.Id, Show = param is { ValueKind: JsonValueKind.Object } v && v.TryGetProperty("show", out var s) && s.ValueKind == JsonValueKind.True });
                return;
            }
            if (method == "presence.set")
            {
                if (Shown(p.Id)?.Manifest.Contributes?.Presence != true) return;
                bool active = param is { ValueKind: JsonValueKind.Object } v && v.TryGetProperty("active", out var a) && a.ValueKind == JsonValueKind.True;
                if (active ? _presence.Add(p.Id) : _presence.Remove(p.Id))
                    PresenceChanged?.Invoke();
                return;
            }
            if (method == "files.shown")
            {
                // Needs the files.show permission. The new list replaces any earlier one and is
                // handed out at once.
                if (Shown(p.Id)?.Manifest.Permissions?.Contains("files.show") != true) return;
                _vouched[p.Id] = FilePasses.VouchedIn(param);
                HandPasses(p.Id);
                return;
            }
            // Any other notification goes to every page and panel of the add-on. It also goes to
            // the mobile host when the add-on is enabled for phones and the host is linked.
            foreach (var v in _views.Where(v => v.Id == p.Id)) v.Peer?.Notify(method, param);
            foreach (var f in _flys.Where(f => f.Id == p.Id)) f.Peer?.Notify(method, param);
            if (p.Id != MobileId && p.Manifest?.Mobile is { Enabled: true }
                && _links.TryGetValue(MobileId, out var mobile)
                && _packages.FirstOrDefault(x => x.Id == MobileId) is { } host && IsMobileHost(host))
                _ = Quietly(mobile.Call("mobile.notify", JsonSerializer.SerializeToElement(new { id = p.Id, method, param })));
        });
        // Stop and restart events from the link update the state on the UI thread.
        link.Stopped += () => _ui.TryEnqueue(() => State(p.Id, "stopped"));
        link.Restarted += () => _ui.TryEnqueue(() => State(p.Id, "ready"));
        // Calls from pages to the back end start it first. A bridge-desktop displays.change with a
        // boolean hdr raises HdrSwitched once the call returns. The second handler carries phone
        // calls, with their permissions, straight to the link.
        _rpc.OnBackEnd(p.Id, async (method, param) =>
        {
            await EnsureLinked(p.Id);
            var answer = await link.Call(method, param);
            if (p.Id == "bridge-desktop" && method == "displays.change"
                && param is { ValueKind: JsonValueKind.Object } dc && dc.TryGetProperty("hdr", out var hdr)
                && hdr.ValueKind is JsonValueKind.True or JsonValueKind.False)
                HdrSwitched?.Invoke();
            return answer;
        },
        (method, param, permissions) => link.CallFromPhone(method, param, permissions));
        return link;
    }

    /// <summary>
    /// Wraps a start or an attach: the state goes to starting, then to ready or stopped. A failure
    /// is logged and turns into false.
    /// </summary>
    async Task<bool> Linking(string id, Task start)
    {
        State(id, "starting");
        try
        {
            await start;
            State(id, "ready");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("packages: " + id + "'s back end didn't start", ex);
            State(id, "stopped");
            return false;
        }
    }

    // Starts the add-on's back end if it isn't running, or waits for a start under way.
    async Task<bool> EnsureLinked(string id)
    {
        // A hidden add-on, or one without a program, is never started.
        var p = Shown(id);
        if (p == null || p.Manifest.Exe == null) return false;
        var link = LinkFor(p);
        if (link.Linked) return true;
        // While another start is under way, polls every 100 ms up to 100 times, about ten seconds,
        // then reports whether the link came up.
        if (_state.GetValueOrDefault(id) == "starting")
        {
            for (int i = 0; i < 100 && _state.GetValueOrDefault(id) == "starting"; i++)
                await Task.Delay(100);
            return link.Linked;
        }
        // A stopped add-on isn't restarted here; packages.retry or a Drop clears that.
        if (_state.GetValueOrDefault(id) == "stopped") return false;
        return await Linking(id, link.Start());
    }

    // An add-on's program started outside Bridge asking to be handed over: attach to it,
    // and pass on what it was opened with.
    HandOver.Answer Asked(HandOver.Request r)
    {
        // Runs on the hand-over host's thread and blocks it for up to two seconds while the work
        // runs on the UI thread. linked is written there and read only after done is set.
        bool linked = false;
        var done = new ManualResetEventSlim();
        _ui.TryEnqueue(() =>
        {
            try
            {
                var p = Shown(r.Id);
                if (p == null) return;
                linked = _links.TryGetValue(r.Id, out var link) && link.Linked;
                if (!linked)
                {
                    Process exe;
                    try { exe = Process.GetProcessById(r.Pid); }
                    catch (ArgumentException) { return; }
                    // The link is made here, on the UI thread, where _links and its handlers live.
                    var backEnd = LinkFor(p);
                    // Attaches to the running process on a pool thread after a 150 ms pause, while
                    // Linking reports the state.
                    _ = Linking(r.Id, Task.Run(async () =>
                    {
                        await Task.Delay(150);
                        await backEnd.Attach(exe);
                    }));
                }
                // Arguments without --link are an open. The shells are told, and an intent in the
                // arguments goes to the first ready page, or waits in _toOpen until a page reports
                // ready.
                if (!r.Args.Contains("--link"))
                {
                    All(Methods.PackagesOpened, new PackageOpened { Id = r.Id, Args = r.Args.ToList() });
                    if (Intents.FromArgs(r.Args) is { } found)
                    {
                        var opened = new AppOpened { Intent = found.Intent, What = found.What.Value, Kind = found.What.Kind };
                        var pages = _views.Where(v => v.Id == r.Id && v.Layer == "page" && v.IsReady && v.Peer != null).ToList();
                        if (pages.Count > 0)
                        {
                            pages[0].Peer!.Notify("app.opened", opened);
                            return;
                        }
                        // Only the latest pending open per add-on is kept.
                        _toOpen[r.Id] = opened;
                    }
                }
            }
            finally { done.Set(); }
        });
        // Declined when the UI thread didn't finish in time or the add-on isn't shown; Linked when
        // a link already existed; otherwise Attaching.
        if (!done.Wait(2000) || Shown(r.Id) == null) return HandOver.Answer.Declined;
        return linked ? HandOver.Answer.Linked : HandOver.Answer.Attaching;
    }

    // Installs add-ons through the store add-on (for a backup); returns the names that failed.
    public async Task<List<string>> InstallFromStore(IReadOnlyList<(string, string)> wanted)
    {
        // Works through the list one add-on at a time, and an add-on already in the installed list
        // skips the store call.
        var failed = new List<string>();
        foreach (var (id, name) in wanted)
        {
            var answer = PackageList.Find(id) != null
                ? null
                : await Ask(Store, "store.install", new { id }, TimeSpan.FromMinutes(10));
            bool ok = PackageList.Find(id) != null
                      || answer is { ValueKind: JsonValueKind.Object } a && a.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
            // After a reported success, polls every 500 ms up to 600 times, about five minutes,
            // for the entry to become usable.
            for (int i = 0; ok && i < 600 && PackageList.Find(id) is not { Usable: true }; i++)
                await Task.Delay(500);
            if (PackageList.Find(id) is { Usable: true })
                Log.Info("packages: " + id + " installed for a backup");
            else
            {
                failed.Add(name);
                Log.Warn("packages: " + id + " couldn't be installed for a backup");
            }
        }
        return failed;
    }

    // Whether an add-on is usable here, installed or in a development folder.
    internal static bool Here(string id, IEnumerable<string> devFolders) =>
        PackageList.Find(id) is { Usable: true }
        || devFolders.Any(f => Manifests.Read(Path.Combine(f, "bridge-package.json")).Manifest is { } m
                               && m.Id == id && Manifests.KitProblem(m) == null);

    /// <summary>
    /// A non-object answer, or one that fails to deserialize, gives null instead of throwing.
    /// </summary>
    public async Task<T?> AskAddOn<T>(string id, string method, object param, TimeSpan wait) where T : class
    {
        var answer = await Ask(id, method, param, wait);
        try
        {
            return answer is { ValueKind: JsonValueKind.Object } o ? o.Deserialize<T>(Rpc.Json) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // A call to an add-on's back end, starting it if needed: null when it didn't answer,
    // an empty object when it answered nothing.
    async Task<JsonElement?> Ask(string id, string method, object param, TimeSpan? wait = null)
    {
        // Null when the back end can't be started or has no link.
        if (!await EnsureLinked(id) || !_links.TryGetValue(id, out var link)) return null;
        try
        {
            // Waits ten seconds unless the caller gives a different time. Only Plain and timeout
            // failures turn into null; other exceptions reach the caller.
            var answer = await link.Call(method, JsonSerializer.SerializeToElement(param, Rpc.Json))
                                   .WaitAsync(wait ?? TimeSpan.FromSeconds(10));
            // An answer with no content becomes {}, so null keeps meaning no answer.
            return answer ?? JsonSerializer.SerializeToElement(new { });
        }
        catch (Exception ex) when (ex is Plain or TimeoutException)
        {
            Log.Warn($"packages: {id} {method}: {ex.Message}");
            return null;
        }
    }

    // Whether a page is one the add-on's manifest names ("" is its main page).
    internal static bool MayShow(PackageManifest m, string page) =>
        page == "" || new[] { m.Contributes?.Tab?.Page, m.Contributes?.Icon?.Page,
                              m.Contributes?.Flyout?.Page, m.Contributes?.Overlay?.Page }
            .Concat(m.Contributes?.Settings?.Select(s => s.Page) ?? []).Concat(m.Contributes?.Flyouts?.Select(f => f.Page) ?? [])
            .Any(p => p == page);

    // What an add-on must bring up to be ready at start: its back end (when it has a
    // program and something that uses it) and its bar page (a tab or an icon), unless
    // its window is the bar's own.
    internal static (bool BackEnd, bool BarPage) ReadyParts(PackageManifest m)
    {
        // For example, an add-on with a program and only a settings section needs its back end but
        // no bar page. One whose window kind is bar needs neither.
        var c = m.Contributes;
        // && binds tighter than ||: the first clause covers bar and overlay contributions, and any
        // non-empty list, background or power also counts as use.
        bool usesBackEnd = c != null && (c.Tab != null || c.Icon != null || c.Flyout != null || c.Overlay != null)
                           || c?.Flyouts?.Count > 0 || c?.Settings?.Count > 0 || c?.Search?.Count > 0
                           || c?.Background == true || c?.Power?.Count > 0;
        bool barWindow = m.Window?.Kind == "bar";
        bool backEnd = m.Exe != null && usesBackEnd && !barWindow;
        bool barPage = m.Ui != null && (c?.Tab ?? c?.Icon) != null && !barWindow;
        return (backEnd, barPage);
    }

    /// <summary>
    /// Every shown add-on is brought up in parallel. Each waits up to ReadyTime for its back end,
    /// then, only if that worked and a screen is known, about twelve seconds (120 × 100 ms) for its
    /// bar page.
    /// </summary>
    async Task<PackagesReady> MakeReady(Screen? screen)
    {
        var results = await Task.WhenAll(_packages.Where(p => Shown(p.Id) != null).ToList().Select(async p =>
        {
            var m = p.Manifest;
            var (backEnd, barPage) = ReadyParts(m);
            string? why = null;
            try
            {
                if (backEnd)
                {
                    var linking = EnsureLinked(p.Id);
                    var done = await Task.WhenAny(linking, Task.Delay(ReadyTime));
                    // linking.Result is read only when linking is the task that finished.
                    if (done != linking || !linking.Result) why = "its program didn't start";
                }
                if (why == null && barPage && screen != null)
                {
                    string name = (m.Contributes?.Tab ?? m.Contributes?.Icon)?.Page ?? "";
                    var view = _views.FirstOrDefault(v => v.Host == screen && v.Id == p.Id && v.Page == name && v.Layer == "page");
                    if (view == null)
                    {
                        view = new View { Host = screen, Id = p.Id, Page = name, Layer = "page" };
                        _views.Add(view);
                        // Create runs without being awaited. The loop below watches IsReady, and
                        // ends early if the view is removed, as happens when Create fails.
                        _ = Create(view, p);
                    }
                    // Give the page a few seconds to report it's up.
                    for (int i = 0; i < 120 && !view.IsReady && _views.Contains(view); i++)
                        await Task.Delay(100);
                    if (!view.IsReady) why = "its page didn't load";
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or TimeoutException)
            {
                why = "it couldn't be started";
                Log.Warn("packages: " + p.Id + " at start: " + ex.Message);
            }
            if (why != null) Log.Warn("packages: " + p.Id + " isn't ready: " + why);
            return new PackageReady { Id = p.Id, Name = m.ShortName ?? m.Name, Ok = why == null, Why = why };
        }));
        Log.Info($"packages: {results.Count(r => r.Ok)} of {results.Length} ready at start");
        return new PackagesReady { Packages = [.. results] };
    }

    void Layout(PackageLayout l, Screen screen)
    {
        // Only shown add-ons that have a UI get views.
        var p = Shown(l.Id);
        if (p?.Manifest.Ui == null) return;
        string page = l.Page ?? "";
        // Any layer other than overlay or inset is treated as page.
        string layer = l.Layer is "overlay" or "inset" ? l.Layer : "page";
        // An overlay layout is accepted only for the manifest's overlay page.
        if (!MayShow(p.Manifest, page) ||
            (layer == "overlay" && p.Manifest.Contributes?.Overlay?.Page != page))
            return;                           // a layout for what isn't the add-on's
        var v = _views.FirstOrDefault(x => x.Host == screen && x.Id == l.Id && x.Page == page && x.Layer == layer);
        if (v == null)
        {
            if (!l.Visible) return;           // nothing to hide
            v = new View { Host = screen, Id = l.Id, Page = page, Layer = layer };
            _views.Add(v);
            _ = Create(v, p);
        }
        // Only a change from hidden to visible links, focuses and reports tools. A change from
        // visible to hidden returns focus to the shell and, for a page, clears the bar's tools.
        bool was = v.Visible;
        v.Rect = l.Rect; v.Visible = l.Visible;
        Apply(v);
        if (v.Visible && !was)
        {
            if (p.Manifest.Exe != null) _ = EnsureLinked(p.Id);
            if (v.Controller != null) screen.Input.Focus(v.Controller);
            TellTools(v);
        }
        if (was && !v.Visible)
        {
            // the page gives the focus back to the shell
            screen.Input.Focus(screen.ShellView);
            if (v.Layer == "page")
                screen.Shell?.Notify(Methods.PackagesTools, new PackageTools { Id = v.Id });   // clear
        }
        // Called on every layout so the screen's glass follows the view's rect and visibility.
        _glassChanged(screen);
    }

    async Task Create(View v, InstalledPackage p)
    {
        // The visual and its rounded clip are made before the WebView, so Apply has something to
        // size. They start hidden until Apply shows them.
        var c = v.Host.Scene.Compositor;
        v.Visual = c.CreateContainerVisual();
        v.Shape = c.CreateRoundedRectangleGeometry();
        v.Visual.Clip = c.CreateGeometricClip(v.Shape);
        v.Visual.IsVisible = false;
        // Overlays and insets go above the shell's other children, and pages below them.
        if (v.Layer is "overlay" or "inset") v.Host.Scene.Shell.Children.InsertAtTop(v.Visual);
        else v.Host.Scene.Shell.Children.InsertAtBottom(v.Visual);
        try
        {
            var controller = await PackagePages.CreateAsync(v.Host.Window.Handle, v.Visual, p, v.Page, v.Host.Window.Scale);
            if (!_views.Contains(v)) { controller.Close(); return; }   // left while creating
            v.Controller = controller;
            // The peer is attached under the add-on's name and manifest, and is how the page's
            // calls are matched to this view.
            v.Peer = _rpc.Attach(controller.CoreWebView2, "package " + p.Id, p.Manifest);
            v.Host.Input.Watch(controller);
            Apply(v);
            if (v.Visible) v.Host.Input.Focus(controller);
        }
        catch (Exception ex)
        {
            // A failure removes the view, which also ends MakeReady's wait for it.
            Log.Error("packages: " + p.Id + "'s page couldn't be shown", ex);
            Remove(v);
        }
    }

    /// <summary>
    /// Does nothing until the controller exists; Create calls it again then.
    /// </summary>
    void Apply(View v)
    {
        if (v.Controller == null) return;
        float s = v.Host.Window.Scale;
        // Converts the DIP rect to whole pixels; for example, a 400×300 rect at scale 1.5 becomes
        // 600×450.
        var px = new Vector2(MathF.Round((float)v.Rect.W * s), MathF.Round((float)v.Rect.H * s));
        v.Visual!.Offset = new Vector3(MathF.Round((float)v.Rect.X * s), MathF.Round((float)v.Rect.Y * s), 0);
        v.Visual.Size = px;
        v.Shape!.Size = px;
        // Overlays get square corners; other views get a 16-DIP radius.
        v.Shape.CornerRadius = new Vector2(v.Layer == "overlay" ? 0 : 16 * s);
        // The controller's bounds are at least 1×1 pixel, even for an empty rect.
        v.Controller.Bounds = new Rectangle(0, 0, Math.Max(1, (int)px.X), Math.Max(1, (int)px.Y));
        v.Controller.IsVisible = v.Visible;
        v.Visual.IsVisible = v.Visible;
    }

    /// <summary>
    /// A view removed while it is still being created has no controller yet; Create closes that
    /// controller once it sees the view is gone. Failures to close or detach are ignored.
    /// </summary>
    void Remove(View v)
    {
        _views.Remove(v);
        if (v.Controller != null) { v.Host.Input.Forget(v.Controller); try { v.Controller.Close(); } catch { } }
        try { v.Host.Scene.Shell.Children.Remove(v.Visual); } catch { }
        _glassChanged(v.Host);
    }

    /// <summary>
    /// The view whose page is this peer, or null.
    /// </summary>
    View? ViewOf(Peer peer) => _views.FirstOrDefault(v => v.Peer == peer);
    Fly? FlyOf(Peer peer) => _flys.FirstOrDefault(f => f.Peer == peer);

    // An add-on's panel embedded in a desktop surface (packages.embed); no id or
    // rect takes the surface's panel away.
    async Task<bool> Embed(PackageEmbed e, Screen screen, Peer owner)
    {
        // A screen without desktop surfaces can't hold panels.
        if (screen.Surfaces == null) return false;
        // A missing id or rect takes the surface's panel away and always reports success.
        if (e.Id == null || e.Rect == null)
        {
            screen.Surfaces.Unembed(e.Surface);
            _flys.RemoveAll(f => f.Host == screen && f.Surface == e.Surface);
            return true;
        }
        var p = Shown(e.Id);
        if (p?.Manifest.Ui == null) return false;
        // The page is the named panel's, or the add-on's single flyout page ("" when that names
        // none). Null means the add-on has no such panel.
        string? page = e.Flyout != null
            ? p.Manifest.Contributes?.Flyouts?.FirstOrDefault(f => f.Id == e.Flyout)?.Page
            : p.Manifest.Contributes?.Flyout is { } flyout ? flyout.Page ?? "" : null;
        if (page == null) return false;       // not a panel it has
        var fly = _flys.FirstOrDefault(f => f.Host == screen && f.Surface == e.Surface && f.Id == e.Id && f.Page == page);
        if (fly == null)
        {
            _flys.RemoveAll(f => f.Host == screen && f.Surface == e.Surface);   // one panel per surface
            fly = new Fly { Host = screen, Id = e.Id, Surface = e.Surface, Page = page };
            _flys.Add(fly);
        }
        // The latest requester always becomes the owner and receives packages.sized.
        fly.Owner = owner;
        var sr = screen.Surfaces.RectOf(e.Surface);
        // The panel's rect is offset by the surface's origin; a surface at (100,50) with a rect at
        // (10,20) gives (110,70).
        fly.At = new Rect { X = (sr?.X ?? 0) + e.Rect.X, Y = (sr?.Y ?? 0) + e.Rect.Y, W = e.Rect.W, H = e.Rect.H };
        // Handed to the surface, which creates the WebView in its own visual. The peer is attached
        // and focus moved while it is being created.
        async Task<CoreWebView2CompositionController> Web(ContainerVisual visual)
        {
            var controller = await PackagePages.CreateAsync(screen.Window.Handle, visual, p, page,
                                                            screen.Window.Scale);
            fly.Peer = _rpc.Attach(controller.CoreWebView2, "package " + p.Id, p.Manifest);
            // Esc closes the surface's panel.
            controller.AcceleratorKeyPressed += (_, a) =>
            {
                if (a.VirtualKey != 27 || a.KeyEventKind != CoreWebView2KeyEventKind.KeyDown) return;
                a.Handled = true;
                _ = screen.Surfaces!.Close(new SurfaceClose { Id = e.Surface }, fly.Peer);
            };
            screen.Input.Focus(controller);
            return controller;
        }
        // A failed embed takes the panel entry away again.
        if (await screen.Surfaces.EmbedAsync(e.Surface, e.Rect, Web, true, 12) == null)
        {
            _flys.Remove(fly);
            return false;
        }
        // The back end is started after the panel is in place, without waiting.
        if (p.Manifest.Exe != null) _ = EnsureLinked(p.Id);
        return true;
    }

    // Who an add-on's page or panel is, and where it stands.
    public bool Owns(Peer peer) => ViewOf(peer) != null || FlyOf(peer) != null;
    public Screen? ScreenOf(Peer peer) => ViewOf(peer)?.Host ?? FlyOf(peer)?.Host;
    /// <summary>
    /// Pages use their rect's origin and panels their screen position; an unknown peer gets (0,0).
    /// </summary>
    public (double X, double Y) Offset(Peer peer) => ViewOf(peer) is { } v ? (v.Rect.X, v.Rect.Y)
                                                                         : FlyOf(peer) is { } f ? (f.At.X, f.At.Y) : (0, 0);

    // An add-on's page saying it's up.
    public bool Ready(Peer from)
    {
        // A panel only gets its environment.
        if (FlyOf(from) is { } f)
        {
            from.Notify("host.env", _env(f.Host));
            return true;
        }
        // A page gets its environment, is marked ready and receives any vouched passes. A
        // page-layer view also gets the open that was waiting for it. An unknown peer returns
        // false.
        if (ViewOf(from) is not { } v) return false;
        from.Notify("host.env", _env(v.Host));
        v.IsReady = true;
        HandPasses(v.Id, from);
        if (v.Layer == "page" && _toOpen.Remove(v.Id, out var opened))
            from.Notify("app.opened", opened);       // the open request that waited for the page
        return true;
    }

    // An add-on's page describing the glass panels under its content.
    public bool Glass(Peer from, GlassLayout layout)
    {
        // Glass from panels is accepted but ignored.
        if (FlyOf(from) != null) return true;
        var v = ViewOf(from);
        if (v == null) return false;
        // At most 64 panels are kept, replacing the page's previous list.
        v.Panels = layout.Panels.Take(64).ToList();
        _glassChanged(v.Host);
        return true;
    }

    // The add-ons' glass panels on a screen, in screen coordinates.
    public IEnumerable<GlassPanel> PanelsFor(Screen s) =>
        _views.Where(v => v.Host == s && v.Visible && v.Controller != null)
              .SelectMany(v => v.Panels.Select(p => new GlassPanel()
              {
                  Id = $"package:{v.Id}:{v.Layer}:{v.Page}:{p.Id}",
                  X = p.X + v.Rect.X, Y = p.Y + v.Rect.Y,
                  W = Math.Min(p.W, v.Rect.W), H = Math.Min(p.H, v.Rect.H), R = p.R
              }));

    // The add-on view under a point, overlays first.
    public (CoreWebView2CompositionController, Vector2)? At(Vector2 pt, Screen screen)
    {
        // Overlays are tested first: ordering a bool descending puts true first.
        foreach (var v in _views.Where(v => v.Host == screen && v.Visible && v.Controller != null)
                                .OrderByDescending(v => v.Layer == "overlay"))
        {
            // The bounds come from the visual, in pixels, and the visual's origin is returned with
            // the controller.
            var origin = new Vector2(v.Visual!.Offset.X, v.Visual.Offset.Y);
            if (pt.X >= origin.X && pt.Y >= origin.Y &&
                pt.X < origin.X + v.Visual.Size.X && pt.Y < origin.Y + v.Visual.Size.Y)
                return (v.Controller!, origin);
        }
        return null;
    }

    public void SetScale(Screen screen)
    {
        foreach (var v in _views.Where(v => v.Host == screen))
        {
            // The rasterization scale is updated before Apply recomputes the pixel sizes.
            if (v.Controller != null) v.Controller.RasterizationScale = screen.Window.Scale;
            Apply(v);
        }
    }

    public void HideAll(Screen screen)
    {
        // Hides every view on the screen but keeps it, so a later layout can show it again. Panels
        // on that screen are just forgotten.
        foreach (var v in _views.Where(v => v.Host == screen)) { v.Visible = false; Apply(v); }
        _flys.RemoveAll(f => f.Host == screen);
        _glassChanged(screen);
    }

    // Tells the shell which tools a visible tab page offers in the bar.
    void TellTools(View v)
    {
        // Sent only for a visible page-layer view on a screen with a shell. At most eight tools go
        // out, and a page with no tools set sends nulls.
        if (!v.Visible || v.Layer != "page" || v.Host.Shell is not { } shell) return;   // only a tab
        var t = v.Tools;
        shell.Notify(Methods.PackagesTools, new PackageTools
        {
            Id = v.Id,
            Back = t?.Back, Forward = t?.Forward, Reload = t?.Reload,
            Tools = t?.Tools is { } l ? l.Take(8).ToList() : null
        });
    }

    // Asks each shown add-on's search groups about the query, in parallel; past
    // 200 letters or empty, nothing is asked.
    void Search(PackageSearch q, Peer shell)
    {
        if (q.Query.Length is > 200 or 0) return;
        // Each search group of each shown add-on with a program gets its own pool task. Ask runs
        // on the UI thread through OnUi, and results go back to the asking shell tagged with the
        // query's Ask.
        foreach (var p in _packages.Where(p => Shown(p.Id) != null && p.Manifest.Exe != null))
            foreach (var g in p.Manifest.Contributes?.Search ?? [])
                _ = Task.Run(async () =>
                {
                    var answer = await OnUi(() => Ask(p.Id, "search.query", new { group = g.Id, query = q.Query }));
                    var results = Results(answer);
                    if (results != null) _ui.TryEnqueue(() => shell.Notify(
                        Methods.PackagesResults, new PackageResults
                        {
                            Ask = q.Ask, Package = p.Id, Group = g.Id, Label = g.Group, Order = g.Order, Results = results
                        }));
                });
    }

    // The results an add-on's search answer holds: up to 20 items, off-shape ones skipped.
    internal static List<PackageResult>? Results(JsonElement? answer)
    {
        // Only the first 20 array entries are looked at, so skipped items leave fewer. An item
        // needs a non-empty id and title; id, title and detail are cut to 200 characters and the
        // icon to 32.
        if (answer is not { ValueKind: JsonValueKind.Object } a) return null;
        if (!a.TryGetProperty("results", out var list) || list.ValueKind != JsonValueKind.Array) return null;
        return list.EnumerateArray().Take(20)
            .Where(r => r.ValueKind == JsonValueKind.Object)
            .Select(r => new PackageResult
            {
                Id = Text(r, "id", 200) ?? "", Title = Text(r, "title", 200) ?? "",
                Detail = Text(r, "detail", 200), Icon = Text(r, "icon", 32)
            })
            .Where(r => r.Id != "" && r.Title != "").ToList();
    }

    // Whether the add-on's own settings rows name a key.
    internal static bool NamesSetting(PackageManifest m, string key) =>
        (m.Contributes?.Settings ?? []).SelectMany(x => x.Rows ?? []).Any(r => r.Key == key);

    /// <summary>
    /// An empty string counts as missing, and a longer one is cut; a 250-character title keeps its
    /// first 200 characters.
    /// </summary>
    static string? Text(JsonElement o, string name, int max) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } s
            ? (s.Length <= max ? s : s[..max]) : null;

    // Runs work on the UI thread and hands back its result.
    Task<T> OnUi<T>(Func<Task<T>> work)
    {
        // The work is queued on the UI thread and its result or exception is passed through. If
        // the dispatcher refuses the work, the task is cancelled.
        var done = new TaskCompletionSource<T>();
        if (!_ui.TryEnqueue(async () =>
        {
            try { done.TrySetResult(await work()); }
            catch (Exception e) { done.TrySetException(e); }
        })) done.TrySetCanceled();   // window gone
        return done.Task;
    }

    // An add-on's settings as JSON: from its store for one without a program,
    // else from its back end.
    async Task<object> SettingsOf(string id)
    {
        // A back end that doesn't answer with a string json field gives {} and an error that names
        // the add-on.
        var p = Shown(id);
        if (p == null) return new PackageSettings { Json = "{}", Error = "That app isn't shown in Bridge." };
        if (p.Manifest.Exe == null) return new PackageSettings { Json = PackageStore.For(id).AllSettings() };
        var a = await Ask(id, "settings.all", new { });
        return a is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty("json", out var j) && j.ValueKind == JsonValueKind.String
            ? new PackageSettings { Json = j.GetString()! }
            : new PackageSettings { Json = "{}", Error = p.Name + " stopped. Try again." };
    }

    // One of the add-on's settings set, only through a key its own rows name.
    async Task<bool> SetSetting(PackageSettingSet s)
    {
        // Without a program, the value is written to the add-on's store directly, and a Plain
        // failure means false. With a program, success means the back end answered.
        var p = Shown(s.Id);
        if (p == null) return false;
        if (!NamesSetting(p.Manifest, s.Key)) return false;
        if (p.Manifest.Exe == null)
        {
            try { PackageStore.For(s.Id).SetSetting(s.Key, s.Json); return true; }
            catch (Plain) { return false; }    // a value that can't keep
        }
        return await Ask(s.Id, "settings.set", new { key = s.Key, json = s.Json }) != null;
    }

    // Asks the page to choose among the add-ons that can take an intent; no answer
    // within two minutes is no choice.
    async Task<(InstalledPackage, bool)?> Choose(Intents.Resolution r, Peer page)
    {
        // A fresh id is registered for intent.chosen to complete before the page is asked. The
        // entry is removed whichever way the wait ends.
        var ask = Guid.NewGuid().ToString("N");
        var answer = new TaskCompletionSource<IntentChosen>();
        _choosing[ask] = answer;
        page.Notify("intent.choose", new IntentChoice
        {
            Ask = ask, Choices = r.Choices.Select(c => new IntentHandler { Id = c.Id, Name = c.Name }).ToList()
        });
        var done = await Task.WhenAny(answer.Task, Task.Delay(TimeSpan.FromMinutes(2)));
        _choosing.Remove(ask);
        // An answer without an id, or with an id that isn't among the choices, is no choice.
        // Otherwise the choice comes back with whether Always was true.
        if (done != answer.Task || await answer.Task is not { Id: { } id }) return null;
        var chosen = r.Choices.FirstOrDefault(c => c.Id == id);
        return chosen == null ? null : (chosen, (await answer.Task).Always == true);
    }

    /// <summary>
    /// Stops the watch, the timer and the hand-over host, and disposes every link; views and panels
    /// are left to StopAll.
    /// </summary>
    public void Dispose()
    {
        _watch?.Dispose();
        _passes?.Dispose();
        _handOver?.Dispose();
        foreach (var l in _links.Values) l.Dispose();
        _links.Clear();
    }

    /// <summary>
    /// Background add-ons that are shown and have a program; Start links these.
    /// </summary>
    bool RunsInBackground(InstalledPackage p) =>
        Shown(p.Id) != null && p.Manifest.Contributes?.Background == true && p.Manifest.Exe != null;

    /// <summary>
    /// One WebView page of an add-on on one screen, matched by host, id, page and layer. Visual and
    /// Shape are set when Create starts, while Controller and Peer stay null until it finishes.
    /// </summary>
    sealed class View
    {
        public required Screen Host;
        public required string Id;
        public required string Page;
        public required string Layer;            // page, inset or overlay
        public ContainerVisual? Visual;
        public CompositionRoundedRectangleGeometry? Shape;
        public CoreWebView2CompositionController? Controller;
        public Peer? Peer;
        public bool Visible;
        public PageTools? Tools;                 // the page's bar tools, set through tools.set
        public bool IsReady;                     // the page said it's up
        /// <summary>
        /// In DIPs, on the screen; Apply scales it to pixels.
        /// </summary>
        public Rect Rect = new();
        /// <summary>
        /// Relative to the page, replaced by Glass and offset by PanelsFor.
        /// </summary>
        public IReadOnlyList<GlassPanel> Panels = [];
    }

    // An add-on's panel embedded in a desktop surface (packages.embed).
    sealed class Fly
    {
        public required Screen Host;
        public required string Id;
        public required string Surface;      // the desktop surface it sits in
        public Peer? Peer;                   // its page
        public Peer? Owner;                  // the page that asked for it — gets packages.sized
        /// <summary>
        /// Empty when the flyout names no page of its own.
        /// </summary>
        public string Page = "";
        public Rect At = new();              // screen coordinates of its rect
    }
}
