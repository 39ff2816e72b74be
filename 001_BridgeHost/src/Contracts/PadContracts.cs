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

public sealed class PadButton
{
    [JsonPropertyName("button")] public string Button { get; set; } = "";
    [JsonPropertyName("down")] public bool Down { get; set; }
}

public sealed class PadMode
{
    [JsonPropertyName("cursor")] public bool Cursor { get; set; }
    [JsonPropertyName("x")] public double? X { get; set; }
    [JsonPropertyName("y")] public double? Y { get; set; }
}

public sealed class PadEdge
{
    [JsonPropertyName("dir")] public string Dir { get; set; } = "";
}

public sealed class PadClick
{
    [JsonPropertyName("button")] public string? Button { get; set; }
}
