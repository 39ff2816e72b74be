/*
 * Wraps DisplayInfo entries under "displays"; the list starts empty, not null.
 */
using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class DisplaysList
{
    [JsonPropertyName("displays")]
    public List<DisplayInfo> Displays { get; set; } = [];
}
