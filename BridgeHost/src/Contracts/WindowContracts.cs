using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class WindowCommand
{
    [JsonPropertyName("action")] public string Action { get; set; } = "";
}

public sealed class WindowItem
{
}

public sealed class WindowThumb
{
}
