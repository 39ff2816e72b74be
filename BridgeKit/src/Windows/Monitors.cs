using System.Text.Json;
using System.Text.Json.Serialization;
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Windows.UI.Composition;
using System.Numerics;
using System.Collections.Concurrent;
using System.Reflection;
using Windows.System;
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

namespace Bridge.Kit;

public static class Monitors
{
    public static IReadOnlyList<MonitorInfo> All() => throw new NotImplementedException();
    public static MonitorInfo Find(string? name) => throw new NotImplementedException();
}

public class MonitorInfo
{
    public string Name { get; set; } = "";
    public bool Primary { get; set; }
    public int Dpi { get; set; }
    public MonitorRect Bounds { get; set; }
}

public struct MonitorRect
{
    public int left { get; set; }
    public int top { get; set; }
    public int right { get; set; }
    public int bottom { get; set; }
}
