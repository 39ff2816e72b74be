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
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;
using Bridge.Kit.Theming;
using Bridge.Kit.Web;
using Bridge.Kit.Wallpaper;
using Bridge.Kit.Glass;
using Bridge.Kit.Composition;
using Bridge.Kit.Input;
using Bridge.Kit.Services;

namespace Bridge.Kit.Ipc;

public class Rpc
{
    /// <summary>The one set of options for messages.</summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web);
    public void On<T>(string method, Func<T, Peer, Task<object?>> handler) => throw new NotImplementedException();
    public void On<T>(string method, Action<T, Peer> handler) => throw new NotImplementedException();
    public void On(string method, Func<JsonElement?, Peer, Task<object?>> handler) => throw new NotImplementedException();
    public Peer Attach(CoreWebView2 web, string name) => throw new NotImplementedException();
    public Peer Attach(CoreWebView2 web, string name, PackageManifest manifest) => throw new NotImplementedException();
    public void DropOwn(string packageId) => throw new NotImplementedException();
    public void OnBackEnd(string packageId, Func<string, JsonElement?, Task<JsonElement?>> call, Func<string, JsonElement?, IReadOnlyList<string>?, Task<JsonElement?>> callFromPhone) => throw new NotImplementedException();
    public Func<JsonElement?, Task<object?>>? RouteFromPhone(string packageId, PackageManifest manifest, string? method, bool fromPhone, ref Rpc.Refused refused) => throw new NotImplementedException();

    public struct Refused
    {
        public string Why { get; set; }
        public int Code { get; set; }
        public string Message { get; set; }
    }
}
