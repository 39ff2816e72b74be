using System.Text.Json.Serialization;
namespace Bridge.Host.Contracts;

/// <summary>The answer to a theme question: whether to keep.</summary>
public sealed class ThemeAnswer
{
    /// <summary>
    /// An absent "keep" key deserializes as false.
    /// </summary>
    [JsonPropertyName("keep")] public bool Keep { get; set; }
}
