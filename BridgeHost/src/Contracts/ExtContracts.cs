using System.Text.Json.Serialization;
using Bridge.Kit.Ipc;

namespace Bridge.Host.Contracts;

public sealed class ExtAdd
{
    [JsonPropertyName("approve")] public string? Approve { get; set; }
    [JsonPropertyName("source")] public string Source { get; set; } = "";
}

public sealed class ExtAdded
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("approve")] public string? Approve { get; set; }
    [JsonPropertyName("permissions")] public List<string>? Permissions { get; set; }
}

public sealed class ExtPopup
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("rect")] public Rect? Rect { get; set; }
    [JsonPropertyName("surface")] public string Surface { get; set; } = "";
}
