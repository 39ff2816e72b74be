using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class HistoryQuery
{
    [JsonPropertyName("text")] public string? Text { get; set; }
    [JsonPropertyName("limit")] public int? Limit { get; set; }
}

public sealed class HistoryList
{
    [JsonPropertyName("entries")] public List<HistoryEntry> Entries { get; set; } = new();
}

public sealed class HistoryEntry
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("time")] public string Time { get; set; } = "";
    [JsonPropertyName("icon")] public string? Icon { get; set; }
}
