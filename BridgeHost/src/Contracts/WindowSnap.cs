/*
 * Carries an optional string under the key "image", null when absent.
 */
using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class WindowSnap
{
    [JsonPropertyName("image")]
    public string? Image { get; set; }
}
