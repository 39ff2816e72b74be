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
using Microsoft.Web.WebView2.Core;
using System.Diagnostics;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using WinKey = Bridge.Kit.Input.WinKey;

namespace Bridge.Host;

internal sealed partial class App
{
    /// <summary>
    /// Registers every method the pages can call. Each handler gets the decoded payload and the
    /// peer that sent it, and several of them decide by that peer whether to act.
    /// </summary>
    void Handlers()
    {
        _rpc.On<ThemeFollow>("theme.follow", (f, from) => ThemePages.SetFollow(from.Package, f.Follow));
        _rpc.On<JsonElement?>("theme.open", (p, _) =>
        {
            // Acts only after a recent press. "part" is passed only when the payload is an object
            // with a string "part"; any other payload opens with null.
            if (Gesture.Recent())
                ThemePages.Open(p is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty("part", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null);
        });
        _rpc.On<JsonElement?>("theme.reset", (_, _) => { if (Gesture.Recent()) ThemePages.Reset(); });
        _rpc.On("theme.picture", async (PagePictureAsk p, Peer from) => new PagePicture { Png = await PagePictures.Take(from.Web, p.X, p.Y, p.Width, p.Height, p.PageWidth, (int)p.Out) });
        _rpc.On<JsonElement?>("app.ready", (_, from) =>
            {
                Log.Info("app.ready from " + from.Name);    // the launch trail: which page reached it, in what order
                // The order matters. A page the package host or the screen's surfaces claim is
                // finished there, so only what is left is treated as the shell or another page of
                // the screen.
                if (_packageHost?.Ready(from) == true) return;   // a package's own page
                var s = ScreenOf(from);
                if (s.Surfaces?.PageLoaded(from) == true) return;
                // A shell that loads again after it was ready was reloaded: its surfaces close and the pages and packages
                // it showed are hidden, kept for it to take back.
                if (from == s.Shell && s.Ready) { s.Surfaces?.CloseAll(); _pages?.HideAll(s); _packageHost?.HideAll(s); Mode.BridgeMode.StartScreenShowing(false); Log.Info($"shell {s.Index + 1} reloaded: its surfaces closed, its pages kept for it to take back"); }
                // Focus goes to the shell view only on its first ready, because Ready is set on
                // the next line. After a reload Ready is already true, so focus stays where it is.
                if (from == s.Shell && !s.Ready) s.Input.Focus(s.ShellView);
                if (from == s.Shell) s.Ready = true;
                // Every page that reaches here is sent host.env, whether or not it is the shell.
                from.Notify("host.env", Env(s));
                if (from == Main.Shell) OpenWaitingLinks();    // links handed in before the shell's page was up
                // _askedKeep stays set for the rest of the run, so AskKeep is reached from here
                // only once however often the shell reloads.
                if (from == Main.Shell && !_askedKeep) { _askedKeep = true; AskKeep(Main); }   // once, from the primary's shell
                s.Surfaces?.Prewarm();
                // The queue is drained as it is read, so each set-aside file is reported once.
                if (from == Main.Shell) while (AtomicFile.SetAside.TryDequeue(out var kept)) from.Notify("app.notice", new AppNotice { Kind = "error", Text = "A Bridge file was damaged, so it started over. The old one is kept as " + kept + " in Bridge's data folder." });   // reported once things are up to hear it
            });
        // The glass panels a page lays out, and the rows whose brightness is measured under them.
        _rpc.On<GlassLayout>("glass.layout", (layout, from) =>
        {
            if (_packageHost?.Glass(from, layout) == true) return;    // a package's own layouts, against its own window
            var s = ScreenOf(from);
            // Only the shell's layout is used; other pages on the screen are ignored here.
            if (from != s.Shell) return;
            s.ShellPanels = layout.Panels;
            UpdateGlass(s);
            s.Input.SetShellAreas(layout);                        // where the shell's text fields are, inside its glass
            // StartLuma reads s.Rows through a callback, so a new array is picked up on the next
            // sample without rebuilding the model.
            s.Rows = layout.Rows.Select(r => new InkRow(r.Id, (float)r.X, (float)r.Y, (float)r.W, (float)r.H)).ToArray();
        });

        // The rectangle is moved into window space before the surfaces see it. A package's page is
        // shifted by its offset; the shell's rectangle is passed unchanged.
        _rpc.On<SurfaceOpen>("surface.open", (o, from) => { o.Rect = Placed(o.Rect, from); return ScreenOf(from).Surfaces.Open(o, from); });
        _rpc.On<SurfaceMove>("surface.move", (m, from) => { m.Rect = Placed(m.Rect, from); return ScreenOf(from).Surfaces.Move(m, from); });
        _rpc.On<SurfaceClose>("surface.close", (c, from) => ScreenOf(from).Surfaces.Close(c, from));
        _rpc.On<SurfaceId>("surface.ready", (s, from) => { ScreenOf(from).Surfaces.PageDrawn(from, s.Id); });
        _rpc.On<SurfaceId>("surface.focus", (s, from) => { ScreenOf(from).Surfaces.Focus(s.Id); return Task.FromResult<object>(new Ack { Ok = true }); });

        // Every setting at once, as the settings file holds them.
        _rpc.On("settings.all", (_, _) => Task.FromResult<object>(new SettingsAll { Json = JsonSerializer.Serialize(_settings, AtomicFile.Json) }));
        // The value is stored first so every step below reads the new setting. "settings.changed"
        // goes out after all side effects. The coverage check comes last because it may restart
        // Bridge.
        _changeSetting = (c, share) =>
        {
            _settings.Set(c.Key, c.Json);
            if (c.Key is "wallpaperDimming" or "theme") foreach (var s in _screens) s.Wallpaper.SetDimming(Looks.Dimming(_settings));
            if (c.Key is "mode" or "accent") AllEnv();
            if (c.Key == "theme")
            {
                // A theme chosen here, rather than one read in from a shared file, is passed on.
                if (share) Looks.Chosen(_settings);
                ApplyGlass();
                // The wallpapers are shown again only when the theme's wallpaper differs from the
                // one last applied.
                if (Looks.ThemeWallpaper(_settings) != _themeWallpaper)
                {
                    _themeWallpaper = Looks.ThemeWallpaper(_settings);
                    foreach (var s in _screens) s.Wallpaper.Show(WallpaperFor(s), s.Window.Width, s.Window.Height, Looks.Dimming(_settings), true, VideoSpeed(WallpaperFor(s)));
                }
                AllEnv();                 // every window takes the new look, not only the one that changed it
                LearnAll();
            }
            // The glass's tuning rebuilds it everywhere.
            if (c.Key is "glassOff" or "glass") { ApplyGlass(); AllEnv(); }
            // OnDpi reapplies the scales and resends host.env, so the new zoom reaches every
            // screen's shell.
            if (c.Key == "textSize") foreach (var s in _screens) { s.Window.TextZoom = TextZoom(); OnDpi(s); }
            if (c.Key == "startWithWindows") Startup.Apply(_settings);    // so Bridge comes back at the next sign-in
            if (c.Key is "shieldsAds" or "shieldsFingerprint") _pages.ShieldsEverywhere(c.Key);
            if (c.Key is "wallpaperAuto" or "wallpaperEvery" or "wallpaperOrder") _wallpapers?.Schedule();
            if (c.Key == "videoSpeeds") foreach (var s in _screens) s.Wallpaper.SetSpeed(VideoSpeed(s.Wallpaper.Source));
            All("settings.changed", c);
            if (c.Key == "allDisplays") CoverageChanged();   // Bridge restarts when the displays it should cover change
        };
        // A setting changed by a page is always shared.
        _rpc.On<SettingChange>("settings.set", (c, _) => { _changeSetting(c, true); return Task.FromResult<object>(null); });

        // Themes, looks and wallpapers.
        _rpc.On(Methods.ThemesInfo, (_, _) => Task.FromResult<object>(Looks.Info()));
        _rpc.On<ThemePick>(Methods.ThemesApply, (p, _) => Task.FromResult<object>(new Ack { Ok = Looks.Apply(p.Id) }));
        _rpc.On<ThemeAnswer>(Methods.ThemesAnswer, (a, _) =>
        {
            var ok = Looks.Answer(a.Keep);
            if (ok) All(Methods.ThemesChanged, null);
            return Task.FromResult<object>(new Ack { Ok = ok });
        });
        _rpc.On<ThemeKeepLayout>(Methods.ThemesKeepLayout, (k, _) =>
        {
            var ok = Looks.KeepLayout(k.On);
            if (ok) All(Methods.ThemesChanged, null);
            return Task.FromResult<object>(new Ack { Ok = ok });
        });
        _rpc.On<ThemeFollowApp>(Methods.ThemesFollow, (f, _) =>    // whether an installed package's pages follow the shared theme, while the themes add-on is there
        {
            // Refused unless the themes add-on is installed and the package id is in the list.
            if (!Looks.ThemesInstalled || PackageList.Find(f.Id) is null) return Task.FromResult<object>(new Ack { Ok = false });
            ThemePages.SetFollow(f.Id, f.Follow);
            All(Methods.ThemesChanged, null);
            return Task.FromResult<object>(new Ack { Ok = true });
        });
        // Wallpapers' callbacks are put on the _ui queue rather than run where they are raised.
        _wallpapers = new Wallpapers(() => _settings, (path, fade) => _ui.TryEnqueue(() => UseWallpaper(Main, path, fade)));
        _wallpapers.Changed += () => _ui.TryEnqueue(() => All(Methods.WallpaperChanged, null));
        // Touched only from callbacks queued on _ui. The key is removed in finally, so a failed
        // picture can be tried again.
        var drawing = new HashSet<string>();                  // the live wallpapers whose picture is being made
        _wallpapers.MissingThumbs += w => _ui.TryEnqueue(async () =>
        {
            if (!drawing.Add(w.Key)) return;                  // one picture at a time per wallpaper
            // A null result means no picture was made, and nothing is broadcast.
            try { if (await LiveWallpapers.MakeThumb(w) is not null) All(Methods.WallpaperChanged, null); }
            catch (Exception ex) { Log.Warn("live wallpapers: picture of " + w.Key + ": " + ex.Message); }
            finally { drawing.Remove(w.Key); }
        });
        _rpc.On(Methods.WallpaperList, async (_, from) => await _wallpapers.List(ScreenOf(from).Wallpaper.Source));
        _rpc.On<FilePath>(Methods.WallpaperSet, (p, from) => { UseWallpaper(ScreenOf(from), p.Path, true); return Task.FromResult<object>(null); });

        // One display's own wallpaper: the list it chooses from is the one it is showing, and the choice is put up on that
        // display alone and remembered there.
        _rpc.On<DisplayWallpaper>(Methods.WallpaperListFor, async (p, _) => await _wallpapers.List(Covering(p.Monitor)?.Wallpaper.Source ?? StoredWallpaper(p.Monitor)));
        _rpc.On<DisplayWallpaper>(Methods.WallpaperSetFor, (p, _) =>
        {
            if (p.Path is null) return Task.FromResult<object>(null);
            var s = Covering(p.Monitor);
            if (s is not null) UseWallpaper(s, p.Path, true);
            else if (LiveWallpapers.Is(p.Path) || File.Exists(p.Path))       // not covered right now: the choice is kept for it
            {
                SetOwnWallpaper(p.Monitor, p.Path);
                _settings.Save();
                All(Methods.WallpaperChanged, null);
            }
            return Task.FromResult<object>(null);
        });

        _rpc.On(Methods.WallpaperOpenFolder, (_, _) =>
        {
            // Creating the folder first means the shell always has a folder to open.
            Directory.CreateDirectory(Paths.WallpaperFolder);
            Process.Start(new ProcessStartInfo(Paths.WallpaperFolder) { UseShellExecute = true });
            return Task.FromResult<object>(null);
        });
        _rpc.On<WallpaperDrift>(Methods.WallpaperDrift, (p, from) => { var s = ScreenOf(from); s.Wallpaper.Drift(p.On, s.Window.Width, s.Window.Height); return Task.FromResult<object>(null); });
        _idle = new Idle(Main.Window.Handle, () => ScreensaverMinutes(_packageHost?.Showing(Screensaver) ?? false, PackageStore.For(Screensaver).Setting("after")), () => _packageHost?.PresenceActive ?? false, () => _ui.TryEnqueue(() => All(Methods.ScreensaverStart, null)));

        // The second name is the main screen's display when several screens are covered, else the
        // chosen display.
        _rpc.On(Methods.DisplaysGet, (_, from) => Task.FromResult<object>(DisplayList(Monitors.Find(ScreenOf(from).Monitor).Name, Monitors.Find(_screens.Count > 1 ? Main.Monitor : Chosen).Name)));
        _rpc.On("input.idle", (_, _) => Task.FromResult<object>(new IdleTime { Ms = Idle.SinceInput() }));    // how long since the last input

        // The outputs as the multi-displays add-on sees them; empty without it.
        _rpc.On(Methods.DisplaysOutputs, async (_, _) => (!_multi || _packageHost is null ? null : await _packageHost.AskAddOn<DisplayOutputs>(MultiDisplays, "displays.outputs", new { }, TimeSpan.FromSeconds(10))) ?? new DisplayOutputs());
        _rpc.On<DisplayOnly>(Methods.DisplaysOnly, async (p, from) =>
        {
            if (!_multi || _packageHost is null) return new Outcome { Ok = false, Error = "That needs Bridge Multi-displays." };
            // While the add-on changes the displays, a display change only redraws; the layout is asked about once it is done.
            _displaysBusy = true;
            // A successful change with a key is left waiting for the user's keep answer. AskKeep
            // runs only when no restart was started.
            try { var o = await _packageHost.AskAddOn<Outcome>(MultiDisplays, "displays.only", new { p.Key }, TimeSpan.FromSeconds(60)) ?? new Outcome { Ok = false, Error = "Bridge Multi-displays didn't answer. Try again." }; if (o.Ok) _displaysWaiting = p.Key is not null; _ui.TryEnqueue(() => { if (!CoverageChanged()) { RecoverVisuals(); if (o.Ok) AskKeep(ScreenOf(from)); } }); return o; }
            finally { _displaysBusy = false; }
        });
        _rpc.On<DisplayKeep>(Methods.DisplaysKeep, async (p, _) => await KeepDisplays(p.Keep));
        _rpc.On<DisplayName>(Methods.DisplaysSet, (p, _) =>
        {
            if (!_multi) return Task.FromResult<object>(null);
            _settings.Monitor = p.Name;
            _settings.Save();
            // With one screen and one wanted display the window just moves. "bridge" mode is shown
            // as fullscreen.
            if (_screens.Count == 1 && Wanted().Count == 1)   // with several displays the choice decides which ones are covered, so the screens are built again to match it
                Main.Window.SetDisplay(_settings.DisplayMode == "bridge" ? "fullscreen" : _settings.DisplayMode, Chosen, _state.Window, true);
            else CoverageChanged();
            return Task.FromResult<object>(null);
        });
        _rpc.On(Methods.BackupExport, (_, _) => Task.Run<object>(() => Backup.Export(withWallpapers: true)));
        _rpc.On<FilePath>(Methods.BackupPreview, (p, _) => Task.Run<object>(() => Backup.Preview(p.Path)));
        _rpc.On<BackupImport>(Methods.BackupImport, async (p, _) =>
        {
            // The named packages come across with the backup when asked to, fetched before anything is read in.
            var skipped = new List<string>();
            // Install is nullable, so only an explicit true installs.
            if (p.Install == true && _packageHost is not null)
            {
                // A null Missing list counts as nothing to install.
                var missing = await Task.Run(() => Backup.Preview(p.Path).Missing ?? []);
                skipped = await _packageHost.InstallFromStore(missing.Select(m => (m.Id, m.Name)).ToList());
            }
            _packageHost?.StopAll();         // the running packages are over the files that are about to be replaced
            var result = await Task.Run(() => Backup.Import(p.Path));
            // Skipped is overwritten only when some package could not be installed.
            if (skipped.Count > 0) result.Skipped = skipped;
            if (result.Ok) { _restored = true; Power.Run("restart-bridge", Main.Window); }   // Bridge starts again on the restored files
            return result;
        });
        _rpc.On(Methods.BackupPending, (_, _) => Task.Run<object>(Backup.Pending));
        _rpc.On<ResetOptions>(Methods.BackupReset, async (o, _) =>
        {
            // Packages are stopped before their files are reset.
            if (o.Apps) { _packageHost?.StopAll(); await Task.Run(Backup.ResetPackages); }
            Backup.Reset();                  // erased before exit
            Main.Window.Command("close");
            return null;
        });
        _rpc.On("app.restart", (_, _) => { Power.Run("restart-bridge", Main.Window); return Task.FromResult<object>(null); });
        _rpc.On(Methods.UpdatesCheck, async (_, _) => await Backup.Check());
        // Bridge closes only after the install reports success.
        _rpc.On(Methods.UpdatesInstall, async (_, _) => { var r = await Backup.Install(); if (r.Ok) Main.Window.Command("close"); return r; });
        _rpc.On(Methods.LogsTail, (_, _) => Task.FromResult<object>(new LogLines { Lines = Log.RecentLines().ToList() }));
        _rpc.On(Methods.LogsShow, (_, _) => { Process.Start(new ProcessStartInfo(Paths.Logs) { UseShellExecute = true }); return Task.FromResult<object>(null); });
        _rpc.On("settings.get", (_, _) => Task.FromResult<object>(new SettingsView { Mode = _settings.Mode, WallpaperDimming = _settings.WallpaperDimming, TopBarSystem = _settings.TopBarSystem, SearchEngine = _settings.SearchEngine }));

        // An unknown area is answered with a null Value, not an error.
        _rpc.On<StateKey>("state.get", (k, _) => Task.FromResult<object>(new StateValue { Area = k.Area, Value = _state.Areas.TryGetValue(k.Area, out var v) ? v : (JsonElement?)null }));
        _rpc.On<StateValue>("state.set", (v, from) =>
        {
            // Clone makes the stored element independent of the message's JsonDocument, which can
            // be disposed once the handler returns. A null value deletes the area, and every
            // change is saved at once.
            if (v.Value is { } json) _state.Areas[v.Area] = json.Clone(); else _state.Areas.Remove(v.Area);
            _state.Save();
            // The other screens' shells hear of the change, except for the browser's area.
            if (v.Area != "browser") foreach (var s in _screens) if (s.Shell is not null && s.Shell != from) s.Shell.Notify("state.changed", v);
        });
        // The sender is left out, so a shell never hears its own share back.
        _rpc.On<Shared>(Methods.TabsShare, (t, from) => { foreach (var s in _screens) if (s.Shell is not null && s.Shell != from) s.Shell.Notify(Methods.TabsShared, t); });   // told to every other screen's shell
        _rpc.On<Shared>(Methods.PagesClaim, (t, from) => { foreach (var s in _screens) if (s.Shell is not null && s.Shell != from) s.Shell.Notify(Methods.PagesClaimed, t); });

        _rpc.On<LogLine>("log.write", (l, from) =>
        {
            // Each line is prefixed with the sending peer's name. Any level other than "error" or
            // "warn" is logged as info.
            var m = "[" + from.Name + "] " + l.Message;
            if (l.Level == "error") Log.Error(m);
            else if (l.Level == "warn") Log.Warn(m);
            else Log.Info(m);
        });

        // What this Bridge is built from, with the browser runtime's version.
        _rpc.On(Methods.BridgeInfo, (_, _) => { var wv = WebHost.Env?.BrowserVersionString; return Task.Run<object>(() => BridgeInfo.Get(wv)); });

        _rpc.On("perf.get", (_, _) => Task.FromResult<object>(_frames.Last));

        // Passes for files a page may read, with whether a press came just before.
        _rpc.On<FilesGrantAsk>("files.grant", (p, _) => Task.FromResult<object>(new FilesGrant { Urls = FilePasses.Grant(p.Paths, Gesture.Recent()) }));

        // Shows the dock through the Windows key's signal.
        _rpc.On(Methods.DockShow, (_, _) => Task.FromResult<object>(new Result { Ok = WinKeySignals.TellDock() }));

        _winKeyHeld = WinKeySignals.Bridge();
        _winKey = new WinKey(WinKeySignals.TellDock, () => _ui.TryEnqueue(() => HomeSearch(false)));

        // Only a button going down counts as a press for Gesture and for Idle. That is what lets
        // pad-driven clicks and typing pass their recent-press checks.
        _pad = new Pad((b, down) => { if (down) { Gesture.Pad(); Idle.Pad(); } _ui.TryEnqueue(() => _active.Shell?.Notify("input.pad", new PadButton { Button = b, Down = down })); },
                       () => { if (!WinKeySignals.TellDock()) _ui.TryEnqueue(() => HomeSearch(true)); }, // the dock, else the home search
                       () => _ui.TryEnqueue(() => HomeSearch(true)))            // the home search
        {
            ThemeReset = () => _ui.TryEnqueue(ThemePages.Reset)
        };
        // Stick movement is sent to the shell as a "stick" button going down.
        _pad.StickMoved = () => _ui.TryEnqueue(() => _active.Shell?.Notify("input.pad", new PadButton { Button = "stick", Down = true }));
        _pad.Settings = () => _settings;               // read when needed, so a change shows at once
        _pad.IsGame = _ => _packageHost?.PresenceActive ?? false;
        _pad.AddOn = () => _packageHost?.Showing(Controller) ?? false;
        _rpc.On<PadMode>("input.padMode", (p, from) =>
        {
            // A single setting for the whole pad, so the most recent asker decides.
            _pad.Cursor = p.Cursor;                                  // whichever page asked for the pad says whether the cursor is needed
            var s = ScreenOf(from);
            // Page coordinates are multiplied by the window's scale: x = 100 at a scale of 1.5
            // points at 150.
            if (p.X is { } x && p.Y is { } y) Pad.PointAt(s.Window.Handle, x * s.Window.Scale, y * s.Window.Scale);
            return Task.FromResult<object>(null);
        });
        _rpc.On<PadEdge>("input.edge", (p, from) => { Cross(ScreenOf(from), p.Dir); return Task.FromResult<object>(null); });
        // At most sixty clicks and typings a second from pages.
        var typing = new RateLimit(60, 1000);
        _rpc.On<StartScreenShowing>(Methods.StartscreenShowing, (p, from) =>
        {
            Mode.BridgeMode.StartScreenShowing(p.On);
            // When one start screen closes, the other screens' shells are told to leave theirs too.
            if (!p.On) foreach (var s in _screens) if (s.Shell is not null && s.Shell != from) s.Shell.Notify(Methods.StartscreenLeave);
            return Task.FromResult<object>(null);
        });
        _rpc.On<PadClick>("input.padClick", (p, _) =>
        {
            // && stops at the first false, so a request without a recent press uses up none of the
            // budget.
            if (Gesture.Recent() && typing.Take()) Pad.Click(p.Button == "right");   // the click belongs to the last press
            else Log.Warn("input: a click without a recent press was refused");
            return Task.FromResult<object>(null);
        });
        // Text a page asks to be typed needs a recent press and is at most 2000 characters long.
        _rpc.On<TypeText>("input.type", (p, _) =>
        {
            // Null text counts as length 0. A budget slot is taken before the length is checked.
            if (Gesture.Recent() && typing.Take() && (p.Text?.Length ?? 0) <= 2000) Pad.Type(p.Text, p.Key);
            else Log.Warn("input: typing without a recent press was refused");
            return Task.FromResult<object>(null);
        });

        // A page can show its own picture over the wallpaper while it is open.
        _rpc.On<WallpaperHero>("wallpaper.hero", (p, from) =>
        {
            var s = ScreenOf(from);
            s.Wallpaper.SetHero(p.Path, p.Cover == true, s.Window.Width, s.Window.Height);
            // AllEnvLater is handed to Learn; AllEnv sends the current look straight away.
            Theme.Learn(ThemeSource(s), AllEnvLater);
            AllEnv();
            return Task.FromResult<object>(null);
        });

        // The file and folder picker, owned by the asking screen's window.
        _rpc.On<PickAsk>("dialog.pick", async (p, from) => await Picker.Pick(ScreenOf(from).Window.Handle, p));

        // Removes a picture from Bridge's wallpaper folder after a press: the file goes to the Recycle Bin, and nothing
        // outside that folder is ever removed.
        _rpc.On<WallpaperPath>(Methods.WallpaperRemove, (p, _) => Task.Run<object>(() =>
        {
            if (!Gesture.Recent()) return new Result { Ok = false, Error = "Press Delete again." };        // a synthesised request does not delete
            string full;
            // GetFullPath resolves ".." and relative parts, so the folder check below compares the
            // real parent.
            try { full = Path.GetFullPath(p.Path); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return new Result { Ok = false, Error = "That isn't one of your wallpapers." }; }
            // Only the direct parent is compared, so files in subfolders are refused. TrimEnd lets
            // a trailing backslash on the folder path still match, and the comparison ignores
            // case.
            if (!string.Equals(Path.GetDirectoryName(full), Paths.WallpaperFolder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
                return new Result { Ok = false, Error = "That isn't one of your wallpapers." };              // only ever what sits in Bridge's folder as a file
            return Recycle.ToBin([full]) ? new Result { Ok = true } : new Result { Ok = false, Error = "Windows didn't move it to the Recycle Bin. Try again." };
        }));

        // Opens Windows' Settings, or its default apps page.
        _rpc.On<WindowsPage>(Methods.OsSettings, (p, _) =>
        {
            // Only these two fixed pages can open; the page name never becomes part of the URI.
            var uri = p.Page switch { "settings" => "ms-settings:", "default-apps" => "ms-settings:defaultapps?registeredAppUser=Bridge", _ => null };
            if (uri is null) return Task.FromResult<object>(new Result { Ok = false });
            // using disposes the returned process handle; Bridge does not wait on it.
            try { using var started = Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); return Task.FromResult<object>(new Result { Ok = true }); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { Log.Warn("os.settings: " + ex.Message); return Task.FromResult<object>(new Result { Ok = false, Error = "Windows' Settings didn't open." }); }
        });

        // How many files are on the clipboard, and whether they were cut.
        _rpc.On("files.clipboard", (_, _) =>
        {
            var (list, cut) = Clipboard.ReadFiles();
            return Task.FromResult<object>(new FilesClipboard { Count = list.Count, Cut = cut });
        });
        _rpc.On<FilesClipboardSet>("files.setClipboard", (c, _) =>
        {
            var ok = Gesture.Recent();               // a press was here, so a button or a menu asked; without one nothing is written
            if (ok) Clipboard.WriteFiles(c.Paths, c.Cut);
            else Log.Warn("clipboard: a write without a recent press was refused");
            return Task.FromResult<object>(new Ack { Ok = ok });
        });
        // Pasted through the package that owns the page.
        _rpc.On<FilePath>("files.paste", async (p, from) => _packageHost?.Owns(from) == true ? await _packageHost.Paste(from, p.Path) : new FilesOpResult { Ok = false, Error = "Nothing here takes files." });
        // With no drop helper on the screen the effect is 0.
        _rpc.On<FilesPaths>("files.dragOut", (p, from) => Task.FromResult<object>(new FilesDragOut { Effect = ScreenOf(from).Drop?.DragOut(p.Paths) ?? 0 }));

        // A page marks whether it takes drops; the screen remembers which peer asked.
        _rpc.On<FilesDropZone>("files.dropZone", (z, from) =>
        {
            var s = ScreenOf(from);
            s.DropZone = z.Active;
            // Turning a zone off clears DropPeer only if this peer held it. If page A is active
            // and page B turns off, A stays the drop peer.
            s.DropPeer = z.Active ? from : s.DropPeer == from ? null : s.DropPeer;
            return Task.FromResult<object>(null);
        });

        _rpc.On(Methods.TabsSound, (_, _) => Task.FromResult<object>(new TabSounds { Apps = _pages.SoundRows().ToList() }));
        _rpc.On<SoundSet>(Methods.TabsSetSound, async (s, _) =>
        {
            // Only page rows can be set. The 5-character prefix is cut, so "page:42" sets "42".
            if (s.Target != "app" || !(s.Id?.StartsWith("page:") ?? false)) return new Ack { Ok = false };   // a system row is the system's own, set elsewhere
            await _pages.SetSound(s.Id[5..], s.Volume, s.Muted);
            return new Ack { Ok = true };
        });

        _rpc.On<PageOpen>(Methods.PageOpen, (o, from) => _pages.Open(o, ScreenOf(from)));
        _rpc.On<PageLayout>(Methods.PageLayout, (l, from) => { _pages.Layout(l, ScreenOf(from)); });

        _rpc.On<PageGo>(Methods.PageGo, (g, _) => _pages.Go(g));
        _rpc.On<PageId>(Methods.PageClose, (p, _) => _pages.Close(p));
        _rpc.On<PageId>(Methods.PageFocus, (p, _) => { _pages.Focus(p); });
        _rpc.On<SuggestAsk>(Methods.SearchSuggest, async (a, _) => await SearchSuggest.Get(a));
        _rpc.On<HistoryQuery>(Methods.HistoryGet, (q, _) => Task.FromResult<object>(_pages.History.Get(q)));
        _rpc.On<PageMenuChoice>(Methods.PageMenuChoose, (c, _) => _pages.MenuChoose(c));
        _rpc.On(Methods.DownloadsGet, (_, _) => Task.FromResult<object>(_pages.Downloads.Get()));
        _rpc.On<DownloadAct>(Methods.DownloadsAct, (a, _) => _pages.Downloads.Act(a));
        _rpc.On<PageAnswer>(Methods.PageAnswer, (a, _) => _pages.Answer(a));
        var clipboardReads = new RateLimit(5, 1000);   // at most five reads a second
        _rpc.On("clipboard.read", (_, _) =>
        {
            // As with typing, the rate limit is only drawn on after a press. A refused read
            // returns empty text.
            var ok = Gesture.Recent() && clipboardReads.Take();   // a paste comes from a press
            if (!ok) Log.Warn("clipboard: a read without a recent press was refused");
            return Task.FromResult<object>(new ClipboardText { Text = ok ? Clipboard.Read() : "" });
        });
        _rpc.On<ClipboardText>("clipboard.write", (t, _) =>
        {
            var ok = Gesture.Recent();               // a press was here, so a button or a menu asked; without one nothing is written
            if (ok) Clipboard.Write(t.Text);
            else Log.Warn("clipboard: a write without a recent press was refused");
            return Task.FromResult<object>(new Ack { Ok = ok });
        });
        _rpc.On(Methods.ExtList, async (_, _) => await _extensions.List());
        _rpc.On<ExtAdd>(Methods.ExtAdd, async (a, _) => await _extensions.Add(a));
        _rpc.On<ExtSet>(Methods.ExtSet, async (s, _) => await _extensions.Set(s));
        _rpc.On<ExtPopup>(Methods.ExtPopup, (p, _) => _extensions.Popup(p));
        _rpc.On<PageId>(Methods.ShieldsGet, (i, _) => Task.FromResult<object>(_pages.ShieldsGet(i)));
        _rpc.On<ShieldsSet>(Methods.ShieldsSet, (s, _) => _pages.ShieldsSet(s));
        _rpc.On<PageMute>(Methods.PageMute, (m, _) => _pages.Mute(m));
        _rpc.On<PageId>(Methods.PageAllowPopups, (i, _) => _pages.AllowPopups(i));
        _rpc.On<PageFind>(Methods.PageFind, (f, _) => _pages.Find(f));
        _rpc.On<PageEntriesQuery>(Methods.PageEntries, (q, _) => _pages.Entries(q));
        _rpc.On(Methods.BookmarksGet, (_, _) => Task.FromResult<object>(_pages.Bookmarks.Get()));
        _rpc.On<BookmarkList>(Methods.BookmarksSet, (l, _) => { _pages.Bookmarks.Set(l); return Task.FromResult<object>(new Ack { Ok = true }); });
        _rpc.On<BrowserClear>(Methods.BrowserClear, async (c, _) =>
        {
            // History is deleted whether or not the data below can be cleared.
            if (c.History == true) _pages.History.Delete(new HistoryDelete { All = true });
            var done = await _pages.ClearData(c.Cookies == true, c.Cache == true);
            // Ok when the data was cleared, or when neither cookies nor cache were asked for.
            return new Result { Ok = done || (c.Cookies != true && c.Cache != true), Error = done ? null : "Open a page first, then try again." };
        });
        _rpc.On<HistoryDelete>(Methods.HistoryDelete, (d, _) => { _pages.History.Delete(d); return Task.FromResult<object>(new Ack { Ok = true }); });
        _rpc.On<PageId>(Methods.PageInfo, (p, _) => _pages.Info(p));
        _rpc.On<SiteSet>(Methods.PageSite, (s, _) => _pages.Site(s));

        // Media playing on the system and in the pages.
        _rpc.On(Methods.MediaGet, (_, _) => Task.FromResult<object>(_media?.Current ?? new MediaState()));
        _rpc.On<MediaControl>(Methods.MediaControl, async (m, _) => { await _media.Control(m.Action); return new Ack { Ok = true }; });

        // Windows' own power actions go through the host.
        _rpc.On<PowerAction>(Methods.PowerRun, (p, _) => { Power.Run(p.Action, Main.Window); return Task.FromResult<object>(new Ack { Ok = true }); });
        _rpc.On<SurfaceEvent>("surface.event", (e, from) =>
        {
            ScreenOf(from).Surfaces.Event(from, e);
        });

        _rpc.On<WindowAreas>("window.areas", (a, from) =>
        {
            // The window areas are the shell's alone.
            var s = ScreenOf(from);
            // Areas from any other page are ignored without a reply.
            if (from == s.Shell) s.Window.SetAreas(a);
        });
        _rpc.On<WindowCommand>("window.command", (c, from) =>
        {
            // A package's own pages may not command Bridge's window.
            if (_packageHost?.Owns(from) == true) return Task.FromResult<object>(new Ack { Ok = false });
            ScreenOf(from).Window.Command(c.Action);
            return Task.FromResult<object>(new Ack { Ok = true });
        });
        _rpc.On<DisplayMode>(Methods.DisplaySet, (d, _) =>
        {
            // Windowed and fullscreen are refused while Bridge is the desktop, and any other mode is refused with where
            // Bridge Mode is switched on.
            var refusal = DisplayRefusal(d.Display, Mode.BridgeMode.Active);
            if (refusal is not null) return Task.FromResult<object>(new Outcome { Ok = false, Error = refusal });
            // The mode is saved before Startup.Apply, which reads it from _settings.
            _settings.DisplayMode = d.Display;
            _settings.Save();
            Startup.Apply(_settings);
            // When the coverage changed a restart is on its way, so the window is not moved.
            if (!CoverageChanged()) Main.Window.SetDisplay(d.Display, Chosen, _state.Window, true);
            AllEnv();
            return Task.FromResult<object>(new Outcome { Ok = true });
        });
    }
}
