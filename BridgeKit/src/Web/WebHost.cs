using System.Drawing;
using Microsoft.Web.WebView2.Core;
using Windows.UI.Composition;
using Bridge.Kit.Composition;
using Bridge.Kit.Storage;

namespace Bridge.Kit.Web;

/// <summary>
/// Bridge's one WebView2 environment, and the views of Bridge's own pages, served from ui/ beside Bridge.exe.
/// </summary>
public static class WebHost
{
    /// <summary>The host name Bridge's own pages are served under.</summary>
    const string Host = "app.bridge";

    /// <summary>The environment every view of Bridge is made in; null until InitAsync.</summary>
    public static CoreWebView2Environment Env { get; private set; } = null!;

    /// <summary>A debug build: the pages get their dev tools and context menus.</summary>
#if DEBUG
    public static bool Dev => true;
#else
    public static bool Dev => false;
#endif

    /// <summary>A link one of Bridge's pages (or an add-on's) opened in a new window.</summary>
    public static event Action<string>? LinkOpened;

    /// <summary>A process behind one of these views failed: the view and how.</summary>
    public static event Action<CoreWebView2Controller, CoreWebView2ProcessFailedKind>? Crashed;

    /// <summary>
    /// Starts the environment with the browser's arguments, its data under Paths.Root. withEdge lets a preview
    /// channel of Edge serve when the WebView2 Runtime isn't there; without it only the Runtime is used.
    /// </summary>
    public static async Task InitAsync(string browserArguments, bool withEdge)
    {
        try
        {
            var options = new CoreWebView2EnvironmentOptions(browserArguments)
            {
                AreBrowserExtensionsEnabled = true,   // Extensions loads Chrome extensions into the profile
                ReleaseChannels = withEdge
                    ? CoreWebView2ReleaseChannels.Stable | CoreWebView2ReleaseChannels.Beta | CoreWebView2ReleaseChannels.Dev | CoreWebView2ReleaseChannels.Canary
                    : CoreWebView2ReleaseChannels.Stable,
            };
            Env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Paths.Root, "WebView2"), options);
            Log.Info("WebView2 " + Env.BrowserVersionString);
        }
        catch (WebView2RuntimeNotFoundException) { throw new Unavailable("missing"); }
        catch (Exception ex) { throw new Unavailable(ex.Message); }
    }

    /// <summary>
    /// A view of one of Bridge's pages (a name in ui/, e.g. "index.html"), drawn into a new child of parent at the
    /// given scale. An empty page leaves it blank, for a page chosen later.
    /// </summary>
    public static async Task<CoreWebView2CompositionController> CreateBridgePageAsync(nint hwnd, ContainerVisual parent, string page, float scale)
    {
        var c = await CreateAsync(hwnd, parent, scale, Host, Path.Combine(AppContext.BaseDirectory, "ui"));
        if (page != "") c.CoreWebView2.Navigate(Address(page));
        return c;
    }

    /// <summary>The address of one of Bridge's pages: a bare name gets ".html" ("test-flyout" → test-flyout.html).</summary>
    public static string Address(string page) => $"https://{Host}/{PageFile(page)}";

    internal static string PageFile(string page)
    {
        var q = page.IndexOfAny(['?', '#']);
        var name = q < 0 ? page : page[..q];
        if (name == "") name = "index";
        return (Path.HasExtension(name) ? name : name + ".html") + (q < 0 ? "" : page[q..]);
    }

    /// <summary>
    /// A transparent view for a window, drawn into a new child visual of parent, serving folder under host, with the
    /// file passes, links to new windows handed on and crashes reported.
    /// </summary>
    internal static async Task<CoreWebView2CompositionController> CreateAsync(nint hwnd, ContainerVisual parent, float scale, string host, string folder)
    {
        var c = await Env.CreateCoreWebView2CompositionControllerAsync(hwnd);
        var visual = parent.Compositor.CreateContainerVisual();
        parent.Children.InsertAtTop(visual);
        c.RootVisualTarget = Native.AsComObject(visual);
        c.ShouldDetectMonitorScaleChanges = false;     // the window sets the scale as its display changes
        c.RasterizationScale = scale;
        c.DefaultBackgroundColor = Color.Transparent;  // the glass and wallpaper show through
        var web = c.CoreWebView2;
        web.Settings.AreDevToolsEnabled = Dev;
        web.Settings.AreDefaultContextMenusEnabled = Dev;
        web.Settings.IsStatusBarEnabled = false;
        web.Settings.IsZoomControlEnabled = false;
        web.SetVirtualHostNameToFolderMapping(host, folder, CoreWebView2HostResourceAccessKind.Allow);
        FilePasses.Serve(web);
        web.NewWindowRequested += (_, a) =>
        {
            a.Handled = true;
            LinkOpened?.Invoke(a.Uri);
        };
        web.ProcessFailed += (_, a) => Crashed?.Invoke(c, a.ProcessFailedKind);
        return c;
    }

    /// <summary>WebView2 can't start: "missing" when the Runtime isn't installed, else why.</summary>
    public class Unavailable(string message) : Exception(message);
}
