/*
 * Pairs a ServerConfig, created fresh so it is not null by default, with a state string and an
 * optional since number.
 */
using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class ServerItem
{
    [JsonPropertyName("config")]
    public ServerConfig Config { get; set; } = new();

    [JsonPropertyName("state")]
    public string State { get; set; } = "";

    [JsonPropertyName("since")]
    public double? Since { get; set; }
}
