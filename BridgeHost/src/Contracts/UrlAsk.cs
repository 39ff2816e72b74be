/*
 * Carries one string under the JSON key "url", empty by default.
 */
using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class UrlAsk
{
    [JsonPropertyName("url")]
    public string Url { get; set; } = "";
}
