/*
 * Wraps ServerItem entries under the JSON key "servers", defaulting to an empty list.
 */
using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class ServerList
{
    [JsonPropertyName("servers")]
    public List<ServerItem> Servers { get; set; } = [];
}
