using Microsoft.Web.WebView2.Core;
using System.Drawing;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.Graphics.Display;
using Windows.System;
using Windows.UI.Composition;
using Bridge.Host.Contracts;
using Bridge.Host.Desktop;
using Bridge.Host.Input;
using Bridge.Host.Packages;
using Bridge.Host.Storage;
using Bridge.Host.SystemInfo;
using Bridge.Host.Web;
using Bridge.Kit;
using Bridge.Kit.Composition;
using Bridge.Kit.Glass;
using Bridge.Kit.Input;
using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;
using Bridge.Kit.Services;
using Bridge.Kit.Storage;
using Bridge.Kit.Theming;
using Bridge.Kit.Wallpaper;
using Bridge.Kit.Web;
using WinKey = Bridge.Kit.Input.WinKey;

namespace Bridge.Host;

/// <summary>
/// One window per screen, all drawn through one compositor: the pages draw and Bridge composites. The windows never
/// talk to each other directly, only through this one, so a surface is only ever on the screen it asked for.
/// </summary>
internal sealed partial class App
{
    readonly DispatcherQueue _ui;
    readonly Rpc _rpc = new();
    readonly FrameMeter _frames = new();
    Settings _settings = new();
    State _state = new();
    readonly List<Screen> _screens = [];
    Action<SettingChange, bool> _changeSetting = (_, _) => { };
    Screen _active;
    Screen Main => _screens[0];
    Compositor _compositor;
    readonly Options _options;

    public App(DispatcherQueue ui, Options options) { _ui = ui; _options = options; }

    bool _placementDirty;
    bool _restored;         // a backup was read in: Bridge starts again on its files and saves nothing over them

    Media _media;
    Pages _pages;
    Extensions _extensions;
    WinKey _winKey;
    EventWaitHandle _winKeyHeld;
    Pad _pad;
    Wallpapers _wallpapers;
    Idle _idle;

    PackageHost _packageHost;

    // The multi-displays add-on; Bridge covers every display only when it and the desktop add-on are installed.
    internal const string MultiDisplays = "bridge-multi-displays";
    bool _multi;            // whether the multi-displays and desktop add-ons are installed
    string _themeWallpaper; // the wallpaper the theme picked, so a change of it is only applied once

    // The screensaver add-on; Bridge tells the shells to start it once the desktop has been idle for its setting's time.
    internal const string Screensaver = "bridge-screensaver";

    // The controller add-on; while it is shown it has the pad.
    internal const string Controller = "bridge-controller";

    // The keep-the-layout question after the add-on changed the displays: asked after a pause, and the change is put
    // back when no answer comes in time.
    Timer _keepLater;
    bool _displaysWaiting;
    bool _displaysBusy;
    Screen _askOn;
    Timer _askLater;
    bool _restarting;
    bool _askedKeep;

    // Polls for a lost device or a video wallpaper that stopped drawing.
    Timer _gpuWatch;

    // When the visuals were last redrawn, so a burst of changes redraws once.
    long _recoveredAt;

    // A redraw asked for later, and the video whose failed redraws are counted.
    Timer _redrawLater;
    string _lostVideo;

    // The glass is applied on a short timer, so a run of changes applies it once.
    Timer _glassLater;

