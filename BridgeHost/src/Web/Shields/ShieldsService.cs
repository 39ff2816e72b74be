using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Bridge.Host.Storage;
using Bridge.Kit.Storage;
using Bridge.Kit.Web;
using Windows.System;

namespace Bridge.Host.Web.Shields;

/// <summary>
/// The ad shield. The filter lists are compiled into network rules, cosmetic rules and
/// scriptlets, which are built into a browser extension and installed in the profile.
/// The sites with Shields off are handed to the extension's control page.
/// </summary>
internal sealed class ShieldsService
{
    public const string Name = "Bridge Shields";

    private static string Dir => Path.Combine(Paths.Root, "Shields");
    private static string ListDir => Path.Combine(Dir, "lists");
    private static string ExtDir => Path.Combine(Dir, "extension");
    private static string Templates => Path.Combine(AppContext.BaseDirectory, "Shields");

    private static readonly (string file, string url)[] Lists =
    [
        ("easylist.txt", "https://easylist.to/easylist/easylist.txt"),
        ("easyprivacy.txt", "https://easylist.to/easylist/easyprivacy.txt"),
        ("ublock-filters.txt", "https://raw.githubusercontent.com/uBlockOrigin/uAssets/master/filters/filters.txt"),
        ("ublock-quick-fixes.txt", "https://raw.githubusercontent.com/uBlockOrigin/uAssets/master/filters/quick-fixes.txt"),
        ("ublock-unbreak.txt", "https://raw.githubusercontent.com/uBlockOrigin/uAssets/master/filters/unbreak.txt")
    ];

    private static readonly HashSet<string> Implemented =
    [
        "set", "set-constant", "aopr", "aopw", "abort-on-property-read", "abort-on-property-write",
        "json-prune", "json-prune-fetch-response", "json-prune-xhr-response",
        "trusted-replace-fetch-response", "trusted-rpfr", "trusted-replace-xhr-response",
        "nostif", "no-setTimeout-if", "nano-stb", "nowoif", "no-window-open-if"
    ];

    private readonly Settings _settings;
    private readonly nint _hwnd;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private CoreWebView2CompositionController? _control;
    private Timer? _daily;

    public string? ExtensionId { get; private set; }
    public HashSet<string> SessionOff { get; } = new(StringComparer.OrdinalIgnoreCase);
    public CoreWebView2Profile? Profile => _control?.CoreWebView2.Profile;
    public bool Ready => ExtensionId != null;

    public ShieldsService(Settings settings, nint hwnd)
    {
        _settings = settings;
        _hwnd = hwnd;
    }

    public async Task StartAsync()
    {
        try
        {
            var options = WebHost.Env.CreateCoreWebView2ControllerOptions();
            options.ProfileName = "Default";
            _control = await WebHost.Env.CreateCoreWebView2CompositionControllerAsync(_hwnd, options);
            // This hidden controller is only used to drive the extension's control page and to
            // manage the profile.
            _control.IsVisible = false;

            var existing = (await _control.CoreWebView2.Profile.GetBrowserExtensionsAsync())
                .FirstOrDefault(x => x.Name == Name);
            // A missing manifest forces a rebuild even when the profile still lists the extension,
            // since the folder it was loaded from is gone.
            if (existing is null || !File.Exists(Path.Combine(ExtDir, "manifest.json")))
            {
                if (HaveLists()) await RebuildAsync();
                else Log.Info("shields: no filter lists yet; they download in the background");
            }
            else
            {
                ExtensionId = existing.Id;
            }
            if (ExtensionId != null) await ApplyAsync();
            Log.Info("shields: " + (Ready ? "on" : "waiting for lists"));
        }
        catch (Exception ex) { Log.Error("shields: couldn't start: " + ex.Message); }

        var ui = DispatcherQueue.GetForCurrentThread();
        // The timer fires on a pool thread, and the work is sent to the UI dispatcher for
        // WebView2. The first check runs one minute after start, then once every 24 hours.
        _daily = new Timer(_ => ui.TryEnqueue(async () => await UpdateListsSafe()),
            null, TimeSpan.FromMinutes(1), TimeSpan.FromHours(24));
    }

    private async Task UpdateListsSafe() { try { await UpdateListsAsync(); } catch (Exception ex) { Log.Error("shields: updating the lists", ex); } }

    private static bool HaveLists() => Lists.All(l => File.Exists(Path.Combine(ListDir, l.file)));

