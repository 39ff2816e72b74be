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

namespace Bridge.Kit.Services;

public static class Clipboard
{
    public static (List<string> Paths, bool Cut) ReadFiles() => throw new NotImplementedException();
    public static void WriteFiles(List<string> paths, bool cut) => throw new NotImplementedException();
    public static string Read() => throw new NotImplementedException();
    public static void Write(string text) => throw new NotImplementedException();
}
