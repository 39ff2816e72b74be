using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class PageNew
{
    [JsonPropertyName("from")] public string From { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
}

public sealed class PageId
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
}

public sealed class PageOpen
{
}

public sealed class PageLayout
{
}

public sealed class PageGo
{
}

public sealed class PageMenuChoice
{
}

public sealed class PageAnswer
{
}

public sealed class PageMute
{
}

public sealed class PageFind
{
}

public sealed class PageEntriesQuery
{
}

public sealed class PagePictureAsk
{
    [JsonPropertyName("x")] public double X { get; set; }
    [JsonPropertyName("y")] public double Y { get; set; }
    [JsonPropertyName("width")] public double Width { get; set; }
    [JsonPropertyName("height")] public double Height { get; set; }
    [JsonPropertyName("pageWidth")] public double PageWidth { get; set; }
    [JsonPropertyName("out")] public double Out { get; set; }
}

public sealed class PagePicture
{
    [JsonPropertyName("png")] public string Png { get; set; } = "";
}

public sealed class PageError
{
}

public sealed class PageEntry
{
}

public sealed class PageSize
{
    [JsonPropertyName("height")] public double Height { get; set; }
}
