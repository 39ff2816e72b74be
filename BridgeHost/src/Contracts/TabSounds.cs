/*
 * Data shape for the list of apps currently making sound, exchanged as JSON.
 */
using System.Text.Json.Serialization;
namespace Bridge.Host.Contracts;

/// <summary>The apps making sound.</summary>
public sealed class TabSounds
{
    /// <summary>
    /// Starts empty, so JSON without an "apps" key yields an empty list.
    /// </summary>
    [JsonPropertyName("apps")] public List<SoundApp> Apps { get; set; } = new();
}
