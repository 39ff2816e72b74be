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
using Bridge.Kit.Glass;
using Bridge.Kit.Composition;
using Bridge.Kit.Input;
using Bridge.Kit.Services;

namespace Bridge.Kit.Wallpaper;

public static class LiveWallpapers
{
    public static void UseWindow(nint hwnd, ContainerVisual panel) => throw new NotImplementedException();
    public static bool Is(string? path) => throw new NotImplementedException();
    public static Task<string?> MakeThumb(LiveWallpaper wallpaper) => throw new NotImplementedException();
    public static string? Pattern(string generated, string colour1, string colour2, int size) => throw new NotImplementedException();
}

public class LiveWallpaper
{
    public string Key { get; set; } = "";
}
