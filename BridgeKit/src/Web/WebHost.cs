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
using Bridge.Kit.Wallpaper;
using Bridge.Kit.Glass;
using Bridge.Kit.Composition;
using Bridge.Kit.Input;
using Bridge.Kit.Services;

namespace Bridge.Kit.Web;

public static class WebHost
{
    public static CoreWebView2Environment Env => throw new NotImplementedException();
    public static bool Dev => throw new NotImplementedException();
    public static Task InitAsync(string browserArguments, bool withEdge) => throw new NotImplementedException();
    public static Task<CoreWebView2CompositionController> CreateBridgePageAsync(nint hwnd, ContainerVisual parent, string page, float scale) => throw new NotImplementedException();
    public static event Action<string>? LinkOpened;
    public static event Action<CoreWebView2Controller, CoreWebView2ProcessFailedKind>? Crashed;

    public class Unavailable : Exception
    {
    }
}
