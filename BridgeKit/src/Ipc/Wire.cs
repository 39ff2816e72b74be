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
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;
using Bridge.Kit.Theming;
using Bridge.Kit.Web;
using Bridge.Kit.Wallpaper;
using Bridge.Kit.Glass;
using Bridge.Kit.Composition;
using Bridge.Kit.Input;
using Bridge.Kit.Services;

namespace Bridge.Kit.Ipc;

public class Rect
{
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
}

public class Ack
{
    public bool Ok { get; set; }
}

public class GlassPanel
{
    public string Id { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
    public double R { get; set; }
}

public class GlassLayout
{
    public List<GlassPanel> Panels { get; set; } = new();
    public List<GlassRow> Rows { get; set; } = new();
}

public class GlassRow
{
    public string Id { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
}

public class PageTools
{
    public bool? Back { get; set; }
    public bool? Forward { get; set; }
    public bool? Reload { get; set; }
    public List<PageTool>? Tools { get; set; }
}

public class PageTool
{
}

/// <summary>
/// The parts of the shell's page that act as the window's frame (window.areas), in CSS pixels from the
/// window's top left: <see cref="Drag"/> moves the window like a title bar (a double click maximizes),
/// and <see cref="Buttons"/> are the page's own buttons lying inside those areas, whose presses stay
/// with the page. Each message replaces the areas sent before.
/// </summary>
public class WindowAreas
{
    [JsonPropertyName("drag")] public List<Rect> Drag { get; set; } = new();
    [JsonPropertyName("buttons")] public List<Rect> Buttons { get; set; } = new();
}
