using System.Drawing;
using System.Globalization;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Bridge.Host.Contracts;
using Bridge.Host.Storage;
using Bridge.Host.Web.Shields;
using Bridge.Kit.Composition;
using Bridge.Kit.Ipc;
using Bridge.Kit.Storage;
using Bridge.Kit.Web;
using Microsoft.Web.WebView2.Core;
using Windows.System;
using Windows.UI.Composition;

namespace Bridge.Host.Web;

/// <summary>
/// The browser's tabs: a WebView2 composition controller each, drawn under the shell's page on the screen that shows
/// it. A tab tells that screen's shell how it stands (page.state) and asks it what to do (page.ask, page.menu,
/// page.new, page.popup); its visits go to the history, its downloads to the downloads.
/// </summary>
internal sealed class Pages
{
    readonly Compositor _compositor;
    readonly Settings _settings;
    readonly DispatcherQueueTimer _players;
    readonly List<Tab> _tabs = [];
    int _next, _asks;

    public Pages(Compositor compositor, Rpc rpc, Settings settings)
    {
        _compositor = compositor;
        _settings = settings;
        Downloads.Announce = (method, value) => All?.Invoke(method, value!);
        // A download that can neither resume nor be fetched where it came from opens again in a new tab.
        Downloads.Retry = url => Active?.Invoke().Shell?.Notify(Methods.PageNew, new PageNew { From = "", Url = url });
        // The pages' players are read every two seconds while they have something to show.
        _players = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _players.Interval = TimeSpan.FromSeconds(2);
        _players.Tick += (_, _) =>
        {
            foreach (var t in _tabs.Where(t => t.Media is not null || t.Web?.IsDocumentPlayingAudio == true).ToList()) _ = ReadMedia(t);
        };
        _players.Start();
    }

    public Action<string, object>? All { get; init; }
    public Func<Screen>? Active { get; init; }
    public ShieldsService Shields { get; set; } = null!;
    public Action<Screen, object?>? FocusView { get; set; }
    public History History { get; } = new();
    public Downloads Downloads { get; } = new();
    public Bookmarks Bookmarks { get; } = new();

    public event Action<CoreWebView2Controller>? Closed;
    public event Action<Screen, string>? MovedAway;
    public event Action? MediaChanged;

    // ---- tabs ----

    /// <summary>
    /// A new tab on the screen that asked, private ones in the private profile; a tab the shell already has is taken
    /// back, from whichever screen showed it.
    /// </summary>
    public async Task<object?> Open(PageOpen open, Screen screen)
    {
        if (open.Id is { } id && Of(id) is { } known)
        {
            if (known.Screen != screen) Move(known, screen);
            State(known);
            return new PageId { Id = known.Id };
        }
        var tab = new Tab
        {
            Id = open.Id ?? $"page-{++_next}",
            Private = open.Private == true,
            Screen = screen,
            Pending = Address(open.Url, _settings.SearchEngine),
            Visual = _compositor.CreateContainerVisual(),
            Shape = _compositor.CreateRoundedRectangleGeometry(),
        };
        tab.Visual.Clip = _compositor.CreateGeometricClip(tab.Shape);
        tab.Visual.IsVisible = false;
        screen.Scene.Shell.Children.InsertAtBottom(tab.Visual);
        _tabs.Add(tab);
        try
        {
            var options = WebHost.Env.CreateCoreWebView2ControllerOptions();
            options.ProfileName = tab.Private ? "Private" : "Default";
            options.IsInPrivateModeEnabled = tab.Private;
            var view = await WebHost.Env.CreateCoreWebView2CompositionControllerAsync(screen.Window.Handle, options);
            if (!_tabs.Contains(tab)) { view.Close(); return new PageId { Id = tab.Id }; }   // closed while it was made
            await Wire(tab, view);
        }
        catch (Exception ex)
        {
            Log.Error("pages: a tab couldn't be made", ex);
            Drop(tab);
            throw new Plain("The page couldn't be opened.");
        }
        return new PageId { Id = tab.Id };
    }

