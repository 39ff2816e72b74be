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
using Bridge.Kit.Wallpaper;
using Bridge.Kit.Glass;
using Bridge.Kit.Composition;
using Bridge.Kit.Input;
using Bridge.Kit.Services;

namespace Bridge.Kit.Web;

public static class FilePasses
{
    public static List<string> Grant(IReadOnlyList<string> paths, bool gesture) => throw new NotImplementedException();
    public static object ForVouched(List<string> vouched) => throw new NotImplementedException();
    public static List<string> VouchedIn(JsonElement? param) => throw new NotImplementedException();
}
