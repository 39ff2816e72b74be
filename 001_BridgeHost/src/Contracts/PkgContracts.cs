using System.Text.Json;
using System.Text.Json.Serialization;
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Windows.UI.Composition;
using System.Numerics;
using System.Collections.Concurrent;
using System.Reflection;
using Windows.System;
using Bridge.Kit;
using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;
using Bridge.Kit.Theming;
using Bridge.Kit.Web;
using Bridge.Kit.Wallpaper;
using Bridge.Kit.Glass;
using Bridge.Kit.Composition;
using Bridge.Kit.Input;
using Bridge.Kit.Services;
using Bridge.Host;
using Bridge.Host.Storage;
using Bridge.Host.Web;
using Bridge.Host.Input;
using Bridge.Host.Desktop;
using Bridge.Mode;
using Bridge.Host.Web.Shields;
using Bridge.Host.SystemInfo;
using Bridge.Host.Packages;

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
