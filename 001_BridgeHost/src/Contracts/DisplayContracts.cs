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

public sealed class DisplayOutput
{
}
