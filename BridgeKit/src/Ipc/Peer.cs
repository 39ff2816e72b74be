using System.Runtime.InteropServices;
using System.Text.Json;
using Bridge.Kit.Storage;
using Microsoft.Web.WebView2.Core;

namespace Bridge.Kit.Ipc;

/// <summary>One page on the message channel: Bridge's own (Package null) or an add-on's.</summary>
public sealed class Peer
{
    readonly Action<string> _send;

    /// <summary>A page reached through <paramref name="send"/>, which posts one message's JSON to it.</summary>
    internal Peer(string name, string? package, CoreWebView2 web, Action<string> send)
    {
        Name = name;
        Package = package;
        Web = web;
        _send = send;
    }

    /// <summary>What the log calls it: "shell", "package bridge-apps", …</summary>
    public string Name { get; }

    /// <summary>The add-on whose page this is; null for Bridge's own pages.</summary>
    public string? Package { get; }

    public CoreWebView2 Web { get; }

    /// <summary>Sends a notification, which has no id and gets no answer; call it on the window's thread.</summary>
    public void Notify(string method, object? param = null) =>
        Post(JsonSerializer.Serialize(param is null ? new { jsonrpc = "2.0", method } : (object)new { jsonrpc = "2.0", method, @params = param }, Rpc.Json));

    /// <summary>Posts one message; a page that has gone away is noted in the log.</summary>
    internal void Post(string json)
    {
        try { _send(json); }
        catch (Exception ex) when (ex is InvalidOperationException or COMException) { Log.Warn($"rpc: {Name} didn't take a message: {ex.Message}"); }
    }
}
