using System.Text.Json.Serialization;
using Bridge.Kit.Ipc;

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
    /// <summary>The shell's name for the tab; a tab it already has is taken back rather than made again.</summary>
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("url")] public string? Url { get; set; }
    [JsonPropertyName("private")] public bool? Private { get; set; }
}

public sealed class PageLayout
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    /// <summary>Where the page is drawn, in the shell's own coordinates.</summary>
    [JsonPropertyName("rect")] public Rect? Rect { get; set; }
    [JsonPropertyName("visible")] public bool Visible { get; set; }
    /// <summary>The corner radius, in the shell's coordinates.</summary>
    [JsonPropertyName("r")] public double? R { get; set; }
}

public sealed class PageGo
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    /// <summary>What was typed: an address, or words to search for.</summary>
    [JsonPropertyName("url")] public string? Url { get; set; }
    /// <summary>"back", "forward", "reload" or "stop"; absent to go to the url.</summary>
    [JsonPropertyName("action")] public string? Action { get; set; }
}

public sealed class PageMenuChoice
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("menu")] public int Menu { get; set; }
    /// <summary>The chosen item's command; absent when the menu was dismissed.</summary>
    [JsonPropertyName("command")] public int? Command { get; set; }
}

public sealed class PageAnswer
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("ask")] public int Ask { get; set; }
    [JsonPropertyName("allow")] public bool Allow { get; set; }
    /// <summary>Whether a permission's answer is kept for the site.</summary>
    [JsonPropertyName("remember")] public bool? Remember { get; set; }
    [JsonPropertyName("user")] public string? User { get; set; }
    [JsonPropertyName("password")] public string? Password { get; set; }
}

public sealed class PageMute
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("muted")] public bool Muted { get; set; }
}

public sealed class PageFind
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    /// <summary>The text to find; the same text again goes to the next match.</summary>
    [JsonPropertyName("text")] public string? Text { get; set; }
    [JsonPropertyName("back")] public bool? Back { get; set; }
    [JsonPropertyName("stop")] public bool? Stop { get; set; }
}

public sealed class PageEntriesQuery
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    /// <summary>An entry to go to; absent to list them.</summary>
    [JsonPropertyName("go")] public int? Go { get; set; }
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
    /// <summary>WebView2's error status in camelCase, such as "hostNameNotResolved".</summary>
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("code")] public int Code { get; set; }
}

public sealed class PageEntry
{
    [JsonPropertyName("entry")] public int Entry { get; set; }
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("current")] public bool Current { get; set; }
}

public sealed class PageSize
{
    [JsonPropertyName("height")] public double Height { get; set; }
}

/// <summary>A page's context menu, for the shell to show (page.menu) and answer with page.menuChoose.</summary>
public sealed class PageMenu
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("menu")] public int Menu { get; set; }
    [JsonPropertyName("x")] public double X { get; set; }
    [JsonPropertyName("y")] public double Y { get; set; }
    [JsonPropertyName("items")] public List<PageMenuItem> Items { get; set; } = new();
}

public sealed class PageMenuItem
{
    [JsonPropertyName("command")] public int Command { get; set; }
    [JsonPropertyName("label")] public string Label { get; set; } = "";
    /// <summary>"command", "checkBox", "radio" or "separator".</summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [JsonPropertyName("checked")] public bool Checked { get; set; }
}

/// <summary>Where a find stands (page.found): the active match, from 1, and how many there are.</summary>
public sealed class PageFound
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("index")] public int Index { get; set; }
    [JsonPropertyName("count")] public int Count { get; set; }
}

/// <summary>A popup the page opened without a press, held back (page.popup) until page.allowPopups.</summary>
public sealed class PagePopup
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("count")] public int Count { get; set; }
}
