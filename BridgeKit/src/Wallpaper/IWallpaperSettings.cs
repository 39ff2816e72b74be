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
using Bridge.Kit.Glass;
using Bridge.Kit.Composition;
using Bridge.Kit.Input;
using Bridge.Kit.Services;

namespace Bridge.Kit.Wallpaper;

public interface IWallpaperSettings
{
    /// <summary>The settings without a named property, such as "theme" and "accent".</summary>
    Dictionary<string, JsonElement> Extra { get; }
}
