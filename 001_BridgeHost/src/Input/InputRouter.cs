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
using Bridge.Host.Web;
using Bridge.Host.Desktop;
using Bridge.Mode;
using Bridge.Host.Web.Shields;
using Bridge.Host.SystemInfo;
using Bridge.Host.Packages;

namespace Bridge.Host.Input;

internal class InputRouter
{
    public InputRouter(HostWindow window, CoreWebView2CompositionController shell, Func<Vector2, (CoreWebView2CompositionController, Vector2)?> surfaceAt) { throw new NotImplementedException(); }
    public Func<Vector2, (CoreWebView2CompositionController, Vector2)?>? PageAt { get; set; }
    public Func<Vector2, (CoreWebView2CompositionController, Vector2)?>? EmbeddedAt { get; set; }
    public event Action<CoreWebView2Controller>? HoverChanged;
    public event Action<CoreWebView2Controller>? Pressed;
    public void Watch(CoreWebView2CompositionController view) => throw new NotImplementedException();
    public void Forget(CoreWebView2Controller view) => throw new NotImplementedException();
    public void Focus(CoreWebView2Controller view) => throw new NotImplementedException();
    public void Refocus() => throw new NotImplementedException();
    public void SetShellAreas(GlassLayout layout) => throw new NotImplementedException();
}
