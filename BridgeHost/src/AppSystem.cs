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
using Bridge.Kit.Ipc;
using Bridge.Kit.Storage;
using Bridge.Kit.Theming;
using Bridge.Kit.Wallpaper;
using Bridge.Kit.Web;
using Microsoft.Web.WebView2.Core;
using System.Drawing;
using System.Numerics;
using Windows.Graphics.Display;
using Windows.UI.Composition;

namespace Bridge.Host;

internal sealed partial class App
{
    /// <summary>
    /// Each screen learns the look again from its own theme source.
    /// </summary>
    void LearnAll()
    {
        foreach (var s in _screens) Theme.Learn(ThemeSource(s), AllEnvLater);
    }

    // The text size: a custom look's own, else the setting's percentage, kept between 90 and 140.
    float TextZoom()
    {
        // A custom look's own text size wins over the setting.
        if (Looks.Kind(_settings) == "custom" && SharedTheme.TextSize(SharedTheme.Read("bridge")) is { } size) return size;
        // The setting is a percentage: 120 gives 1.2, 200 is clamped to 1.4, and a missing or
        // non-number value gives 1.
        return _settings.Extra.TryGetValue("textSize", out var el) && el.ValueKind == System.Text.Json.JsonValueKind.Number && el.TryGetDouble(out var pct)
            ? (float)Math.Clamp(pct, 90, 140) / 100 : 1f;
    }

    // The look's glass, applied after a short pause; the screens are rebuilt only when the blur or saturation changed.
    void ApplyGlass()
    {
        // Each call replaces the pending timer, so several calls within 150 ms apply the glass
        // once.
        _glassLater?.Dispose();
        _glassLater = new Timer(_ => _ui.TryEnqueue(() =>
        {
            // Read before Use so the new tuning can be compared with the old.
            var blur = GlassLayer.BlurDip;
            var saturation = GlassLayer.Saturation;
            GlassLayer.Use("bridge", Looks.Glass(_settings), Looks.GlassOff(_settings));
            if (blur == GlassLayer.BlurDip && saturation == GlassLayer.Saturation) return;   // nothing changed
            foreach (var s in _screens)
            {
                s.Glass.SetScale(s.Window.Scale);          // rebuilds the glass with the new tuning
                s.Surfaces?.SetGlass();                    // every open surface too
                if (s.ShellView is not null) StartLuma(s); // the brightness model is sampled through the glass's blur
            }
        }), null, 150, Timeout.Infinite);
    }

    void OnDpi(Screen s)
    {
        s.Glass.SetScale(s.Window.Scale);
        s.Wallpaper.SetScale(s.Window.Scale);
        if (s.ShellView is null) return;

        s.ShellView.RasterizationScale = s.Window.Scale;
        s.Surfaces.SetScale();         // its own page views, so none is drawn at the wrong density
        _pages.SetScale(s);            // every page view on this screen
        _packageHost?.SetScale(s);
        s.Shell?.Notify("host.env", Env(s));
        StartLuma(s);
    }

    /// <summary>
    /// Builds the screen's brightness model under its glass, which reports each row's luminance to the shell.
    /// </summary>
    void StartLuma(Screen s)
    {
        s.Luma?.Dispose();
        var fill = new Vector4(14f / 255f, 14f / 255f, 20f / 255f, 0.40f);  // the shell glass's own fill
        try
        {
            // If the model cannot be built, Luma is left null and no luminance is reported for
            // that screen.
            s.Luma = new GpuLuma(s.Scene.Content, s.Window.Width, s.Window.Height, s.Window.Scale, GlassLayer.BlurDip, fill,
                () => s.Rows, rows => _ui.TryEnqueue(() => s.Shell?.Notify("glass.luminance", new Luminance { Rows = rows.ToDictionary(k => k.Key, v => v.Value.ToList()) })));
        }
        catch (Exception ex) { Log.Error($"GPU brightness model, display {s.Index + 1}", ex); s.Luma = null; }
    }

    // Redraws once the given time has passed without another request.
    void RedrawLater(int ms) { _redrawLater?.Dispose(); _redrawLater = new Timer(_ => _ui.TryEnqueue(() => { _recoveredAt = 0; RecoverVisuals(); }), null, ms, Timeout.Infinite); }

    readonly List<long> _videoRecoveries = [];

    // A video wallpaper that stopped drawing is redrawn, counted per video so one that keeps failing is left alone.
    void RecoverVideo(Screen s)
    {
        var source = s.Wallpaper.Source;
        // The count starts over whenever a different video is the one failing.
        if (source != _lostVideo) { _lostVideo = source; _videoRecoveries.Clear(); }
        if (VideoGiveUp(_videoRecoveries, Environment.TickCount64)) return;
        RecoverVisuals();
    }

    /// <summary>Whether to give up on a video that keeps failing: three tries within two minutes, then none until they
    /// age out.</summary>
    internal static bool VideoGiveUp(List<long> tries, long now)
    {
        // Tries older than 120 000 ms are dropped. With tries at 0, 30 s and 60 s, a failure at 90
        // s finds three and gives up.
        tries.RemoveAll(t => now - t > 120_000);
        if (tries.Count >= 3)
        {
            // The refusal that finds exactly three adds a fourth, so the next refusals stay silent
            // until the tries age out.
            if (tries.Count == 3) { tries.Add(now); Log.Warn("wallpaper: the video keeps failing to draw; left as it is"); }
            return true;
        }
        tries.Add(now);
        return false;
    }

    // A display change or a device loss: every screen is resized and its wallpaper put up again.
    void RecoverVisuals()
    {
        var now = Environment.TickCount64;
        // A pass within 1000 ms of the last is put off to a pass 1500 ms later instead.
        if (now - _recoveredAt < 1000) { RedrawLater(1500); return; }    // changes arrive together; one pass now, another once they settle

        _recoveredAt = now;
        Log.Info("displays changed or the GPU was reset: redrawing");
        foreach (var s in _screens)
        {
            // The resize comes first so the wallpaper is shown at the new size.
            OnResize(s);
            try
            {
                s.Wallpaper.Show(s.Wallpaper.Source, s.Window.Width, s.Window.Height, Looks.Dimming(_settings), false, VideoSpeed(s.Wallpaper.Source));
            }
            catch (Exception ex) { Log.Error($"wallpaper redraw, display {s.Index + 1}", ex); }
        }
    }

    void OnResize(Screen s)
    {
        // A minimised window reports a zero-size client; resizing the composition target and chains to it would discard
        // their buffers, and the wallpaper would repaint for nothing while the window is away. Paint stops entirely, and
        // resumes at the restored size.
        if (s.Window.Width <= 0 || s.Window.Height <= 0) { s.Wallpaper.Pause(true); return; }

        s.Wallpaper.Pause(false);
        s.Scene.Resize(s.Window.Width, s.Window.Height);
        s.Wallpaper.Resize(s.Window.Width, s.Window.Height);
        // host.env is resent only when the maximised state flips.
        if (s.Shell is not null && s.Window.Maximized != s.WasMaximized) { s.WasMaximized = s.Window.Maximized; s.Shell.Notify("host.env", Env(s)); }
        if (_placementDirty && s == Main) { _placementDirty = false; _state.Save(); }   // the window's size and place, so a restart puts it back where the user left it
        if (s.ShellView is not null) s.ShellView.Bounds = new Rectangle(0, 0, s.Window.Width, s.Window.Height);
        if (s.ShellView is not null) StartLuma(s);   // the glass model is sampled at the window's own size
    }
}
