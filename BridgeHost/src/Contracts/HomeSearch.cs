/*
 * Carries a single boolean under the JSON key "pad", false when absent.
 */
using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class HomeSearch
{
    [JsonPropertyName("pad")]
    public bool Pad { get; set; }
}
