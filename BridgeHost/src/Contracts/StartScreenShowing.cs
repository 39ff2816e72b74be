/*
 * Holds one boolean under the JSON key "on", false when the key is absent.
 */
using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class StartScreenShowing
{
    [JsonPropertyName("on")]
    public bool On { get; set; }
}
