/*
 * Wraps one string under the JSON key "name", empty by default.
 */
using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class DisplayName
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
}
