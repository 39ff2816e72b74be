using System.Text.Json;
using System.Text.Json.Serialization;
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Windows.UI.Composition;
using System.Numerics;
using System.Collections.Concurrent;
using System.Reflection;
using Windows.System;
using Bridge.Kit;
using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;
using Bridge.Kit.Theming;
using Bridge.Kit.Web;
using Bridge.Kit.Wallpaper;
using Bridge.Kit.Glass;
using Bridge.Kit.Composition;
using Bridge.Kit.Input;
using Bridge.Kit.Services;
using Bridge.Host;
using Bridge.Host.Contracts;
using Bridge.Host.Storage;
using Bridge.Host.Input;
using Bridge.Host.Desktop;
using Bridge.Mode;
using Bridge.Host.Web.Shields;
using Bridge.Host.SystemInfo;
using Bridge.Host.Packages;

namespace Bridge.Host.Web;

internal class Pages
{
    public Pages(Compositor compositor, Rpc rpc, Settings settings) { throw new NotImplementedException(); }
    public Action<string, object>? All { get; set; }
    public Func<Screen>? Active { get; set; }
    public ShieldsService Shields { get; set; }
    public Action<Screen, object?>? FocusView { get; set; }
    public History History { get; set; }
    public Downloads Downloads { get; set; }
    public Bookmarks Bookmarks { get; set; }
    public event Action<CoreWebView2Controller>? Closed;
    public event Action<Screen, string>? MovedAway;
    public event Action? MediaChanged;
    public (CoreWebView2CompositionController, Vector2)? At(Vector2 point, Screen screen) => throw new NotImplementedException();
    public IReadOnlyList<WebMediaState> MediaPages() => throw new NotImplementedException();
    public Task MediaAct(string page, string action) => throw new NotImplementedException();
    public void HideAll(Screen screen) => throw new NotImplementedException();
    public void SetScale(Screen screen) => throw new NotImplementedException();
    public void ShieldsEverywhere(string key) => throw new NotImplementedException();
    public IEnumerable<SoundApp> SoundRows() => throw new NotImplementedException();
    public Task SetSound(string id, double? volume, bool? muted) => throw new NotImplementedException();
    public Task<object?> Open(PageOpen open, Screen screen) => throw new NotImplementedException();
    public void Layout(PageLayout layout, Screen screen) => throw new NotImplementedException();
    public Task<object?> Go(PageGo go) => throw new NotImplementedException();
    public Task<object?> Close(PageId id) => throw new NotImplementedException();
    public void Focus(PageId id) => throw new NotImplementedException();
    public Task<object?> MenuChoose(PageMenuChoice choice) => throw new NotImplementedException();
    public Task<object?> Answer(PageAnswer answer) => throw new NotImplementedException();
    public object ShieldsGet(PageId id) => throw new NotImplementedException();
    public Task<object?> ShieldsSet(ShieldsSet set) => throw new NotImplementedException();
    public Task<object?> Mute(PageMute mute) => throw new NotImplementedException();
    public Task<object?> AllowPopups(PageId id) => throw new NotImplementedException();
    public Task<object?> Find(PageFind find) => throw new NotImplementedException();
    public Task<object?> Entries(PageEntriesQuery query) => throw new NotImplementedException();
    public Task<bool> ClearData(bool cookies, bool cache) => throw new NotImplementedException();
    public Task<object?> Info(PageId id) => throw new NotImplementedException();
    public Task<object?> Site(SiteSet set) => throw new NotImplementedException();
}
