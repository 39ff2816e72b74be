using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class PadButton
{
    [JsonPropertyName("button")] public string Button { get; set; } = "";
    [JsonPropertyName("down")] public bool Down { get; set; }
}

public sealed class PadMode
{
    [JsonPropertyName("cursor")] public bool Cursor { get; set; }
    [JsonPropertyName("x")] public double? X { get; set; }
    [JsonPropertyName("y")] public double? Y { get; set; }
}

public sealed class PadEdge
{
    [JsonPropertyName("dir")] public string Dir { get; set; } = "";
}

public sealed class PadClick
{
    [JsonPropertyName("button")] public string? Button { get; set; }
}
