using System.Text.Json.Serialization;
namespace Bridge.Host.Contracts;

/// <summary>Extensions still pending in a backup.</summary>
public sealed class BackupPending
{
    /// <summary>
    /// Starts empty rather than null, so an absent "extensions" key reads as none pending.
    /// </summary>
    [JsonPropertyName("extensions")] public List<BackupNamed> Extensions { get; set; } = new();
}
