/*
 * Holds one boolean under the JSON key "apps", false if absent.
 */
using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class ResetOptions
{
    [JsonPropertyName("apps")]
    public bool Apps { get; set; }
}
