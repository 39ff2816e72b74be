using System.Text.Json.Serialization;
namespace Bridge.Host.Contracts;

/// <summary>A file to be the wallpaper.</summary>
public sealed class WallpaperPath
{
    /// <summary>
    /// Defaults to empty, so a missing "path" key yields an empty string, not null.
    /// </summary>
    [JsonPropertyName("path")] public string Path { get; set; } = "";
}
