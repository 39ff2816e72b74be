/*
 * Wraps DisplayOutput entries under "outputs", an empty list when the key is absent.
 */
using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class DisplayOutputs
{
    [JsonPropertyName("outputs")]
    public List<DisplayOutput> Outputs { get; set; } = [];
}
