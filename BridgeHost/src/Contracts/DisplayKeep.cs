/*
 * Wraps a single boolean under the JSON key "keep"; an absent key reads as false.
 */
using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class DisplayKeep
{
    [JsonPropertyName("keep")]
    public bool Keep { get; set; }
}
