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
using Bridge.Kit.Theming;
using Bridge.Kit.Web;
using Bridge.Kit.Wallpaper;
using Bridge.Kit.Glass;
using Bridge.Kit.Composition;
using Bridge.Kit.Input;
using Bridge.Kit.Services;

namespace Bridge.Kit.Storage;

public static class AtomicFile
{
    public static JsonSerializerOptions Json => throw new NotImplementedException();
    public static ConcurrentQueue<string> SetAside => throw new NotImplementedException();
    public static T Read<T>(string path) where T : new() => throw new NotImplementedException();
    public static void Write<T>(string path, T value) => throw new NotImplementedException();
}
