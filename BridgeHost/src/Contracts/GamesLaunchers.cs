/*
 * Wraps GameLauncher entries under the JSON key "items", starting as an empty list.
 */
using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class GamesLaunchers
{
    [JsonPropertyName("items")]
    public List<GameLauncher> Items { get; set; } = [];
}
