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
using Bridge.Kit.Web;
using Bridge.Kit.Wallpaper;
using Bridge.Kit.Glass;
using Bridge.Kit.Composition;
using Bridge.Kit.Input;
using Bridge.Kit.Services;

namespace Bridge.Kit.Theming;

public static class ThemeStore
{
    public static string Folder => throw new NotImplementedException();
    public static string? DevFolder => throw new NotImplementedException();
    public static string? Owner(string folder) => throw new NotImplementedException();
    public static string HomeWallpaper(string folder) => throw new NotImplementedException();
    public static void Write(string file, string json) => throw new NotImplementedException();
    public static JsonElement? Json(string file) => throw new NotImplementedException();
    public static ThemeState ReadState(string folder) => throw new NotImplementedException();
    public static void Update(string folder, Func<ThemeState, ThemeState> change) => throw new NotImplementedException();
    public static IEnumerable<ThemeEntry> Themes(string folder) => throw new NotImplementedException();
    public static ThemeEntry? ReadTheme(string folder, string id) => throw new NotImplementedException();
}

public class ThemeEntry
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Accent { get; set; } = "";
    public string Accent2 { get; set; } = "";
}

/// <summary>The record of the look, the theme and whether the layout is kept.</summary>
public sealed record ThemeState
{
    public string Look { get; init; } = "";
    public string Theme { get; init; } = "";
    public bool KeepLayout { get; init; }
}
