/*
 * JSON shape with a success flag, an optional error text, optional missing entries, and two string
 * lists for parts and servers that start empty rather than null.
 */
using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class BackupPreview
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("missing")]
    public List<BackupNamed>? Missing { get; set; }

    [JsonPropertyName("parts")]
    public List<string> Parts { get; set; } = [];

    [JsonPropertyName("servers")]
    public List<string> Servers { get; set; } = [];

    /// <summary>
    /// Nullable, so an absent key leaves null rather than reading as false.
    /// </summary>
    [JsonPropertyName("canDownload")]
    public bool? CanDownload { get; set; }
}
