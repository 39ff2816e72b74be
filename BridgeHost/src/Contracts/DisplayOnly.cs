/*
 * Holds one optional string under the JSON key "key", null when absent.
 */
using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class DisplayOnly
{
    [JsonPropertyName("key")]
    public string? Key { get; set; }
}
