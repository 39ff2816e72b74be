/*
 * Three optional flags under the JSON keys history, cookies and cache; a key absent from the JSON
 * leaves its flag null, not false.
 */
using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class BrowserClear
{
    [JsonPropertyName("history")]
    public bool? History { get; set; }

    [JsonPropertyName("cookies")]
    public bool? Cookies { get; set; }

    [JsonPropertyName("cache")]
    public bool? Cache { get; set; }
}
