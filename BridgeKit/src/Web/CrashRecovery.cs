using Microsoft.Web.WebView2.Core;
using Bridge.Kit.Storage;

namespace Bridge.Kit.Web;

/// <summary>What a view whose process failed gets.</summary>
public static class CrashRecovery
{
    static bool _restarting;

    /// <summary>
    /// The browser process gone takes every view with it, so Bridge restarts (once). A page's own renderer gone or
    /// hung: a shell loads its page again, anything else has the surfaces closed, to be opened afresh. Other processes
    /// (GPU, utilities, a frame's renderer) come back by themselves.
    /// </summary>
    public static void Run(CoreWebView2Controller view, CoreWebView2ProcessFailedKind kind, string? reloadPage, Action closeSurfaces, Action restart)
    {
        if (kind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
        {
            if (_restarting) return;
            _restarting = true;
            Log.Warn("WebView2's browser process ended: restarting Bridge");
            restart();
            return;
        }
        if (kind is not (CoreWebView2ProcessFailedKind.RenderProcessExited or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)) return;
        closeSurfaces();
        if (reloadPage is null) return;
        try { view.CoreWebView2.Navigate(WebHost.Address(reloadPage)); }
        catch (Exception ex) { Log.Error("reloading a crashed shell", ex); }
    }
}
