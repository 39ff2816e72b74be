/*
 * JSON replies for games: the game list with an optional artKey flag, and a reply that carries a
 * single key string.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class GamesList
{
    [JsonPropertyName("games")]
    public List<GameItem> Games { get; set; } = new();

    [JsonPropertyName("artKey")]
    public bool? ArtKey { get; set; }
}

public sealed class GamesKey
{
    [JsonPropertyName("key")]
    public string Key { get; set; } = "";
}