    /// <summary>
    /// Lists don't go stale that fast, so once a day is plenty.
    /// Only rebuilds when a file actually changed.
    /// </summary>
    public async Task UpdateListsAsync()
    {
        // The age limit is 23 hours rather than 24, so the daily timer still finds a list due when
        // its tick lands a little early.
        var due = Lists.Where(l => !new FileInfo(Path.Combine(ListDir, l.file)).Exists
            || DateTime.Now - new FileInfo(Path.Combine(ListDir, l.file)).LastWriteTime > TimeSpan.FromHours(23)).ToList();
        if (due.Count == 0) return;

        Directory.CreateDirectory(ListDir);
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Bridge-Shields/1.0");
        var changed = false;
        foreach (var (file, url) in due)
        {
            try
            {
                var text = await http.GetStringAsync(url);
                // A short response is skipped without touching the file, so the list stays due and
                // is fetched again on the next tick.
                if (text.Length < 1000) continue; // an error page, not a list
                var path = Path.Combine(ListDir, file);
                // An unchanged download only touches the timestamp. The list then counts as fresh
                // for another day without triggering a rebuild.
                if (File.Exists(path) && File.ReadAllText(path) == text)
                {
                    File.SetLastWriteTime(path, DateTime.Now);
                    continue;
                }
                File.WriteAllText(path, text);
                changed = true;
            }
            catch (Exception ex) { Log.Warn($"shields: couldn't update {file}: {ex.Message}"); }
        }
        // A rebuild needs every list. After a partial first download it waits until the missing
        // ones arrive.
        if (changed && HaveLists()) await RebuildAsync();
    }

