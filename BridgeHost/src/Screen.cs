using Microsoft.Web.WebView2.Core;
using Bridge.Host.Input;
using Bridge.Kit;
using Bridge.Kit.Composition;
using Bridge.Kit.Glass;
using Bridge.Kit.Input;
using Bridge.Kit.Ipc;
using Bridge.Kit.Wallpaper;

namespace Bridge.Host;

/// <summary>
/// What Bridge has on one display: its window (there from the start; App creates it on the display), the scene and
/// layers drawn in it, the shell page and its surfaces, input and drops, and what the shell last laid out.
/// </summary>
internal class Screen
{
    public int Index { get; init; }
    public HostWindow Window { get; } = new();
    /// <summary>The display the window was created on (its device name).</summary>
    public string Monitor => Window.Display ?? "";
    public Scene Scene { get; set; } = null!;
    public WallpaperLayer Wallpaper { get; set; } = null!;
    public GlassLayer Glass { get; set; } = null!;
    public CoreWebView2CompositionController ShellView { get; set; } = null!;
    public Peer? Shell { get; set; }
    public Surfaces? Surfaces { get; set; }
    public InputRouter Input { get; set; } = null!;
    public DragDrop? Drop { get; set; }
    public bool DropZone { get; set; }
    public Peer? DropPeer { get; set; }
    public bool Ready { get; set; }
    public bool WasMaximized { get; set; }
    public IReadOnlyList<GlassPanel> ShellPanels { get; set; } = [];
    public IReadOnlyList<InkRow> Rows { get; set; } = [];
    public GpuLuma? Luma { get; set; }

    /// <summary>Whether a peer is this screen's: its shell, or one of its surfaces' pages.</summary>
    public bool Owns(Peer peer) => peer == Shell || Surfaces?.Owns(peer) == true;
}
