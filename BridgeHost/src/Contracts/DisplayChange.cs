/*
 * Requested display settings tied to a name, with every other field nullable so a JSON body can
 * carry only the values it sets.
 */
using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class DisplayChange
{
    [JsonPropertyName("width")]
    public double? Width { get; set; }

    [JsonPropertyName("height")]
    public double? Height { get; set; }

    [JsonPropertyName("hz")]
    public double? Hz { get; set; }

    [JsonPropertyName("hdr")]
    public bool? Hdr { get; set; }

    [JsonPropertyName("scale")]
    public double? Scale { get; set; }

    /// <summary>
    /// Defaults to empty rather than null when the JSON has no name key.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
}
