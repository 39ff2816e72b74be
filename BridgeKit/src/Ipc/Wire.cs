using System.Text.Json.Serialization;

namespace Bridge.Kit.Ipc;

/// <summary>A rectangle in the page's CSS pixels.</summary>
public class Rect
{
    [JsonPropertyName("x")] public double X { get; set; }
    [JsonPropertyName("y")] public double Y { get; set; }
    [JsonPropertyName("w")] public double W { get; set; }
    [JsonPropertyName("h")] public double H { get; set; }
}

/// <summary>Whether a call did what it asked.</summary>
public class Ack
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
}

/// <summary>One glass panel a page lays out: its place and its corner radius, in CSS pixels.</summary>
public class GlassPanel
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("x")] public double X { get; set; }
    [JsonPropertyName("y")] public double Y { get; set; }
    [JsonPropertyName("w")] public double W { get; set; }
    [JsonPropertyName("h")] public double H { get; set; }
    [JsonPropertyName("r")] public double R { get; set; }
}

/// <summary>A page's glass panels, and the rows of text over them whose background brightness is measured.</summary>
public class GlassLayout
{
    [JsonPropertyName("panels")] public List<GlassPanel> Panels { get; set; } = new();
    [JsonPropertyName("rows")] public List<GlassRow> Rows { get; set; } = new();
}

/// <summary>One row of text over the glass, in CSS pixels.</summary>
public class GlassRow
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("x")] public double X { get; set; }
    [JsonPropertyName("y")] public double Y { get; set; }
    [JsonPropertyName("w")] public double W { get; set; }
    [JsonPropertyName("h")] public double H { get; set; }
}

/// <summary>What an add-on's page offers in Bridge's bar (tools.set): back, forward, reload and its own tools.</summary>
public class PageTools
{
    [JsonPropertyName("back")] public bool? Back { get; set; }
    [JsonPropertyName("forward")] public bool? Forward { get; set; }
    [JsonPropertyName("reload")] public bool? Reload { get; set; }
    [JsonPropertyName("tools")] public List<PageTool>? Tools { get; set; }
}

/// <summary>One tool of an add-on's page in Bridge's bar; a click on it comes back to the page as tools.use with its id.</summary>
public class PageTool
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("label")] public string? Label { get; set; }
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
