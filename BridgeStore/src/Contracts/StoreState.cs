/*
 * Store state as JSON, each property under the lowercase name its attribute gives.
 */
using System.Text.Json.Serialization;

namespace Bridge.Store.Contracts;

public sealed class StoreState
{
    [JsonPropertyName("checked")]
    public string? Checked { get; set; }
    [JsonPropertyName("bundled")]
    public bool Bundled { get; set; }
    [JsonPropertyName("error")]
    public string? Error { get; set; }
    /// <summary>
    /// Starts as an empty list, not null, when nothing sets it.
    /// </summary>
    [JsonPropertyName("packages")]
    public List<StorePackage> Packages { get; set; } = new();
}
