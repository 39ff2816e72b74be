using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class DisplayWallpaper
{
    [JsonPropertyName("monitor")] public string Monitor { get; set; } = "";
    [JsonPropertyName("path")] public string? Path { get; set; }
}

public sealed class DisplayMode
{
    [JsonPropertyName("display")] public string Display { get; set; } = "";
}

public sealed class DisplayResolution
{
}

/// <summary>One output as the multi-displays add-on describes it (its key for displays.only among the rest), passed on to the page as it came.</summary>
public sealed class DisplayOutput
{
    [JsonExtensionData] public Dictionary<string, JsonElement> Fields { get; set; } = [];
}
