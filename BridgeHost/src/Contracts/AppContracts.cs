using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class AppNotice
{
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("text")] public string Text { get; set; } = "";
}

public sealed class AppOpened
{
    [JsonPropertyName("intent")] public string Intent { get; set; } = "";
    [JsonPropertyName("what")] public string What { get; set; } = "";
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
}

public sealed class AppItem
{
}

public sealed class AppIcon
{
}
