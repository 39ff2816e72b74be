using System.Text.Json.Serialization;
namespace Bridge.Host.Contracts;

/// <summary>Whether the display is still waiting.</summary>
public sealed class DisplayWaiting
{
    /// <summary>
    /// An absent "waiting" key deserializes as false.
    /// </summary>
    [JsonPropertyName("waiting")] public bool Waiting { get; set; }
}
