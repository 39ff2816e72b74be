/*
 * Carries one optional path string, read and written as JSON under the key "path".
 */
using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class AppPath
{
    [JsonPropertyName("path")]
    public string? Path { get; set; }
}
