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
using Bridge.Kit.Storage;
using Bridge.Kit.Theming;
using Bridge.Kit.Web;
using Bridge.Kit.Wallpaper;
using Bridge.Kit.Glass;
using Bridge.Kit.Composition;
using Bridge.Kit.Input;
using Bridge.Kit.Services;

namespace Bridge.Kit.Packages;

public class UpdateState
{
    public bool Available { get; set; }
    public string? Current { get; set; }
    public string? Version { get; set; }
    public string? Notes { get; set; }
    public string? Error { get; set; }
}

public static class Updater
{
    public static Task<UpdateState> Check(InstalledPackage package) => throw new NotImplementedException();
    public static Task<(string? Path, string? Version, string? Error)> Fetch(InstalledPackage package, Action<int>? percent) => throw new NotImplementedException();
    public static Task<int> Run(string installer, bool reopen) => throw new NotImplementedException();
}