    public async Task StartAsync()
    {
        var firstRun = !File.Exists(Paths.Settings);     // no settings file yet, before Load quietly writes a blank one
        _settings = Settings.Load();
        if (!firstRun && !_settings.Extra.ContainsKey("setupDone")) { _settings.Extra["setupDone"] = JsonDocument.Parse("true").RootElement.Clone(); _settings.Save(); }
        _multi = PackageHost.Here(MultiDisplays, _options.PackageFolders ?? []) && PackageHost.Here("bridge-desktop", _options.PackageFolders ?? []);
        _state = State.Load();
        if (_options.Mode is { } mode) _settings.Mode = mode;
        if (_options.Display is { } disp) _settings.DisplayMode = disp;
        // Bridge Mode comes only from the command line while it is on in Windows; a stored one falls back to fullscreen.
        var bridgeMode = _options.BridgeMode && Mode.BridgeMode.IsOn;
        if (bridgeMode) _settings.DisplayMode = "bridge";
        else if (_settings.DisplayMode == "bridge") _settings.DisplayMode = "fullscreen";
        Startup.Apply(_settings);
        foreach (var (key, json) in Looks.Sync(_settings)) _settings.Set(key, json);
        GlassLayer.Use("bridge", Looks.Glass(_settings), Looks.GlassOff(_settings));
        ThemePages.Changed += OnSharedTheme;
        _compositor = new Compositor();

        var monitors = Wanted();
        for (var i = 0; i < monitors.Count; i++)
        {
            var s = new Screen { Index = i };
            s.Window.TextZoom = TextZoom();                                       // before its first paint, so it never shows unscaled
            s.Window.Create(AppInfo.Name, _settings.DisplayMode, monitors[i], i == 0 ? _state.Window : null, primary: i == 0);
            if (i == 0 && _options.Size is var (w, h)) s.Window.SetSizeDip(w, h);     // the command line's size is the primary's; the rest fill their monitors
            s.Scene = new Scene(_compositor, s.Window.Handle);
            s.Scene.Resize(s.Window.Width, s.Window.Height);
            s.Wallpaper = new WallpaperLayer(_compositor, s.Scene.Wallpaper) { Hwnd = s.Window.Handle, Scale = s.Window.Scale };
            if (i == 0)
            {
                // The live wallpapers' window panel: at the bottom of the scene, hidden until something puts it up.
                var panel = _compositor.CreateContainerVisual(); panel.Size = new Vector2(480, 300); panel.Opacity = 0;
                s.Scene.Root.Children.InsertAtBottom(panel);
                LiveWallpapers.UseWindow(s.Window.Handle, panel);
            }
            s.Wallpaper.Show(WallpaperFor(s), s.Window.Width, s.Window.Height, Looks.Dimming(_settings), false, VideoSpeed(WallpaperFor(s)));
            s.Glass = new GlassLayer(_compositor, s.Scene.Glass, s.Window.Scale);
            _screens.Add(s);
        }
        _active = Main;

        // The colours are learned from the wallpapers while no theme is chosen or the theme is dynamic.
        if (!_settings.Extra.TryGetValue("theme", out var theme) || theme.GetString() == "dynamic")
            LearnAll();

        foreach (var s in _screens.Skip(1)) s.Window.Show();
        Main.Window.Show();

        // Bridge Mode starts once every window is shown; otherwise the taskbar is brought back.
        if (bridgeMode) Mode.BridgeMode.Start(Main.Window.Handle);
        else Mode.BridgeMode.TaskbarBack();

        foreach (var s in _screens) Log.Info($"display {s.Index + 1}: window {s.Window.Width}x{s.Window.Height} at {s.Window.Dpi} dpi");

        await WebHost.InitAsync(BrowserSwitches.For(_settings), withEdge: true);
        Handlers();
        foreach (var s in _screens) await CreateShell(s);

        // A link opened from a page's own window becomes a new tab on the active screen.
        WebHost.LinkOpened += url => _active.Shell?.Notify(Methods.PageNew, new PageNew { From = "", Url = url });
        // A crashed web view goes to the crash recovery, with the shell's page to load again when it was a shell.
        WebHost.Crashed += (view, kind) => _ui.TryEnqueue(() =>
        {
            var shell = _screens.FirstOrDefault(s => s.ShellView == view);
            Log.Error($"WebView2 {(shell is not null ? $"shell {shell.Index + 1}" : "surface")}: {kind}");
            CrashRecovery.Run(view, kind, shell is not null ? "index.html" : null,
                () => { foreach (var s in _screens) s.Surfaces?.CloseAll(); },
                () => Power.Run("restart-bridge", Main.Window));
        });

        _pages = new Pages(_compositor, _rpc, _settings)
        {
            All = All,
            Active = () => _active
        };
        _pages.Shields = new Web.Shields.ShieldsService(_settings, Main.Window.Handle);
        _pages.Shields.StartAsync();
        _extensions = new Extensions(_settings, Main.Surfaces, Main.Window.Handle, () => _pages.Shields.Profile) { OpenTab = url => _active.Shell?.Notify(Methods.PageNew, new PageNew { From = "", Url = url }) };
        _pages.Closed += v =>                                   // a page's close clears the screens' record of that view too
        {
            foreach (var s in _screens) s.Input.Forget(v);
        };
        _pages.FocusView = (s, v) => s.Input.Focus((CoreWebView2Controller)(v ?? s.ShellView));
        _pages.MovedAway += (s, id) => s.Shell?.Notify(Methods.PageMoved, new PageId { Id = id });

        _packageHost = new PackageHost(_rpc, _settings, _ui, () => _screens, p => _screens.FirstOrDefault(s => s.Shell == p), s => Env(s), UpdateGlass, _options.PackageFolders ?? [])
        {
            AskAboutDevFolders = _options.AskPackages
        };
        _packageHost.HdrSwitched += () => _ui.TryEnqueue(() => RedrawLater(2000));    // redrawn once the switch has settled
        _packageHost.Start();

        // A display change still waiting for its answer from before a restart is picked up again.
        DisplaysStillWaiting();

        foreach (var s in _screens)
        {
            var screen = s;
            s.Input.PageAt = p => _packageHost?.At(p, screen) ?? _pages.At(p, screen);
            s.Input.EmbeddedAt = p => _packageHost?.At(p, screen);
        }
        foreach (var s in _screens) StartLuma(s);

        _media = new Media(_ui, st => All(Methods.MediaState, st)) { WebPages = () => _pages?.MediaPages() ?? [], WebAct = (page, action) => _pages?.MediaAct(page, action) ?? Task.CompletedTask };
        _pages.MediaChanged += _media.WebChanged;

        // Files dragged in from another app: each window takes them while a page asks for drops, and they go to the peer
        // that asked, else the shell, in that peer's own coordinates.
        foreach (var s in _screens)
        {
            var screen = s;
            s.Drop = new DragDrop(s.Window.Handle, () => screen.Window.Scale)        // the scale at the moment of the gesture
            {
                Accepting = () => screen.DropZone,
                Over = (x, y) => { var (peer, lx, ly) = DropTo(screen); peer?.Notify("files.dragOver", new FilesPoint { X = x - lx, Y = y - ly }); },
                Left = () => DropTo(screen).Peer?.Notify("files.dragOver", new FilesPoint()),
                Dropped = (paths, x, y, move) => { var (peer, lx, ly) = DropTo(screen); peer?.Notify("files.drop", new FilesDrop { Paths = paths, X = x - lx, Y = y - ly, Move = move }); },
            };
            s.Drop.Register();
        }
        _media.StartAsync();
        _frames.Start(WebHost.Dev);
        if (_options.PerfTest) _ = PerfTest();     // when started with the perf-test option

        foreach (var s in _screens)
        {
            var screen = s;
            s.Window.SizeChanged += () => OnResize(screen);
            s.Window.DpiChanged += () => OnDpi(screen);
            s.Window.DisplaysChanged += DisplaysChanged;

            // A link handed in from another app waits until the main shell is ready.
            s.Window.LinkSent += url => { Links.Waiting.Enqueue(url); if (Main.Ready) OpenWaitingLinks(); };
            s.Window.Activated += () => { _active = screen; screen.Input.Refocus(); };
        }
        _gpuWatch = new Timer(_ =>
        {
            if (WallpaperImage.DeviceLost()) _ui.TryEnqueue(RecoverVisuals);
            else foreach (var s in _screens.ToList()) if (s.Wallpaper.VideoLost) { var screen = s; _ui.TryEnqueue(() => RecoverVideo(screen)); }
        }, null, 3000, 3000);
        Main.Window.PlacementChanged += () => { _state.Window = Main.Window.Placement(); _placementDirty = true; };   // saved on the next resize: the drag fires many of these
        Main.Window.Closing += () =>
        {
            _frames.Stop();
            _packageHost?.Dispose();
            foreach (var s in _screens) { if (s.Luma != null) Log.Info($"GPU brightness model, display {s.Index + 1}: {JsonSerializer.Serialize<object>(s.Luma.Summary())}"); s.Luma?.Dispose(); }
            if (!_restored) _state.Save();
            Mode.BridgeMode.TaskbarBack();
            foreach (var s in _screens.Skip(1)) s.Window.Close();
        };
    }

