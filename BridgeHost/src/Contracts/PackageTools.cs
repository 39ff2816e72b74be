/*
 * JSON shape pairing a package id with optional back, forward and reload flags and an optional
 * list of PageTool entries.
 */
using System.Text.Json.Serialization;

using Bridge.Kit.Ipc;

namespace Bridge.Host.Contracts;

public sealed class PackageTools
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("back")]
    public bool? Back { get; set; }

    [JsonPropertyName("forward")]
    public bool? Forward { get; set; }

    [JsonPropertyName("reload")]
    public bool? Reload { get; set; }

    [JsonPropertyName("tools")]
    public List<PageTool>? Tools { get; set; }
}
