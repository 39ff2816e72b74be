/*
 * Holds a single on flag under the JSON key "on", false if missing.
 */
using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class WallpaperDrift
{
    [JsonPropertyName("on")]
    public bool On { get; set; }
}
