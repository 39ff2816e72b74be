using System.Text.Json;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;
using Microsoft.Web.WebView2.Core;

namespace Bridge.Kit.Ipc;

/// <summary>
/// The message channel with pages: JSON-RPC 2.0-shaped objects over WebView2 web messages. A call
/// <c>{"jsonrpc":"2.0","id":…,"method":…,"params":…}</c> is answered <c>{"id":…,"result":…}</c> or
/// <c>{"id":…,"error":{"code":…,"message":…}}</c>; a message without an id is a notification and gets no
/// answer. Codes: -32601 unknown method, -32602 params that don't read or that the schema refuses,
/// -32000 a <see cref="Plain"/> error (its message as it is), -32603 anything else (logged). Handlers
/// run on the window's thread, where WebView2 raises its messages.
/// </summary>
public sealed class Rpc
{
    /// <summary>The one set of options for messages.</summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web);

    readonly Dictionary<string, Func<JsonElement?, Peer, Task<object?>>> _handlers = new();
    // Each add-on's back end, by its id: its pages' calls to methods that aren't Bridge's, and phones' calls.
    readonly Dictionary<string, (Func<string, JsonElement?, Task<JsonElement?>> Call,
                                 Func<string, JsonElement?, IReadOnlyList<string>?, Task<JsonElement?>> FromPhone)> _backEnds = new();

    /// <summary>Why a call was refused: Why for the log, Code and Message for the caller.</summary>
    public struct Refused
    {
        public string Why { get; init; }
        public int Code { get; init; }
        public string Message { get; init; }
    }

    sealed class Refusal(int code, string message) : Exception(message)
    {
        public int Code { get; } = code;
    }

    /// <summary>A call answered with the handler's result.</summary>
    public void On<T>(string method, Func<T, Peer, Task<object?>> handler) =>
        _handlers[method] = (p, from) => handler(Read<T>(method, p), from);

    /// <summary>A notification, or a call answered with a null result.</summary>
    public void On<T>(string method, Action<T, Peer> handler) =>
        _handlers[method] = (p, from) =>
        {
            handler(Read<T>(method, p), from);
            return Task.FromResult<object?>(null);
        };

    /// <summary>A call whose params the handler reads itself (null when there are none).</summary>
    public void On(string method, Func<JsonElement?, Peer, Task<object?>> handler) => _handlers[method] = handler;

    /// <summary>Bridge's own page.</summary>
    public Peer Attach(CoreWebView2 web, string name) => Bind(web, name, null);

    /// <summary>An add-on's page: besides Bridge's methods it reaches its own back end.</summary>
    public Peer Attach(CoreWebView2 web, string name, PackageManifest manifest) => Bind(web, name, manifest.Id);

    Peer Bind(CoreWebView2 web, string name, string? package)
    {
        var peer = new Peer(name, package, web, web.PostWebMessageAsJson);
        web.WebMessageReceived += (_, e) => _ = Receive(peer, e.WebMessageAsJson);
        return peer;
    }

    /// <summary>An add-on's back end: <paramref name="call"/> for its pages, <paramref name="callFromPhone"/> for phones (with the add-on's permissions).</summary>
    public void OnBackEnd(string packageId, Func<string, JsonElement?, Task<JsonElement?>> call,
                          Func<string, JsonElement?, IReadOnlyList<string>?, Task<JsonElement?>> callFromPhone) =>
        _backEnds[packageId] = (call, callFromPhone);

    /// <summary>Forgets an add-on's back end, when the add-on is dropped.</summary>
    public void DropOwn(string packageId) => _backEnds.Remove(packageId);

