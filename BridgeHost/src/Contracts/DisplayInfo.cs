/*
 * Describes one display for JSON. Name, label, width and height are always present: the strings
 * default to empty and the doubles to 0. Every other field is nullable and stays null when the
 * source JSON omits it, so callers must check for null before using it.
 */
using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class DisplayInfo
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("label")]
    public string Label { get; set; } = "";

    /// <summary>
    /// Width and height are plain doubles, separate from the nullable pixelWidth and pixelHeight
    /// fields below, and read 0 when absent.
    /// </summary>
    [JsonPropertyName("width")]
    public double Width { get; set; }

    [JsonPropertyName("height")]
    public double Height { get; set; }

    [JsonPropertyName("primary")]
    public bool? Primary { get; set; }

    [JsonPropertyName("current")]
    public bool? Current { get; set; }

    [JsonPropertyName("monitor")]
    public string? Monitor { get; set; }

    [JsonPropertyName("pixelWidth")]
    public double? PixelWidth { get; set; }

    [JsonPropertyName("pixelHeight")]
    public double? PixelHeight { get; set; }

    [JsonPropertyName("hz")]
    public double? Hz { get; set; }

    [JsonPropertyName("scale")]
    public double? Scale { get; set; }

    [JsonPropertyName("hdrSupported")]
    public bool? HdrSupported { get; set; }

    [JsonPropertyName("hdr")]
    public bool? Hdr { get; set; }

    /// <summary>
    /// Modes and scales are null, not empty lists, when their keys are missing.
    /// </summary>
    [JsonPropertyName("modes")]
    public List<DisplayResolution>? Modes { get; set; }

    [JsonPropertyName("scales")]
    public List<double>? Scales { get; set; }
}
