using System.Text.Json.Serialization;
namespace Bridge.Host.Contracts;

/// <summary>Whether a theme change keeps the layout as it is.</summary>
public sealed class ThemeKeepLayout
{
    /// <summary>
    /// An absent "on" key deserializes as false, meaning the layout is not kept.
    /// </summary>
    [JsonPropertyName("on")] public bool On { get; set; }
}
