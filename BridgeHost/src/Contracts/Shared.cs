/*
 * Carries one string under the key "json", defaulting to empty; it stays a string and is not
 * parsed.
 */
using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class Shared
{
    [JsonPropertyName("json")]
    public string Json { get; set; } = "";
}
