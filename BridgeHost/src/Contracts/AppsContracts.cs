/*
 * JSON wrappers that put a list of app entries or a list of app icons under one named property.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class AppsList
{
    [JsonPropertyName("apps")]
    public List<AppItem> Apps { get; set; } = new();
}

public sealed class AppsIcons
{
    [JsonPropertyName("icons")]
    public List<AppIcon> Icons { get; set; } = new();
}
