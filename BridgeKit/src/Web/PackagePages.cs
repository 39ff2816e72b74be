using Microsoft.Web.WebView2.Core;
using Windows.UI.Composition;
using Bridge.Kit.Packages;

namespace Bridge.Kit.Web;

/// <summary>An add-on's pages, each served from the add-on's own folder under a host name of its own.</summary>
public static class PackagePages
{
    /// <summary>
    /// A view of one of the add-on's pages, from the folder of its manifest's ui page ("" is that page, "x" is x.html
    /// beside it), drawn into a new child of parent. The caller attaches it as the add-on's peer.
    /// </summary>
    public static async Task<CoreWebView2CompositionController> CreateAsync(nint hwnd, ContainerVisual parent, InstalledPackage package, string page, float scale)
    {
        var host = package.Id.ToLowerInvariant() + ".addon.bridge";
        var c = await WebHost.CreateAsync(hwnd, parent, scale, host, package.Folder);
        var ui = package.Manifest?.Ui?.Page ?? "ui/index.html";
        var slash = ui.LastIndexOf('/');
        c.CoreWebView2.Navigate($"https://{host}/" + (page == "" ? ui : ui[..(slash + 1)] + WebHost.PageFile(page)));
        return c;
    }
}
