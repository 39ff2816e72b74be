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
using Bridge.Host.Contracts;
using Bridge.Host.Storage;
using Bridge.Host.Web;
using Bridge.Host.Input;
using Bridge.Host.Desktop;
using Bridge.Mode;
using Bridge.Host.Web.Shields;
using Bridge.Host.SystemInfo;
using Bridge.Host.Packages;

namespace Bridge.Host;

internal class Screen
{
    public int Index { get; set; }
    public HostWindow Window { get; set; }
    public string Monitor { get; set; }
    public Scene Scene { get; set; }
    public WallpaperLayer Wallpaper { get; set; }
    public GlassLayer Glass { get; set; }
    public CoreWebView2CompositionController ShellView { get; set; }
    public Peer? Shell { get; set; }
    public Surfaces? Surfaces { get; set; }
    public InputRouter Input { get; set; }
    public DragDrop? Drop { get; set; }
    public bool DropZone { get; set; }
    public Peer? DropPeer { get; set; }
    public bool Ready { get; set; }
    public bool WasMaximized { get; set; }
    public IReadOnlyList<GlassPanel> ShellPanels { get; set; }
    public IReadOnlyList<InkRow> Rows { get; set; }
    public GpuLuma? Luma { get; set; }
    public bool Owns(Peer peer) => throw new NotImplementedException();
}