    private async Task RebuildAsync()
    {
        // Rebuilds are serialized, because two at once would write the same extension folder and
        // install it twice.
        await _gate.WaitAsync();
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var (stats, count) = await Task.Run(() =>
            {
                // The lists are read here, off the UI thread: they're a few megabytes and
                // the shell has to stay awake while they're parsed and written out.
                var lines = new List<string>();
                foreach (var (file, _) in Lists) lines.AddRange(File.ReadLines(Path.Combine(ListDir, file)));
                var network = new NetworkEngine();
                var cosmetic = new CosmeticEngine();
                network.Load(lines);
                cosmetic.Load(lines);
                // Hosts that opt out of generic hiding are known from the network rules, so the
                // cosmetic engine takes them from there.
                cosmetic.GenericHideHosts = network.GenericHideHosts.ToHashSet();

                // Only scriptlets that the bundled script implements go into the table.
                var table = JsonSerializer.Serialize(cosmetic.ScriptletTable(Implemented.Contains));
                var content = File.ReadAllText(Path.Combine(Templates, "scriptlets.js"))
                    .Replace("__BRIDGE_RULES__", table);
                var built = ShieldsBuilder.Build(ExtDir, network, cosmetic, content, Templates);
                return (built, lines.Count);
            });

            // The old one is removed first, otherwise two extensions run the same code.
            var profile = _control!.CoreWebView2.Profile;
            foreach (var ext in await profile.GetBrowserExtensionsAsync())
                if (ext.Name == Name) await ext.RemoveAsync();
            var installed = await profile.AddBrowserExtensionAsync(ExtDir);
            ExtensionId = installed.Id;
            // A fresh install comes up enabled, so the ads setting has to be applied again after
            // every rebuild.
            if (!_settings.ShieldsAds) await installed.EnableAsync(false);

            Log.Info($"shields: built {stats.Rules} rules from {count} lines and installed in {sw.ElapsedMilliseconds} ms");
            await ApplyAsync();
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The way into the background document is the extension's own html by URL, so there
    /// is no second copy of the settings to drift. Reading the page's title back is how
    /// the answer comes out.
    /// </summary>
    private async Task ApplyAsync()
    {
        // Up to four attempts, one second apart. Each waits at most three seconds, so a page that
        // never answers costs about fifteen seconds before giving up. Only the last attempt logs a
        // warning.
        for (var i = 0; i < 4; i++)
        {
            if (await ApplyOnceAsync(i == 3)) return;
            await Task.Delay(1000);
        }
    }

    private async Task<bool> ApplyOnceAsync(bool last)
    {
        var web = _control?.CoreWebView2;
        // Returning true with nothing to apply stops the retry loop instead of spinning four
        // times.
        if (web is null || ExtensionId is null) return true;

        var done = new TaskCompletionSource<string>();
        EventHandler<object> titled = (_, _) =>
        {
            if (web.DocumentTitle.StartsWith("done") || web.DocumentTitle.StartsWith("error"))
                done.TrySetResult(web.DocumentTitle);
        };
        EventHandler<CoreWebView2NavigationCompletedEventArgs> navigated = (_, e) =>
        {
            if (!e.IsSuccess) done.TrySetResult($"navigation failed: {e.WebErrorStatus} {e.HttpStatusCode}");
        };
        web.DocumentTitleChanged += titled;
        web.NavigationCompleted += navigated;

        // Both the remembered and the session-only sites go in. The list travels as escaped JSON
        // in the fragment, so the control page reads it without a request.
        var off = _settings.ShieldsOff.Union(SessionOff).ToList();
        // The same URL twice no longer navigates, and the #fragment isn't part of the
        // resource, so a counter does it.
        web.Navigate($"chrome-extension://{ExtensionId}/control.html?t={Environment.TickCount64}#{Uri.EscapeDataString(JsonSerializer.Serialize(off))}");

        // The answer arrives only through the page title, or through a failed navigation. Three
        // seconds without either counts as no answer.
        var finished = await Task.WhenAny(done.Task, Task.Delay(3000));
        web.DocumentTitleChanged -= titled;
        web.NavigationCompleted -= navigated;

        // An "error" title ends the wait early but still counts as a failure, so the loop tries
        // again.
        var ok = finished == done.Task && done.Task.Result.StartsWith("done");
        if (ok) Log.Info("shields: applied (" + done.Task.Result + ")");
        else if (last) Log.Warn("shields: the sites with Shields off weren't applied ("
            + (finished == done.Task ? done.Task.Result : "no answer") + ")");
        return ok;
    }

    /// <summary>
    /// Counts the requests blocked by the client on a page, starting from zero at each navigation.
    /// </summary>
    public async Task WatchAsync(CoreWebView2 web, Action<int> blocked)
    {
        var count = 0;
        // Redirects keep the running count, because they belong to the same page load.
        web.NavigationStarting += (_, e) => { if (!e.IsRedirected) { count = 0; blocked(0); } };
        try
        {
            web.GetDevToolsProtocolEventReceiver("Network.loadingFailed").DevToolsProtocolEventReceived +=
                (_, e) => { if (e.ParameterObjectAsJson.Contains("ERR_BLOCKED_BY_CLIENT")) blocked(++count); };
            // Zero buffer sizes turn on the network events without keeping response bodies around.
            await web.CallDevToolsProtocolMethodAsync("Network.enable", "{\"maxTotalBufferSize\":0,\"maxResourceBufferSize\":0}");
        }
        catch (Exception ex) { Log.Warn("shields: can't count blocked requests: " + ex.Message); }
    }

    /// <summary>Adds the extension to another profile, such as the private one.</summary>
    public async Task InstallInto(CoreWebView2Profile profile)
    {
        try
        {
            // The check is by name, so a profile that already has the extension keeps it as it is.
            if ((await profile.GetBrowserExtensionsAsync()).Any(x => x.Name == Name)) return;
            var ext = await profile.AddBrowserExtensionAsync(ExtDir);
            if (!_settings.ShieldsAds) await ext.EnableAsync(false);
        }
        catch (Exception ex) { Log.Warn("shields: couldn't add to the private profile: " + ex.Message); }
    }

    /// <summary>Turns Shields on or off for a site, for the session or remembered in the settings.</summary>
    public async Task SetSiteAsync(string host, bool on, bool remember = true)
    {
        // Hosts are lowered so the settings list matches regardless of case. SessionOff also
        // ignores case.
        host = host.ToLowerInvariant();
        if (!remember)
        {
            // Private windows are disposable; they don't get to change the profile.
            if (on) SessionOff.Remove(host); else SessionOff.Add(host);
        }
        else
        {
            if (on) _settings.ShieldsOff.Remove(host);
            else if (!_settings.ShieldsOff.Contains(host)) _settings.ShieldsOff.Add(host);
            _settings.Save();
        }
        await ApplyAsync();
    }

    public async Task SetAdsAsync(bool on)
    {
        _settings.ShieldsAds = on;
        _settings.Save();
        // The setting is saved even before any extension exists. A later rebuild or install reads
        // it and applies it then.
        if (_control is null || ExtensionId is null) return;
        var extension = (await _control.CoreWebView2.Profile.GetBrowserExtensionsAsync())
            .FirstOrDefault(x => x.Id == ExtensionId);
        if (extension is not null) await extension.EnableAsync(on);
    }
}
