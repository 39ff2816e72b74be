/*
 * JSON shapes for file data: places and drives, thumbnails, per-file details, search pages, PDF
 * document info, image data, PDF fields and per-page specs. Collections start as empty lists, so
 * they are never null after construction. Optional values use nullable types.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class FilesPlaces
{
    [JsonPropertyName("places")]
    public List<FilePlace> Places { get; set; } = new();

    [JsonPropertyName("drives")]
    public List<FileDrive> Drives { get; set; } = new();

    [JsonPropertyName("recycleCount")]
    public double RecycleCount { get; set; }
}

public sealed class FilesThumbs
{
    [JsonPropertyName("thumbs")]
    public List<FileThumb> Thumbs { get; set; } = new();
}

/// <summary>
/// Every member is nullable, so each measure can stay null for a file where it has no value.
/// </summary>
public sealed class FileDetails
{
    [JsonPropertyName("width")]
    public double? Width { get; set; }

    [JsonPropertyName("height")]
    public double? Height { get; set; }

    [JsonPropertyName("duration")]
    public double? Duration { get; set; }

    [JsonPropertyName("items")]
    public double? Items { get; set; }

    [JsonPropertyName("size")]
    public double? Size { get; set; }
}

public sealed class FilesSearchResult
{
    [JsonPropertyName("items")]
    public List<FileItem> Items { get; set; } = new();

    /// <summary>
    /// Nullable, so a reply can leave the flag unset rather than report false.
    /// </summary>
    [JsonPropertyName("more")]
    public bool? More { get; set; }
}

public sealed class FilesPdf
{
    [JsonPropertyName("pages")]
    public double Pages { get; set; }

    [JsonPropertyName("locked")]
    public bool? Locked { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("ratios")]
    public List<double> Ratios { get; set; } = new();

    /// <summary>
    /// Unlike Ratios, which starts as an empty list, this list stays null unless it is assigned.
    /// </summary>
    [JsonPropertyName("widths")]
    public List<double>? Widths { get; set; }

    [JsonPropertyName("needsPassword")]
    public bool? NeedsPassword { get; set; }
}

public sealed class FilesImage
{
    [JsonPropertyName("data")]
    public string Data { get; set; } = "";
}

public sealed class FilesPdfFields
{
    [JsonPropertyName("fields")]
    public List<FilesPdfField> Fields { get; set; } = new();
}

public sealed class FilesPdfPageSpec
{
    [JsonPropertyName("src")]
    public double Src { get; set; }

    [JsonPropertyName("rot")]
    public double Rot { get; set; }

    /// <summary>
    /// Width and height are optional for each page, while Src and Rot always carry a number, zero
    /// by default.
    /// </summary>
    [JsonPropertyName("w")]
    public double? W { get; set; }

    [JsonPropertyName("h")]
    public double? H { get; set; }
}
