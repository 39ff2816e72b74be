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

public static class ThemeRecovery
{
    public static TimeSpan Unanswered => throw new NotImplementedException();
    public static ThemeWaiting? Waiting(string folder) => throw new NotImplementedException();
    public static void Remember(string folder) => throw new NotImplementedException();
    public static void Keep(string folder) => throw new NotImplementedException();
    public static void Revert(string folder) => throw new NotImplementedException();
}

public class ThemeWaiting
{
    public DateTime At { get; set; }
}
