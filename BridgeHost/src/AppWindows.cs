using Microsoft.Web.WebView2.Core;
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
using System.Numerics;

namespace Bridge.Host;

internal sealed partial class App
{
    // The display the user chose, when the multi-displays add-on is there.
    string Chosen => _multi ? _settings.Monitor : null;

    // The displays Bridge should cover: only the chosen one, unless every display is wanted and there are several, the
    // main one first and the rest left to right and top to bottom.
    List<string> Wanted()
    {
        // Every path either returns [Chosen] or puts the main display first. Chosen is null
        // without the add-on.
        var all = Monitors.All();
        var main = Monitors.Find(Chosen).Name;
        if (!_multi || _settings.DisplayMode == "windowed" || !_settings.Flag("allDisplays", true) || all.Count < 2
            || _options.Size is not null || _options.Demo is not null || _options.PerfTest)
            return [Chosen];
        // The others are ordered by left edge, then top: a display at left 1920 comes before one
        // at left 3840.
        return [main, .. all.Where(m => m.Name != main).OrderBy(m => m.Bounds.left).ThenBy(m => m.Bounds.top).Select(m => m.Name)];
    }

    /// <summary>
    /// Each name is resolved through Monitors.Find before joining with "|", so lists are compared
    /// by the displays actually found.
    /// </summary>
    static string Key(IEnumerable<string> monitors) => string.Join("|", monitors.Select(m => Monitors.Find(m).Name));

    // The pad crossing a screen's edge: the nearest screen that lies that way takes over.
    void Cross(Screen from, string dir)
    {
        // With one screen there is nothing to cross to.
        if (_screens.Count < 2) return;
        var c = Monitors.Find(from.Monitor).Bounds;
        Screen best = null;
        var bestGap = long.MaxValue;
        foreach (var s in _screens)
        {
            if (s == from) continue;
            var o = Monitors.Find(s.Monitor).Bounds;

            // Crosses to a display that lies that way and overlaps the other on the opposite axis; the nearest wins, and
            // with none that way the pad stops, as at a wall.
            bool cross;
            long gap;
            switch (dir)
            {
                // Two ranges overlap when the smaller end is past the larger start. Rows 0–1080
                // and 500–1580 give 1080 > 500, so they overlap.
                case "right": cross = Math.Min(c.bottom, o.bottom) > Math.Max(c.top, o.top); gap = o.left - c.right; break;
                case "left": cross = Math.Min(c.bottom, o.bottom) > Math.Max(c.top, o.top); gap = c.left - o.right; break;
                case "down": cross = Math.Min(c.right, o.right) > Math.Max(c.left, o.left); gap = o.top - c.bottom; break;
                default: cross = Math.Min(c.right, o.right) > Math.Max(c.left, o.left); gap = c.top - o.bottom; break;
            }
            // Touching displays give a gap of 0, and up to two pixels of overlap still counts. A
            // tie keeps the earlier screen in _screens.
            if (cross && gap >= -2 && gap < bestGap) { bestGap = gap; best = s; }
        }
        if (best is null) return;

        Log.Info($"controller: display {from.Index + 1} to display {best.Index + 1} ({dir})");
        // From here the pad's input goes to the new screen's shell.
        _active = best;
        Foreground.Bring(best.Window.Handle);
        best.Input.Focus(best.ShellView);
        best.Shell?.Notify("input.enter", new PadEdge { Dir = dir });
    }

    // -------------------------------------------------------------------
    // A display change made through the multi-displays add-on waits for an answer: kept when the user keeps it, put back
    // when no answer comes in time.
    // -------------------------------------------------------------------
    async Task DisplaysStillWaiting()
    {
        if (!_multi || _packageHost is null) return;
        var reply = await _packageHost.AskAddOn<DisplayWaiting>(MultiDisplays, "displays.waiting", new { }, TimeSpan.FromSeconds(20));
        if (reply?.Waiting != true) return;
        _displaysWaiting = true;
        // A change still waiting from before the restart is put back unless it is kept in time.
        _keepLater?.Dispose();
        // Reverted after 30 s unless AskKeep, or an answer, replaces the timer first.
        _keepLater = new Timer(_ => _ui.TryEnqueue(() => _ = KeepDisplays(false)), null, 30_000, Timeout.Infinite);
        _ui.TryEnqueue(() => { if (Main.Ready) AskKeep(Main); });
    }

