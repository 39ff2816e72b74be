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
using Bridge.Host.Contracts;
using Bridge.Host.Storage;
using Bridge.Host.Web;
using Bridge.Host.Input;
using Bridge.Mode;
using Bridge.Host.Web.Shields;
using Bridge.Host.SystemInfo;
using Bridge.Host.Packages;

namespace Bridge.Host.Desktop;

internal static class Links
{
    public static ConcurrentQueue<string> Waiting => throw new NotImplementedException();
    public static (string? Link, string[] Args) Split(string[] args) => throw new NotImplementedException();
    public static void Send(nint window, string link) => throw new NotImplementedException();
    public static string? Read(nint copyData) => throw new NotImplementedException();
}