    async Task Wire(Tab t, CoreWebView2CompositionController view)
    {
        view.ParentWindow = t.Screen.Window.Handle;        // the screen it is on now, should it have moved meanwhile
        view.RootVisualTarget = Native.AsComObject(t.Visual);
        view.ShouldDetectMonitorScaleChanges = false;
        view.RasterizationScale = t.Screen.Window.Scale;
        view.DefaultBackgroundColor = Color.White;
        t.View = view;
        var web = view.CoreWebView2;
        if (t.Private) await Shields.InstallInto(web.Profile);
        Track(web.Profile);
        await web.AddScriptToExecuteOnDocumentCreatedAsync(Volume.Script);
        await web.AddScriptToExecuteOnDocumentCreatedAsync(WebMedia.Script);
        if (!_tabs.Contains(t)) return;                    // closed meanwhile
        _ = Shields.WatchAsync(web, n => { t.Blocked = n; t.Screen.Shell?.Notify(Methods.ShieldsBlocked, ShieldsOf(t, t.Id)); });

        web.NavigationStarting += (_, e) =>
        {
            t.Loading = true; t.Error = null; t.CertError = false;
            if (!e.IsRedirected)
            {
                t.Popups.Clear();
                // The site's icon from the history straight away; a private tab keeps its own while it stays on the site.
                t.Favicon = (t.Private ? null : History.IconFor(e.Uri)) ?? (HostOf(e.Uri) == t.Host ? t.Favicon : null);
            }
            State(t);
        };
        web.SourceChanged += (_, e) => { if (!e.IsNewDocument) Visited(t); State(t); };   // a page that moved on by itself
        web.HistoryChanged += (_, _) => State(t);
        web.DocumentTitleChanged += (_, _) => { if (!t.Private) History.Title(web.Source, web.DocumentTitle); State(t); };
        web.FaviconChanged += async (_, _) =>
        {
            try { await Icon(t); }
            catch (Exception ex) { Log.Warn("pages: a page's icon: " + ex.Message); }
        };
        web.DOMContentLoaded += (_, _) => { t.Painted = true; if (t.Volume < 1) _ = Level(t); State(t); };
        web.NavigationCompleted += (_, e) =>
        {
            t.Loading = false; t.Painted = true;
            if (e.IsSuccess) Visited(t);
            else if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                t.Error = new PageError { Status = Name(e.WebErrorStatus), Code = e.HttpStatusCode };
            State(t);
            _ = ReadMedia(t);
        };
        web.ServerCertificateErrorDetected += (_, _) => { t.CertError = true; State(t); };
        web.IsMutedChanged += (_, _) => State(t);
        web.IsDocumentPlayingAudioChanged += (_, _) => _ = ReadMedia(t);
        web.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;                                  // a new window is a tab of the shell's, or a popup held back
            if (e.IsUserInitiated || t.AllowPopups) t.Screen.Shell?.Notify(Methods.PageNew, new PageNew { From = t.Id, Url = e.Uri });
            else
            {
                t.Popups.Add(e.Uri);
                t.Screen.Shell?.Notify(Methods.PagePopup, new PagePopup { Id = t.Id, Url = e.Uri, Count = t.Popups.Count });
            }
        };
        web.DownloadStarting += (_, e) => Downloads.Start(web, e, t.Private);
        web.PermissionRequested += (_, e) =>
        {
            var from = HostOf(e.Uri);
            Ask(t, new PageAsk { Kind = "permission", Host = from, Top = from != t.Host ? t.Host : null, Permission = Name(e.PermissionKind) }, e.GetDeferral(), a =>
            {
                e.State = a.Allow ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
                e.SavesInProfile = a.Remember == true;         // kept only when asked to: WebView2 keeps it otherwise
            });
        };
        web.BasicAuthenticationRequested += (_, e) =>
            Ask(t, new PageAsk { Kind = "signin", Host = HostOf(e.Uri), Challenge = e.Challenge }, e.GetDeferral(), a =>
            {
                if (a.Allow && a.User is { } user) { e.Response.UserName = user; e.Response.Password = a.Password ?? ""; }
                else e.Cancel = true;
            });
        web.ContextMenuRequested += (_, e) => Menu(t, e);
        web.Find.MatchCountChanged += (_, _) => Found(t);
        web.Find.ActiveMatchIndexChanged += (_, _) => Found(t);
        view.GotFocus += (_, _) => t.Screen.Shell?.Notify(Methods.PageFocused, new PageId { Id = t.Id });
        view.AcceleratorKeyPressed += (_, e) => Key(t, e);

