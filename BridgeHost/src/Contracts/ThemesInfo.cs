using System.Text.Json.Serialization;
namespace Bridge.Host.Contracts;

/// <summary>Theme state: whether it is installed, the current theme, the theme choices, the apps, whether layouts are kept, and the wait.</summary>
public sealed class ThemesInfo
{
    [JsonPropertyName("installed")]  public bool    Installed { get; set; }
    [JsonPropertyName("theme")]      public string  Theme { get; set; } = "";
    /// <summary>
    /// Both lists start empty rather than null, so absent keys deserialize to empty collections.
    /// </summary>
    [JsonPropertyName("themes")]     public List<ThemeChoice> Themes { get; set; } = new();
    [JsonPropertyName("apps")]       public List<ThemeApp>    Apps { get; set; } = new();
    [JsonPropertyName("keepLayout")] public bool    KeepLayout { get; set; }
    /// <summary>
    /// Waiting is a double, unlike the bool of the same JSON name in DisplayWaiting.
    /// </summary>
    [JsonPropertyName("waiting")]    public double  Waiting { get; set; }
}