    async Task CreateShell(Screen s)
    {
        Log.Info($"creating the shell WebView2 for display {s.Index + 1}");
        var demo = s.Index == 0 ? _options.Demo : null;
        s.ShellView = await WebHost.CreateBridgePageAsync(s.Window.Handle, s.Scene.Shell, demo is null ? "index.html" : $"index.html?demo={Uri.EscapeDataString(demo)}", s.Window.Scale);
        s.ShellView.Bounds = new Rectangle(0, 0, s.Window.Width, s.Window.Height);
        s.Shell = _rpc.Attach(s.ShellView.CoreWebView2, s.Index == 0 ? "shell" : $"shell-{s.Index + 1}");
        s.Surfaces = new Surfaces(s.Scene, s.Window, _rpc, (id, page) => Env(s, id, page));
        s.Input = new InputRouter(s.Window, s.ShellView, p =>
        {
            var local = default(Vector2);
            var v = s.Surfaces.HitTest(p, ref local);               // a surface's own view wins where it is open
            return v is null ? null : (v, local);
        });
        s.Input.Watch(s.ShellView);
        s.Surfaces.Closed += s.Input.Forget;
        s.Surfaces.WantsKeyboard += v => s.Input.Focus(v);
        s.Surfaces.EmbedCreated += v => s.Input.Watch(v);
        s.Input.HoverChanged += v =>
            s.Shell?.Notify("input.hover", v == s.ShellView ? new InputHover { Target = "shell" }
                : s.Surfaces.IdOf(v) is { } id ? new InputHover { Target = "surface", Surface = id }
                : new InputHover { Target = "page" });        // a page surface, or a popup that outlived its own
        s.Input.Pressed += v =>
        {
            _active = s;
            if (v != s.ShellView) s.Shell?.Notify("input.press", new InputPress { Surface = s.Surfaces.IdOf(v) });
        };

        // A shell that fails to load leaves its window black with nothing to drive it; it is tried again for a minute.
        var shellRetries = 0;
        s.ShellView.CoreWebView2.NavigationCompleted += async (_, a) =>
        {
            if (a.IsSuccess) { shellRetries = 0; return; }
            Log.Error($"shell {s.Index + 1} failed to load: {a.WebErrorStatus}");
            if (++shellRetries > 60) return;                          // a minute of retries, then give up
            await Task.Delay(1000);
            try { s.ShellView.CoreWebView2.Navigate(s.ShellView.CoreWebView2.Source); }
            catch (Exception ex) { Log.Warn("shell retry: " + ex.Message); }
        };
        s.Input.Focus(s.ShellView);
        Log.Info($"shell WebView2 created for display {s.Index + 1}");
    }