        t.Screen.Input.Watch(view);
        Apply(t);
        web.Navigate(t.Pending ?? "about:blank");
        t.Pending = null;
    }

    /// <summary>Where the tab is drawn and whether it shows, on the screen that lays it out.</summary>
    public void Layout(PageLayout layout, Screen screen)
    {
        if (Of(layout.Id) is not { } t) return;
        if (t.Screen != screen) Move(t, screen);
        var was = t.Visible;
        t.Rect = layout.Rect ?? t.Rect;
        t.R = layout.R ?? t.R;
        t.Visible = layout.Visible;
        Apply(t);
        if (was && !t.Visible) FocusView?.Invoke(screen, null);   // the shell takes the keyboard back
    }

    public Task<object?> Go(PageGo go)
    {
        if (Of(go.Id) is not { } t) return Done(false);
        if (t.Web is not { } web)
        {
            if (go.Url is not null) t.Pending = Address(go.Url, _settings.SearchEngine);   // for when the view is up
            return Done(go.Url is not null);
        }
        switch (go.Action)
        {
            case "back": if (web.CanGoBack) web.GoBack(); break;
            case "forward": if (web.CanGoForward) web.GoForward(); break;
            case "reload": web.Reload(); break;
            case "stop": web.Stop(); break;
            default:
                try { web.Navigate(Address(go.Url, _settings.SearchEngine)); }
                catch (ArgumentException) { throw new Plain("That address can't be opened."); }
                break;
        }
        return Done(true);
    }

    public Task<object?> Close(PageId id)
    {
        if (Of(id.Id) is not { } t) return Done(false);
        Drop(t);
        return Done(true);
    }

    public void Focus(PageId id)
    {
        if (Of(id.Id) is { View: { } view } t) FocusView?.Invoke(t.Screen, view);
    }

    /// <summary>The shown tab under a point of the screen, with where its view starts, in the window's pixels.</summary>
    public (CoreWebView2CompositionController, Vector2)? At(Vector2 point, Screen screen)
    {
        foreach (var t in _tabs)
        {
            if (t.Screen != screen || !t.Visible || t.View is null) continue;
            var origin = new Vector2(t.Visual.Offset.X, t.Visual.Offset.Y);
            if (point.X >= origin.X && point.Y >= origin.Y && point.X < origin.X + t.Visual.Size.X && point.Y < origin.Y + t.Visual.Size.Y)
                return (t.View, origin);
        }
        return null;
    }

    /// <summary>Hides the screen's tabs, kept for its shell to take back when it has loaded again.</summary>
    public void HideAll(Screen screen)
    {
        foreach (var t in _tabs.Where(t => t.Screen == screen)) { t.Visible = false; Apply(t); }
    }

    public void SetScale(Screen screen)
    {
        foreach (var t in _tabs.Where(t => t.Screen == screen))
        {
            if (t.View is not null) t.View.RasterizationScale = screen.Window.Scale;
            Apply(t);
        }
    }

    public Task<object?> Mute(PageMute mute)
    {
        if (Of(mute.Id)?.Web is not { } web) return Done(false);
        web.IsMuted = mute.Muted;
        return Done(true);
    }

    /// <summary>Lets the tab open popups from now on, and opens the ones it was kept from.</summary>
    public Task<object?> AllowPopups(PageId id)
    {
        if (Of(id.Id) is not { } t) return Done(false);
        t.AllowPopups = true;
        foreach (var url in t.Popups) t.Screen.Shell?.Notify(Methods.PageNew, new PageNew { From = t.Id, Url = url });
        t.Popups.Clear();
        return Done(true);
    }

    public Task<object?> Answer(PageAnswer answer)
    {
        if (Of(answer.Id) is not { } t || !t.Asks.Remove(answer.Ask, out var done)) return Done(false);
        done(answer);
        return Done(true);
    }

    public Task<object?> MenuChoose(PageMenuChoice choice)
    {
        if (Of(choice.Id) is not { } t || !t.Menus.Remove(choice.Menu, out var done)) return Done(false);
        done(choice.Command);
        return Done(true);
    }

    public async Task<object?> Find(PageFind find)
    {
        if (Of(find.Id) is not { Web: { } web } t) return new Ack { Ok = false };
        if (find.Stop == true || string.IsNullOrEmpty(find.Text)) { web.Find.Stop(); t.Finding = null; }
        else if (find.Text != t.Finding)
        {
            var options = WebHost.Env.CreateFindOptions();
            options.FindTerm = find.Text;
            options.SuppressDefaultFindDialog = true;       // the shell has its own find bar
            options.ShouldHighlightAllMatches = true;
            t.Finding = find.Text;
            await web.Find.StartAsync(options);
        }
        else if (find.Back == true) web.Find.FindPrevious();
        else web.Find.FindNext();
        return Found(t);
    }

    /// <summary>The tab's back and forward list, or, given an entry, goes there.</summary>
    public async Task<object?> Entries(PageEntriesQuery query)
    {
        if (Of(query.Id)?.Web is not { } web) return new PageEntries();
        if (query.Go is { } entry)
        {
            await web.CallDevToolsProtocolMethodAsync("Page.navigateToHistoryEntry", JsonSerializer.Serialize(new { entryId = entry }));
            return new Ack { Ok = true };
        }
        using var doc = JsonDocument.Parse(await web.CallDevToolsProtocolMethodAsync("Page.getNavigationHistory", "{}"));
        var current = doc.RootElement.GetProperty("currentIndex").GetInt32();
        return new PageEntries
        {
            Entries = doc.RootElement.GetProperty("entries").EnumerateArray().Select((e, i) => new PageEntry
            {
                Entry = e.GetProperty("id").GetInt32(),
                Url = e.GetProperty("url").GetString() ?? "",
                Title = e.GetProperty("title").GetString() ?? "",
                Current = i == current,
            }).ToList()
        };
    }

    // ---- the site ----

    public async Task<object?> Info(PageId id) => Of(id.Id) is { Web: not null } t ? await InfoOf(t) : new SiteInfo { Id = id.Id };

    /// <summary>Sets one of the site's permissions, or the tab's zoom, and says how the site stands then.</summary>
    public async Task<object?> Site(SiteSet set)
    {
        if (Of(set.Id) is not { Web: { } web } t) return new SiteInfo { Id = set.Id };
        if (set.Zoom is { } zoom) t.View!.ZoomFactor = Math.Clamp(zoom, 0.25, 5);
        if (Enum.TryParse<CoreWebView2PermissionKind>(set.Permission, true, out var kind)
            && Enum.TryParse<CoreWebView2PermissionState>(set.State, true, out var state) && Origin(web.Source) is { Length: > 0 } origin)
            await web.Profile.SetPermissionStateAsync(kind, origin, state);
        return await InfoOf(t);
    }

    async Task<SiteInfo> InfoOf(Tab t)
    {
        var web = t.Web!;
        var origin = Origin(web.Source);
        List<Permission> permissions = origin == "" ? [] : (await web.Profile.GetNonDefaultPermissionSettingsAsync())
            .Where(p => string.Equals(p.PermissionOrigin.TrimEnd('/'), origin, StringComparison.OrdinalIgnoreCase))
            .Select(p => new Permission { Kind = Name(p.PermissionKind), State = Name(p.PermissionState) }).ToList();
        return new SiteInfo
        {
            Id = t.Id,
            Host = t.Host,
            Secure = Secure(t),
            Permissions = permissions,
            Cookies = origin == "" ? 0 : (await web.CookieManager.GetCookiesAsync(web.Source)).Count,
            Zoom = t.View!.ZoomFactor,
        };
    }

    /// <summary>Clears the browser's cookies and site data, or its cache, or both; false with no browser profile up yet.</summary>
    public async Task<bool> ClearData(bool cookies, bool cache)
    {
        var profile = Shields.Profile ?? _tabs.FirstOrDefault(t => !t.Private && t.Web is not null)?.Web!.Profile;
        if (profile is null || !(cookies || cache)) return false;
        var kinds = (CoreWebView2BrowsingDataKinds)0;
        if (cookies) kinds |= CoreWebView2BrowsingDataKinds.Cookies | CoreWebView2BrowsingDataKinds.AllDomStorage;
        if (cache) kinds |= CoreWebView2BrowsingDataKinds.DiskCache | CoreWebView2BrowsingDataKinds.CacheStorage;
        await profile.ClearBrowsingDataAsync(kinds);
        return true;
    }

    // ---- Shields ----

    public object ShieldsGet(PageId id) => ShieldsOf(Of(id.Id), id.Id);

    /// <summary>
    /// Shields for the tab's site (remembered, or for the session in a private tab), the ad blocker, the https and
    /// fingerprinting settings, or the site's data cleared.
    /// </summary>
    public async Task<object?> ShieldsSet(ShieldsSet set)
    {
        var t = Of(set.Id);
        if (set.Site is { } on && t is { Host.Length: > 0 })
        {
            await Shields.SetSiteAsync(t.Host, on, remember: !t.Private);
            t.Web?.Reload();
        }
        if (set.Ads is { } ads) { await Ads(ads); Changed("shieldsAds", ads); }
        if (set.Https is { } https) { _settings.ShieldsHttps = https; _settings.Save(); Changed("shieldsHttps", https); }   // a browser switch: from the next start
        if (set.Fingerprint is { } fingerprint)
        {
            _settings.ShieldsFingerprint = fingerprint;
            _settings.Save();
            TrackAll();
            Changed("shieldsFingerprint", fingerprint);
        }
        if (set.Clear == true && t?.Web is { } web && Origin(web.Source) is { Length: > 0 } origin)
        {
            await web.CallDevToolsProtocolMethodAsync("Storage.clearDataForOrigin", JsonSerializer.Serialize(new { origin, storageTypes = "all" }));
            web.Reload();
        }
        return ShieldsOf(t, set.Id);
    }

    /// <summary>A Shields setting changed: the ad blocker or the tracking prevention follows it in every profile.</summary>
    public void ShieldsEverywhere(string key)
    {
        if (key == "shieldsFingerprint") TrackAll();
        else _ = Ads(_settings.ShieldsAds);
    }

    ShieldsState ShieldsOf(Tab? t, string id) => new()
    {
        Id = id,
        Host = t?.Host ?? "",
        Site = t is null || !(_settings.ShieldsOff.Contains(t.Host, StringComparer.OrdinalIgnoreCase) || Shields.SessionOff.Contains(t.Host)),
        Ads = _settings.ShieldsAds,
        Https = _settings.ShieldsHttps,
        Fingerprint = _settings.ShieldsFingerprint,
        Blocked = t?.Blocked ?? 0,
        Ready = Shields.Ready,
    };

    // The ad blocker on or off in the browser's profile and, while a private tab is open, in the private one.
    async Task Ads(bool on)
    {
        try
        {
            await Shields.SetAdsAsync(on);
            if (_tabs.FirstOrDefault(t => t.Private && t.Web is not null)?.Web!.Profile is not { } profile) return;
            foreach (var extension in await profile.GetBrowserExtensionsAsync())
                if (extension.Name == ShieldsService.Name) await extension.EnableAsync(on);
        }
        catch (Exception ex) { Log.Warn("shields: the ad blocker couldn't be switched: " + ex.Message); }
    }

    // Fingerprinting protection: strict tracking prevention, which keeps most cross-site trackers, fingerprinters
    // among them, from loading; otherwise WebView2's default.
    void Track(CoreWebView2Profile profile) => profile.PreferredTrackingPreventionLevel =
        _settings.ShieldsFingerprint ? CoreWebView2TrackingPreventionLevel.Strict : CoreWebView2TrackingPreventionLevel.Balanced;

    void TrackAll()
    {
        if (Shields.Profile is { } browser) Track(browser);
        foreach (var t in _tabs) if (t.Web is { } web) Track(web.Profile);
    }

    void Changed(string key, bool on) => All?.Invoke("settings.changed", new SettingChange { Key = key, Json = on ? "true" : "false" });

    // ---- sound and media ----

    /// <summary>The tabs making sound, or turned down or muted.</summary>
    public IEnumerable<SoundApp> SoundRows() =>
        _tabs.Where(t => t.Web is { } w && (w.IsDocumentPlayingAudio || w.IsMuted || t.Volume < 1)).Select(t => new SoundApp
        {
            Id = "page:" + t.Id,
            Name = t.Web!.DocumentTitle is { Length: > 0 } title ? title : t.Host,
            Icon = t.Favicon,
            Volume = t.Volume,
            Muted = t.Web.IsMuted,
        });

    public async Task SetSound(string id, double? volume, bool? muted)
    {
        if (Of(id) is not { Web: { } web } t) return;
        if (muted is { } m) web.IsMuted = m;
        if (volume is { } v) { t.Volume = Math.Clamp(v, 0, 1); await Level(t); }
    }

    // The page's own level, through the volume script; a new document starts at full and gets it again.
    static Task Level(Tab t) => t.Web!.ExecuteScriptAsync($"window.__bridgeVolume && window.__bridgeVolume({t.Volume.ToString(CultureInfo.InvariantCulture)})");

    public IReadOnlyList<WebMediaState> MediaPages() => _tabs.Select(t => t.Media).OfType<WebMediaState>().ToList();

    /// <summary>Plays or pauses ("toggle"), or skips ("next", "previous"), through the page's own player.</summary>
    public async Task MediaAct(string page, string action)
    {
        if (Of(page) is not { Web: { } web } t) return;
        await web.ExecuteScriptAsync($"window.__bridgeMedia && window.__bridgeMedia.act({JsonSerializer.Serialize(action)})");
        await ReadMedia(t);
    }

    // What the page's player shows, read through the media script; a change is told once.
    async Task ReadMedia(Tab t)
    {
        if (t.Web is not { } web) return;
        WebMediaState? now = null;
        try
        {
            var s = JsonSerializer.Deserialize<Player>(await web.ExecuteScriptAsync("window.__bridgeMedia ? window.__bridgeMedia.state() : null"), Rpc.Json);
            if (s is { Media: true })
                now = new WebMediaState(t.Id, t.Host, s.Title is not null || s.Playing, s.Title ?? web.DocumentTitle, s.Artist ?? "", s.Art!,
                    s.Playing, s.Previous, s.Next,
                    t.Media is { } was && (was.Playing || !s.Playing) ? was.StartedAt : DateTimeOffset.Now.ToUnixTimeMilliseconds());
        }
        catch (Exception ex) { Log.Warn("pages: a page's player: " + ex.Message); return; }
        if (now == t.Media || !_tabs.Contains(t)) return;
        t.Media = now;
        MediaChanged?.Invoke();
    }

    sealed record Player(string? Title, string? Artist, string? Art, bool Playing, bool Media, bool Previous, bool Next);

    // ---- a tab's own ----

    Tab? Of(string id) => _tabs.FirstOrDefault(t => t.Id == id);

    void Apply(Tab t)
    {
        var s = t.Screen.Window.Scale;
        var px = new Vector2(MathF.Round((float)t.Rect.W * s), MathF.Round((float)t.Rect.H * s));
        t.Visual.Offset = new Vector3(MathF.Round((float)t.Rect.X * s), MathF.Round((float)t.Rect.Y * s), 0);
        t.Visual.Size = px;
        t.Shape.Size = px;
        t.Shape.CornerRadius = new Vector2((float)t.R * s);
        t.Visual.IsVisible = t.Visible;
        if (t.View is null) return;
        t.View.Bounds = new Rectangle(0, 0, Math.Max(1, (int)px.X), Math.Max(1, (int)px.Y));
        t.View.IsVisible = t.Visible;
    }

    // To the screen whose shell now shows it, hidden until that shell lays it out; the one it left is told.
    void Move(Tab t, Screen to)
    {
        var from = t.Screen;
        from.Scene.Shell.Children.Remove(t.Visual);
        to.Scene.Shell.Children.InsertAtBottom(t.Visual);
        t.Screen = to;
        t.Visible = false;
        if (t.View is { } view)
        {
            from.Input.Forget(view);
            view.ParentWindow = to.Window.Handle;
            view.RasterizationScale = to.Window.Scale;
            to.Input.Watch(view);
        }
        Apply(t);
        MovedAway?.Invoke(from, t.Id);
    }

    void Drop(Tab t)
    {
        _tabs.Remove(t);
        foreach (var deny in t.Asks.Values.ToList()) try { deny(new PageAnswer()); } catch { }
        foreach (var dismiss in t.Menus.Values.ToList()) try { dismiss(null); } catch { }
        try { t.Screen.Scene.Shell.Children.Remove(t.Visual); } catch { }
        if (t.View is { } view)
        {
            if (t.Visible) FocusView?.Invoke(t.Screen, null);
            Closed?.Invoke(view);
            try { view.Close(); } catch { }
        }
        if (t.Private) Downloads.ForgetPrivate();
        if (t.Media is not null) MediaChanged?.Invoke();
    }

    void State(Tab t)
    {
        if (t.Web is not { } web) return;
        t.Screen.Shell?.Notify(Methods.PageState, new PageState
        {
            Id = t.Id,
            Url = web.Source,
            Title = web.DocumentTitle,
            Favicon = t.Favicon,
            Loading = t.Loading,
            Painted = t.Painted,
            CanGoBack = web.CanGoBack,
            CanGoForward = web.CanGoForward,
            Secure = Secure(t),
            Error = t.Error,
            Blank = web.Source is "" or "about:blank",
            Muted = web.IsMuted,
        });
    }

    static bool Secure(Tab t) => t.Web!.Source.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !t.CertError;

    void Visited(Tab t)
    {
        if (!t.Private) History.Visit(t.Web!.Source, t.Web.DocumentTitle, null);
    }

    // The page's icon, as a picture the shell can show; a new one for the site goes to the history too.
    async Task Icon(Tab t)
    {
        var web = t.Web!;
        using var png = await web.GetFaviconAsync(CoreWebView2FaviconImageFormat.Png);
        using var copy = new MemoryStream();
        await png.CopyToAsync(copy);
        t.Favicon = copy.Length is > 0 and < 65536 ? "data:image/png;base64," + Convert.ToBase64String(copy.ToArray()) : null;
        if (!t.Private && t.Favicon is not null && History.IconFor(web.Source) != t.Favicon) History.Visit(web.Source, web.DocumentTitle, t.Favicon);
        State(t);
    }

    // A question for the tab's shell (page.ask), answered with page.answer; no shell to ask is a no.
    void Ask(Tab t, PageAsk ask, CoreWebView2Deferral deferral, Action<PageAnswer> answer)
    {
        ask.Id = t.Id;
        ask.Ask = ++_asks;
        t.Asks[ask.Ask] = a => { try { answer(a); } finally { deferral.Complete(); } };
        if (t.Screen.Shell is { } shell) shell.Notify(Methods.PageAsk, ask);
        else if (t.Asks.Remove(ask.Ask, out var deny)) deny(new PageAnswer());
    }

    // The page's context menu, shown by the shell (page.menu) and chosen from with page.menuChoose.
    void Menu(Tab t, CoreWebView2ContextMenuRequestedEventArgs e)
    {
        if (t.Screen.Shell is not { } shell) return;        // WebView2's own menu, then
        e.Handled = true;
        var deferral = e.GetDeferral();
        var menu = ++_asks;
        t.Menus[menu] = command => { try { if (command is { } c) e.SelectedCommandId = c; } finally { deferral.Complete(); } };
        var scale = t.Screen.Window.Scale;
        shell.Notify(Methods.PageMenu, new PageMenu
        {
            Id = t.Id,
            Menu = menu,
            X = t.Rect.X + e.Location.X / scale,
            Y = t.Rect.Y + e.Location.Y / scale,
            Items = Items(e.MenuItems).ToList(),
        });
    }

    // A submenu's items are listed in its place.
    static IEnumerable<PageMenuItem> Items(IEnumerable<CoreWebView2ContextMenuItem> items) => items.SelectMany(i =>
        i.Kind == CoreWebView2ContextMenuItemKind.Submenu ? Items(i.Children)
            : [new PageMenuItem { Command = i.CommandId, Label = i.Label.Replace("&", ""), Kind = Name(i.Kind), Enabled = i.IsEnabled, Checked = i.IsChecked }]);

    PageFound Found(Tab t)
    {
        var found = new PageFound { Id = t.Id, Index = t.Web!.Find.ActiveMatchIndex, Count = t.Web.Find.MatchCount };
        t.Screen.Shell?.Notify(Methods.PageFound, found);
        return found;
    }

    [DllImport("user32.dll")]
    static extern short GetKeyState(int virtualKey);

    static bool Down(int virtualKey) => GetKeyState(virtualKey) < 0;

    // The shell's shortcuts pressed in a page go to the shell (page.key) instead; Esc reaches the page as well.
    void Key(Tab t, CoreWebView2AcceleratorKeyPressedEventArgs e)
    {
        if (e.KeyEventKind is not (CoreWebView2KeyEventKind.KeyDown or CoreWebView2KeyEventKind.SystemKeyDown)) return;
        bool ctrl = Down(0x11), shift = Down(0x10), alt = Down(0x12);
        if (ShellKey(e.VirtualKey, ctrl, alt) is not { } key) return;
        e.Handled = key != "escape";
        if (key is "l" or "f6" or "t") FocusView?.Invoke(t.Screen, null);   // these move the typing into the shell
        t.Screen.Shell?.Notify(Methods.PageKey, new PageKey { Id = t.Id, Key = key, Ctrl = ctrl, Shift = shift, Alt = alt });
    }

    /// <summary>
    /// The shell's keys: Ctrl with L R T W (address, reload, tab, close); Alt with Left or Right; F5, F6 and Esc.
    /// </summary>
    internal static string? ShellKey(uint key, bool ctrl, bool alt) => key switch
    {
        0x1B => "escape",
        0x74 => "f5",
        0x75 => "f6",
        >= 0x41 and <= 0x5A when ctrl && "LRTW".Contains((char)key) => char.ToLowerInvariant((char)key).ToString(),
        0x25 when alt => "left",
        0x27 when alt => "right",
        _ => null,
    };

    /// <summary>
    /// What typed text opens: an http, https, file or about address as it is; a host name (a name with a dotted
    /// top-level domain of letters, localhost, or a dotted IPv4 address) as an address; anything else a search with
    /// the chosen engine.
    /// </summary>
    internal static string Address(string? text, string engine)
    {
        text = text?.Trim() ?? "";
        if (text == "") return "about:blank";
        if (Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" or "about" or "file")
            return uri.Scheme == "file" ? uri.AbsoluteUri : text;
        if (!text.Contains(' ') && Uri.TryCreate("http://" + text, UriKind.Absolute, out var typed))
        {
            var labels = typed.Host.Split('.');
            if (typed.Host == "localhost" || typed.HostNameType == UriHostNameType.IPv4 && text.Split(['/', ':'])[0].Count(c => c == '.') == 3)
                return "http://" + text;
            if (typed.HostNameType == UriHostNameType.Dns && labels.Length > 1 && labels[^1].Length > 1 && labels[^1].All(char.IsLetter))
                return "https://" + text;
        }
        var search = engine switch
        {
            "brave" => "https://search.brave.com/search?q=",
            "duckduckgo" => "https://duckduckgo.com/?q=",
            _ => "https://www.google.com/search?q=",
        };
        return search + Uri.EscapeDataString(text);
    }

    static Task<object?> Done(bool ok) => Task.FromResult<object?>(new Ack { Ok = ok });

    static string HostOf(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host.ToLowerInvariant() : "";

    static string Origin(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme is "http" or "https" ? u.GetLeftPart(UriPartial.Authority) : "";

    static string Name<T>(T value) where T : Enum => JsonNamingPolicy.CamelCase.ConvertName(value.ToString());

    sealed class Tab
    {
        public string Id = "";
        public bool Private;
        public Screen Screen = null!;
        public ContainerVisual Visual = null!;
        public CompositionRoundedRectangleGeometry Shape = null!;
        public CoreWebView2CompositionController? View;
        public CoreWebView2? Web => View?.CoreWebView2;
        public Rect Rect = new();
        public double R;
        public bool Visible;
        public string? Pending;                 // the address to open once the view is up
        public bool Loading, Painted, CertError, AllowPopups;
        public PageError? Error;
        public string? Favicon;
        public int Blocked;
        public double Volume = 1;
        public WebMediaState? Media;
        public string? Finding;
        public readonly List<string> Popups = [];
        public readonly Dictionary<int, Action<PageAnswer>> Asks = [];
        public readonly Dictionary<int, Action<int?>> Menus = [];
        public string Host => HostOf(Web?.Source ?? "");
    }
}
