/*
 * Holds two numeric fields, freed and count, both doubles that read 0 when absent.
 */
using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class StorageClean
{
    [JsonPropertyName("freed")]
    public double Freed { get; set; }

    [JsonPropertyName("count")]
    public double Count { get; set; }
}
