/*
 * JSON replies for windows: the window list with a monitor count, and a list of window thumbnails.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class WindowsList
{
    [JsonPropertyName("windows")]
    public List<WindowItem> Windows { get; set; } = new();

    [JsonPropertyName("monitors")]
    public double Monitors { get; set; }
}

public sealed class WindowsThumbs
{
    [JsonPropertyName("thumbs")]
    public List<WindowThumb> Thumbs { get; set; } = new();
}
