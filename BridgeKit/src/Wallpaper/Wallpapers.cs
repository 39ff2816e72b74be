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

public class Wallpapers
{
    public Wallpapers(Func<IWallpaperSettings> settings, Action<string, bool> use) { throw new NotImplementedException(); }
    public static IReadOnlySet<string> Kinds => throw new NotImplementedException();
    public event Action? Changed;
    public event Action<LiveWallpaper>? MissingThumbs;
    public Task<object> List(string? current) => throw new NotImplementedException();
    public void Schedule() => throw new NotImplementedException();
}
