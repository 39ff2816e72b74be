using System.Text.Json.Serialization;
using Bridge.Kit.Ipc;

namespace Bridge.Host.Contracts;

/// <summary>One package's visible window region — where its process is to appear in the current layout.</summary>
public sealed class PackageEmbed
{
    /// <summary>
    /// Id has no default, so it is null when the "id" key is missing from the message.
    /// </summary>
    [JsonPropertyName("id")]      public string Id { get; set; }
    [JsonPropertyName("rect")]    public Rect   Rect { get; set; }
    [JsonPropertyName("surface")] public string Surface { get; set; } = "";
    [JsonPropertyName("flyout")]  public string? Flyout { get; set; }
}
