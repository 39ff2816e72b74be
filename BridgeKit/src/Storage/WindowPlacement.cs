using System.Text.Json.Serialization;

namespace Bridge.Kit.Storage;

/// <summary>
/// Where a window was left, as State keeps it: its restored rectangle in workspace pixels (what
/// GetWindowPlacement gives) and whether it was maximized.
/// </summary>
public class WindowPlacement
{
    [JsonPropertyName("x")] public int X { get; set; }
    [JsonPropertyName("y")] public int Y { get; set; }
    [JsonPropertyName("width")] public int Width { get; set; }
    [JsonPropertyName("height")] public int Height { get; set; }
    [JsonPropertyName("maximized")] public bool Maximized { get; set; }
}