    /// <summary>
    /// Where a call to an add-on's back end goes, from a phone (through Bridge Mobile) or not: null, with
    /// <paramref name="refused"/> filled, when it may not be made. A phone reaches only an add-on that
    /// offers itself to phones, and never one of Bridge's own methods.
    /// </summary>
    public Func<JsonElement?, Task<object?>>? RouteFromPhone(string packageId, PackageManifest manifest, string? method, bool fromPhone, ref Refused refused)
    {
        const string NotHere = "That isn't available on a phone.";
        if (string.IsNullOrEmpty(method))
            refused = new Refused { Why = "the call names no method", Code = -32601, Message = NotHere };
        else if (fromPhone && manifest.Mobile is not { Enabled: true })
            refused = new Refused { Why = packageId + " isn't offered to phones", Code = -32000, Message = "That app isn't available on a phone." };
        else if (_handlers.ContainsKey(method))
            refused = new Refused { Why = method + " is Bridge's own", Code = -32601, Message = NotHere };
        else if (!_backEnds.TryGetValue(packageId, out var own))
            refused = new Refused { Why = packageId + " has no back end linked", Code = -32000, Message = "That app isn't available on a phone." };
        else if (fromPhone)
            return async p => await own.FromPhone(method, p, manifest.Permissions);
        else
            return async p => await own.Call(method, p);
        return null;
    }

    /// <summary>One message from a page, as JSON: the call is run and answered (a notification is run only).</summary>
    internal async Task Receive(Peer from, string json)
    {
        JsonElement message;
        try
        {
            message = JsonSerializer.Deserialize<JsonElement>(json, Json);
            // A page that posts its message as a string.
            if (message.ValueKind == JsonValueKind.String) message = JsonSerializer.Deserialize<JsonElement>(message.GetString()!, Json);
        }
        catch (JsonException)
        {
            Log.Warn("rpc: a message from " + from.Name + " isn't JSON");
            return;
        }
        if (message.ValueKind != JsonValueKind.Object
            || !message.TryGetProperty("method", out var m) || m.ValueKind != JsonValueKind.String)
        {
            Log.Warn("rpc: a message from " + from.Name + " names no method");
            return;
        }
        var method = m.GetString()!;
        JsonElement? id = message.TryGetProperty("id", out var i) && i.ValueKind != JsonValueKind.Null ? i : null;
        JsonElement? param = message.TryGetProperty("params", out var p) && p.ValueKind != JsonValueKind.Null ? p : null;
        string answer;
        try
        {
            var result = await Dispatch(from, method, param);
            answer = JsonSerializer.Serialize(new { jsonrpc = "2.0", id, result }, Json);
        }
        catch (Exception ex)
        {
            var (code, text) = ex switch
            {
                Refusal r => (r.Code, r.Message),
                Plain => (-32000, ex.Message),
                _ => (-32603, Errors.Plain(ex, $"rpc: {method} from {from.Name}")),
            };
            if (ex is Refusal) Log.Warn($"rpc: {method} from {from.Name} refused: {text}");
            answer = JsonSerializer.Serialize(new { jsonrpc = "2.0", id, error = new { code, message = text } }, Json);
        }
        if (id is not null) from.Post(answer);
    }

    Task<object?> Dispatch(Peer from, string method, JsonElement? param)
    {
        // An add-on's page reaches its own back end for a method that isn't Bridge's; Bridge's schema
        // doesn't list those. Another add-on's back end is never reached from it.
        if (from.Package is { } package && !_handlers.ContainsKey(method))
            return _backEnds.TryGetValue(package, out var own)
                ? Boxed(own.Call(method, param))
                : throw new Refusal(-32601, "Unknown method " + method + ".");
        if (SchemaCheck.Check(method, param) is { } refusal) throw new Refusal(refusal.Code, refusal.Message);
        if (!_handlers.TryGetValue(method, out var handler)) throw new Refusal(-32601, "Unknown method " + method + ".");
        return handler(param, from);
    }

    static async Task<object?> Boxed(Task<JsonElement?> answer) => await answer;

    static T Read<T>(string method, JsonElement? param)
    {
        try
        {
            var value = param is { } p ? p.Deserialize<T>(Json) : default;
            // Only a handler that reads the params itself does without them.
            if (value is null && typeof(T) != typeof(JsonElement?)) throw new Refusal(-32602, method + " needs params.");
            return value!;
        }
        catch (JsonException ex)
        {
            throw new Refusal(-32602, method + ": the params don't read (" + ex.Message + ")");
        }
    }
}
