using Microsoft.Web.WebView2.Core;
using Windows.UI.Composition;
using Bridge.Kit.Packages;

namespace Bridge.Kit.Web;

/// <summary>An add-on's pages, each served from the add-on's own folder under a host name of its own.</summary>
public static class PackagePages
{
    /// <summary>
    /// A view of one of the add-on's pages, from its ui/ folder ("" is index.html, "x" is x.html), drawn into a new
    /// child of parent. The caller attaches it as the add-on's peer.
    /// </summary>
    public static async Task<CoreWebView2CompositionController> CreateAsync(nint hwnd, ContainerVisual parent, InstalledPackage package, string page, float scale)
    {
        var host = package.Id.ToLowerInvariant() + ".addon.bridge";
        var c = await WebHost.CreateAsync(hwnd, parent, scale, host, package.Folder);
        c.CoreWebView2.Navigate($"https://{host}/ui/{WebHost.PageFile(page)}");
        return c;
    }
}
