/*
 * JSON replies for background apps: a list of entries under "apps", and a single executable string
 * under "exe".
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class BackgroundList
{
    [JsonPropertyName("apps")]
    public List<BackgroundApp> Apps { get; set; } = new();
}

public sealed class AppExe
{
    [JsonPropertyName("exe")]
    public string Exe { get; set; } = "";
}
