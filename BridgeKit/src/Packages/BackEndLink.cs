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

public class BackEndLink
{
    public BackEndLink(InstalledPackage package) { throw new NotImplementedException(); }
    public bool Linked { get; set; }
    public Task Start() => throw new NotImplementedException();
    public Task TryAgain() => throw new NotImplementedException();
    public Task Attach(Process process) => throw new NotImplementedException();
    public Task<JsonElement?> Call(string method, JsonElement? param) => throw new NotImplementedException();
    public Task<JsonElement?> CallFromPhone(string method, JsonElement? param, IReadOnlyList<string>? permissions) => throw new NotImplementedException();
    public event Action<string, JsonElement?>? Notified;
    public event Action? Stopped;
    public event Action? Restarted;
    public void Dispose() => throw new NotImplementedException();
}
