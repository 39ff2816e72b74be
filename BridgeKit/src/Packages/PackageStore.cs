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

public class PackageStore
{
    public static PackageStore For(string packageId) => throw new NotImplementedException();
    public JsonElement? Setting(string key) => throw new NotImplementedException();
    public string AllSettings() => throw new NotImplementedException();
    public void SetSetting(string key, string json) => throw new NotImplementedException();
}
