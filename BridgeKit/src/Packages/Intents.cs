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

public static class Intents
{
    public static Task<string?> Run(string intent, Intents.What what, Func<Intents.Resolution, Task<(InstalledPackage, bool)?>> choose) => throw new NotImplementedException();
    public static (string Intent, Intents.What What)? FromArgs(IReadOnlyList<string> args) => throw new NotImplementedException();

    public class Resolution
    {
        public IReadOnlyList<InstalledPackage> Choices { get; set; }
    }

    public class What
    {
        public string Value { get; set; } = "";
        public string Kind { get; set; } = "";
    }
}
