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