    // ---- diagnostics ----

    /// <summary>
    /// The perf-test run: a test flyout is moved back and forth on the main screen for twelve seconds while the frame
    /// meter is logged each second; the median and lowest frame rates are logged at the end.
    /// </summary>
    async Task PerfTest()
    {
        await Task.Delay(3000);                                       // let the shell load first
        var s = Main;
        var shell = s.Shell;                                          // the surfaces are opened as the shell's own
        var width = s.Window.Width / s.Window.Scale;
        var rest = new Rect { X = width - 16 - 360, Y = 84, W = 360, H = 240 };
        await s.Surfaces.Open(new SurfaceOpen { Id = "perf", Page = "test-flyout", Rect = rest, R = 16,
            Enter = new Motion { Opacity = 0, Scale = 0.96, Ms = 150, Curve = "enter" } }, shell);
        await Task.Delay(500);                                        // let the page settle before the sampling starts
        var fps = new List<double>();
        var end = DateTime.Now.AddSeconds(12);
        var left = true;
        while (DateTime.Now < end)
        {
            await s.Surfaces.Move(new SurfaceMove { Id = "perf", Rect = new Rect { X = rest.X - (left ? 600 : 0), Y = rest.Y, W = rest.W, H = rest.H }, Ms = 1000 }, shell);
            left = !left;
            await Task.Delay(1000);                                   // one second, sampled: the meter's Last is the second that completed
            var perf = _frames.Last;
            fps.Add(perf.Fps);
            Log.Info($"perf-test: {perf.Fps} frames/s at {perf.RefreshHz} Hz, p99 gap {perf.P99GapMs} ms, max {perf.MaxGapMs} ms");
        }
        await s.Surfaces.Close(new SurfaceClose { Id = "perf", Exit = new Motion { Opacity = 0, Scale = 0.96, Ms = 110, Curve = "exit" } }, shell);
        fps.Sort();
        Log.Info($"perf-test done: median {fps[fps.Count / 2]} frames/s, lowest {fps[0]}, display {_frames.Last.RefreshHz} Hz, wallpaper {s.Wallpaper.Source}");
    }