    void AskKeep(Screen s)
    {
        if (!_displaysWaiting) return;
        _askOn = s;
        _askLater?.Dispose();
        // The question is asked after 1500 ms. The revert timer restarts at 30 s, and Ask shortens
        // it to 20 s once the question is shown.
        _askLater = new Timer(_ => _ui.TryEnqueue(Ask), null, 1500, Timeout.Infinite);
        _keepLater?.Dispose();
        _keepLater = new Timer(_ => _ui.TryEnqueue(() => _ = KeepDisplays(false)), null, 30_000, Timeout.Infinite);
    }

    void Ask()
    {
        _askLater?.Dispose(); _askLater = null;
        var s = _askOn;
        // _askOn is cleared only when the question is actually sent, so a skipped ask can still be
        // retried.
        if (s is null || _restarting || !_displaysWaiting) return;
        _askOn = null;
        s.Shell?.Notify(Methods.DisplaysAsk);
        _keepLater?.Dispose();
        _keepLater = new Timer(_ => _ui.TryEnqueue(() => _ = KeepDisplays(false)), null, 20_000, Timeout.Infinite);
    }

    async Task<Outcome> KeepDisplays(bool keep)
    {
        // Every pending timer is stopped first, so a late timer cannot ask or revert a second
        // time.
        _keepLater?.Dispose(); _keepLater = null; _askLater?.Dispose(); _askLater = null; _askOn = null;
        var result = _packageHost is null ? null : await _packageHost.AskAddOn<Outcome>(MultiDisplays, "displays.keep", new { keep }, TimeSpan.FromSeconds(30));
        result ??= new Outcome { Ok = false, Error = "Bridge Multi-displays didn't answer, so the displays stay as they are. Change them in Windows' display settings." };
        // Cleared whatever the outcome, so a failed answer does not leave a change waiting.
        _displaysWaiting = false;
        // The screens are checked again once the answer is in: a restart when the coverage changed, else a redraw.
        _ui.TryEnqueue(() => { if (!CoverageChanged()) RecoverVisuals(); });
        return result;
    }

    void DisplaysChanged()
    {
        // While the add-on is changing the displays, only redraw; the restart waits for its answer.
        if (_displaysBusy) { RecoverVisuals(); return; }
        if (CoverageChanged()) return;                          // Bridge starts again to cover the displays it should
        RecoverVisuals();
        // A pending question is put off another 1500 ms after each display change.
        if (_askOn is not null) { _askLater?.Change(1500, Timeout.Infinite); }
    }

    bool CoverageChanged()
    {
        // Once a restart is under way, every later call reports true, so nothing redraws or
        // restarts again.
        if (_restarting) return true;
        if (Key(Wanted()) == Key(_screens.Select(s => s.Monitor))) return false;
        _restarting = true;
        // For example, "covering 1, should cover 2" when a second display is added with every
        // display wanted.
        Log.Info($"displays: covering {_screens.Count}, should cover {Key(Wanted()).Split('|').Length}: Bridge starts again");
        _ui.TryEnqueue(() => Power.Run("restart-bridge", Main.Window));
        return true;
    }

    /// <summary>
    /// The glass under a screen's shell panels and under the panels of the packages shown on it.
    /// </summary>
    void UpdateGlass(Screen s)
    {
        var glass = s.Glass;
        var layout = new List<GlassPanel>();
        // Shell panels go in before the packages' panels.
        layout.AddRange(s.ShellPanels);
        layout.AddRange(_packageHost?.PanelsFor(s) ?? []);
        glass.Update(layout);
    }

    /// <summary>
    /// The rectangle a surface is drawn in inside its window: a package's pages live at an offset in Bridge's window, so
    /// their own coordinates are shifted; the shell's are already in the window's own space.
    /// </summary>
    Rect Placed(Rect r, Peer from)
    {
        if (_packageHost?.Owns(from) == true)
        {
            // A package page at offset (200, 40) asking for a rectangle at (10, 10) is drawn at
            // (210, 50).
            var (ox, oy) = _packageHost.Offset(from);
            r.X += ox; r.Y += oy;
        }
        return r;
    }
}
