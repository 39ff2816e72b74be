using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class PkgBarItem
{
    [JsonPropertyName("label")] public string? Label { get; set; }
    [JsonPropertyName("icon")] public string? Icon { get; set; }
    [JsonPropertyName("order")] public int? Order { get; set; }
    [JsonPropertyName("page")] public string? Page { get; set; }
}

public sealed class PkgFlyout
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("label")] public string? Label { get; set; }
    [JsonPropertyName("icon")] public string? Icon { get; set; }
    [JsonPropertyName("order")] public int? Order { get; set; }
    [JsonPropertyName("width")] public double? Width { get; set; }
}

public sealed class PkgSearchGroup
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("group")] public string? Group { get; set; }
    [JsonPropertyName("order")] public int? Order { get; set; }
}

public sealed class PkgSettingsSection
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("label")] public string? Label { get; set; }
    [JsonPropertyName("icon")] public string? Icon { get; set; }
    [JsonPropertyName("order")] public int? Order { get; set; }
    [JsonPropertyName("page")] public string? Page { get; set; }
    [JsonPropertyName("rows")] public List<PkgSettingsRow>? Rows { get; set; }
}

public sealed class PkgSettingsRow
{
    [JsonPropertyName("kind")] public string? Kind { get; set; }
    [JsonPropertyName("key")] public string? Key { get; set; }
    [JsonPropertyName("label")] public string? Label { get; set; }
    [JsonPropertyName("detail")] public string? Detail { get; set; }
    [JsonPropertyName("group")] public string? Group { get; set; }
    [JsonPropertyName("min")] public double? Min { get; set; }
    [JsonPropertyName("max")] public double? Max { get; set; }
    [JsonPropertyName("step")] public double? Step { get; set; }
    [JsonPropertyName("action")] public string? Action { get; set; }
    [JsonPropertyName("button")] public string? Button { get; set; }
    [JsonPropertyName("options")] public List<PkgChoice>? Options { get; set; }
}

public sealed class PkgChoice
{
    [JsonPropertyName("value")] public string? Value { get; set; }
    [JsonPropertyName("label")] public string? Label { get; set; }
}

public sealed class PkgOverlay
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("page")] public string? Page { get; set; }
}
