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
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.Graphics.Display;
using Windows.System;
using Windows.UI.Composition;
using WinKey = Bridge.Kit.Input.WinKey;

namespace Bridge.Host;

internal sealed partial class App
{
    // The screensaver's delay in minutes: none without the add-on, else its setting when it is one of the choices the
    // settings page offers, else five.
    internal static int ScreensaverMinutes(bool addOn, JsonElement? after) =>
        !addOn ? 0
        : after is { ValueKind: JsonValueKind.String } a && int.TryParse(a.GetString(), out var n)
            && n is 5 or 10 or 15 or 30
                ? n : 5;

    // What a page is told about the screen it is on: scale, look, colours, window state and which display it is.
    Env Env(Screen s, string surface = null, string page = null)
    {
        var (accent, accent2) = Colours(s);
        return new Env
        {
            Scale = s.Window.Scale,
            Mode = _settings.Mode,
            Dev = WebHost.Dev,
            Surface = surface,
            Page = page,
            Margin = surface is null ? null : 40,
            Display = s.Window.Display,
            Maximized = s.Window.Windowed ? s.Window.Maximized : null,
            BridgeMode = Mode.BridgeMode.Active,
            TimeFormat = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Control Panel\International", "sShortTime", null) as string,
            Accent = accent,
            Accent2 = accent2,
            Look = Looks.Tokens(_settings, accent, accent2),
            Screen = _screens.Count > 1 ? s.Index + 1 : null,
            Screens = _screens.Count,
            Monitor = Monitors.Find(s.Monitor).Name,
        };
    }

    // The theme's own accents when it sets them, else the ones learned from the screen's picture.
    (string, string) Colours(Screen s) => Looks.CustomAccents(_settings) ?? Theme.Colours(_settings, ThemeSource(s));

    // A shared theme file changed: its looks are taken in as settings without being shared back.
    void OnSharedTheme()
    {
        foreach (var (key, json) in Looks.Sync(_settings)) _changeSetting(new SettingChange { Key = key, Json = json }, false);
        ApplyGlass();
        foreach (var s in _screens)
            if (Math.Abs(s.Window.TextZoom - TextZoom()) > 0.001f) { s.Window.TextZoom = TextZoom(); OnDpi(s); }
        var wallpaper = Looks.ThemeWallpaper(_settings);
        if (wallpaper != _themeWallpaper)
        {
            _themeWallpaper = wallpaper;
            foreach (var s in _screens) s.Wallpaper.Show(WallpaperFor(s), s.Window.Width, s.Window.Height, Looks.Dimming(_settings), true, VideoSpeed(WallpaperFor(s)));
        }
        AllEnv();
        All(Methods.ThemesChanged, null);
    }

    // Where a drop over a screen goes: the peer that asked for drops, else the shell, and the offset of a package's window.
    (Peer Peer, double X, double Y) DropTo(Screen screen)
    {
        var peer = screen.DropPeer ?? screen.Shell;
        if (peer is null || _packageHost?.Owns(peer) != true) return (peer, 0, 0);
        var (x, y) = _packageHost.Offset(peer);
        return (peer, x, y);
    }

    // The screen a peer belongs to, else the main one.
    Screen ScreenOf(Peer from) => _screens.FirstOrDefault(s => s.Owns(from)) ?? _packageHost?.ScreenOf(from) ?? Main;

    // Tells every shell.
    void All(string method, object param)
    {
        foreach (var s in _screens) s.Shell?.Notify(method, param);
    }

    void AllEnv()
    {
        foreach (var s in _screens) s.Shell?.Notify("host.env", Env(s));
        foreach (var s in _screens) s.Scene.Effects.Use("bridge", s.Window.Scale);
        _packageHost?.EnvChanged();
        var (accent, accent2) = Colours(Main);
        ThemeFile.Write(accent, accent2);
        var (first, second) = Theme.Colours(_settings, ThemeSource(Main));
        Looks.TellWallpaper(_settings, ThemeSource(Main), first, second);
    }

    void AllEnvLater()                            // out of a background completion, onto the window thread
    {
        _ui.TryEnqueue(AllEnv);
    }

    // ---- wallpapers ----

    // A live wallpaper from the theme wins; the main screen has Bridge's choice, and the others their own when it exists.
    string WallpaperFor(Screen s)
    {
        var theme = Looks.ThemeWallpaper(_settings);
        if (theme is not null && LiveWallpapers.Is(theme)) return theme;
        if (s.Index == 0) return _options.Wallpaper ?? WallpaperLayer.Pick(_settings);
        var own = OwnWallpaper(s);
        return own is null || !LiveWallpapers.Is(own) && !File.Exists(own) ? WallpaperLayer.Pick(_settings) : own;
    }

    // A screen other than the main one may keep its own wallpaper, by its monitor's name.
    string OwnWallpaper(Screen s) =>
        s.Index > 0 && _settings.Extra.TryGetValue("displayWallpapers", out var all) && all.ValueKind == JsonValueKind.Object
        && all.TryGetProperty(Monitors.Find(s.Monitor).Name, out var path) && path.ValueKind == JsonValueKind.String
            ? path.GetString() : null;

    // The wallpaper kept for a display that is not covered right now, else Bridge's own choice.
    string StoredWallpaper(string monitor) =>
        _settings.Extra.TryGetValue("displayWallpapers", out var all) && all.ValueKind == JsonValueKind.Object
        && all.TryGetProperty(monitor, out var path) && path.ValueKind == JsonValueKind.String
            ? path.GetString() : WallpaperLayer.Pick(_settings);

    void SetOwnWallpaper(string monitor, string path)
    {
        var all = _settings.Extra.TryGetValue("displayWallpapers", out var stored) && stored.ValueKind == JsonValueKind.Object
            ? JsonNode.Parse(stored.GetRawText()).AsObject() : new JsonObject();
        all[monitor] = path;
        _settings.Extra["displayWallpapers"] = JsonDocument.Parse(all.ToJsonString()).RootElement.Clone();
    }

    Screen Covering(string monitor) => _screens.FirstOrDefault(s => Monitors.Find(s.Monitor).Name == monitor);

    // Puts a wallpaper up and remembers it: the main screen's choice also goes to every screen without one of its own.
    void UseWallpaper(Screen s, string path, bool fade)
    {
        if (!LiveWallpapers.Is(path) && !File.Exists(path)) return;
        if (s.Index == 0) _settings.Wallpaper = path;
        else SetOwnWallpaper(Monitors.Find(s.Monitor).Name, path);
        _settings.Save();
        foreach (var other in _screens.Where(x => x == s || s.Index == 0 && x.Index > 0 && OwnWallpaper(x) is null))
            other.Wallpaper.Show(path, other.Window.Width, other.Window.Height, Looks.Dimming(_settings), fade, VideoSpeed(path));
        Theme.Learn(path, AllEnvLater);
        All(Methods.WallpaperChanged, null);
    }

    // A video's playback speed as the setting holds it, else normal speed.
    double VideoSpeed(string path) =>
        path is not null && _settings.Extra.TryGetValue("videoSpeeds", out var all) && all.ValueKind == JsonValueKind.Object
        && all.TryGetProperty(path, out var value) && value.TryGetDouble(out var speed)
            ? speed : 1;

    static string ThemeSource(Screen s) => s.Wallpaper.HeroPath ?? s.Wallpaper.Source;
}