    /// <summary>
    /// The displays as the settings page lists them: the main one first, then left to right and top to bottom, each
    /// with its number, size, whether it is the primary, whether it is the current one, and its scale.
    /// </summary>
    internal static DisplaysList DisplayList(string current, string main)
    {
        var n = 0;
        return new DisplaysList
        {
            Displays = Monitors.All()
                .OrderBy(m => main is not null ? m.Name != main : !m.Primary).ThenBy(m => m.Bounds.left).ThenBy(m => m.Bounds.top)
                .Select(m => new DisplayInfo
                {
                    Name = m.Name,
                    Label = $"Display {++n}",
                    Width = m.Bounds.right - m.Bounds.left,
                    Height = m.Bounds.bottom - m.Bounds.top,
                    Primary = m.Primary ? true : null,
                    Current = m.Name == current ? true : null,
                    Scale = (int)Math.Round(m.Dpi * 100.0 / 96),
                }).ToList()
        };
    }

    /// <summary>
    /// Why a display mode cannot be chosen, or null when it can: windowed and fullscreen are refused while Bridge is the
    /// desktop, and any other mode is refused with where Bridge Mode is switched on.
    /// </summary>
    internal static string DisplayRefusal(string display, bool desktopNow)
    {
        if (display == "windowed" || display == "fullscreen")
            return desktopNow
                ? "Bridge is your desktop now. Switch Bridge Mode off in Settings › Bridge Mode; Windows’ desktop comes back the next time you sign in."
                : null;
        return "Bridge Mode is switched on in Settings › Bridge Mode, with the Bridge Mode add-on.";
    }

    // Brings the active screen forward and has its shell focus the home search field.
    void HomeSearch(bool pad)
    {
        var s = _active;
        Foreground.Bring(s.Window.Handle);
        s.Input.Focus(s.ShellView);
        s.Shell?.Notify(Methods.HomeSearch, new HomeSearch { Pad = pad });
    }

    // Links handed in from other apps are opened as new tabs, in the order they arrived.
    void OpenWaitingLinks()
    {
        while (Links.Waiting.TryDequeue(out var url))
        {
            Log.Info("opening a link from another app");
            (_active.Shell ?? Main.Shell)?.Notify(Methods.PageNew, new PageNew { From = "outside", Url = url });
        }
    }
}
