namespace Bridge.Store.Contracts;

/// <summary>
/// The state as sent over the message channel, with lowercase JSON names; Bundled marks a shelf
/// taken from the shipped catalog.
/// </summary>
public sealed class StoreState
{
    [System.Text.Json.Serialization.JsonPropertyName("checked")]
    public string? Checked { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("bundled")]
    public bool Bundled { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("error")]
    public string? Error { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("packages")]
    public List<StorePackage> Packages { get; set; } = new();
}
