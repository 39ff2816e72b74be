using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Bridge.Kit.Ipc;
using Bridge.Kit.Storage;

namespace Bridge.Kit.Packages;

/// <summary>
/// Bridge's side of one add-on's back-end program: starts it (or attaches to it when it was started
/// by hand), and carries calls, answers and notices over a named pipe, one JSON object a line.
/// </summary>
public sealed class BackEndLink : IDisposable
{
    /// <summary>How long a program gets to connect to its pipe.</summary>
    internal const int LinkTime = 10000;

    readonly InstalledPackage _package;
    readonly object _gate = new();
    Channel? _channel;
    Process? _process;
    long _next;

    public BackEndLink(InstalledPackage package) => _package = package;

    public bool Linked => _channel != null;

    public event Action<string, JsonElement?>? Notified;
    public event Action? Stopped;
    public event Action? Restarted;

    /// <summary>Runs the manifest's program from the add-on's folder with a new pipe's name, and waits until it connects.</summary>
    public async Task Start()
    {
        if (Linked) return;
        var name = $"Bridge.BackEnd.{_package.Id}.{Guid.NewGuid():N}";
        var pipe = NewPipe(name);
        Process process;
        try
        {
            process = Process.Start(_package.Program("--bridge-pipe", name)) ?? throw new InvalidOperationException(_package.Name + "'s program didn't start");
        }
        catch
        {
            pipe.Dispose();
            throw;
        }
        await Connected(pipe, process);
    }

    /// <summary>Starts the program again after it stopped, and says so once it is back.</summary>
    public async Task TryAgain()
    {
        if (Linked) return;
        await Start();
        Restarted?.Invoke();
    }

    /// <summary>Links to a program started by hand: it connects to the pipe HandOver named in its answer.</summary>
    public Task Attach(Process process) => Connected(NewPipe(HandOver.AttachPipe(process.Id)), process);

    public Task<JsonElement?> Call(string method, JsonElement? param) => Send(method, param, null);

    /// <summary>A call a phone made, carrying the permissions it was granted.</summary>
    public Task<JsonElement?> CallFromPhone(string method, JsonElement? param, IReadOnlyList<string>? permissions) =>
        Send(method, param, permissions ?? []);

    /// <summary>Closes the pipe and lets the program go: its AppHost.Run returns when the pipe closes.</summary>
    public void Dispose()
    {
        if (_channel is { } c) Gone(c, false);
        _process?.Dispose();
        _process = null;
    }

    static NamedPipeServerStream NewPipe(string name) =>
        new(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    // Waits for the program to connect, giving up when it ends first or takes too long.
    async Task Connected(NamedPipeServerStream pipe, Process process)
    {
        using var stop = new CancellationTokenSource(LinkTime);
        var connect = pipe.WaitForConnectionAsync(stop.Token);
        await Task.WhenAny(connect, process.WaitForExitAsync(stop.Token));
        stop.Cancel();
        if (!connect.IsCompletedSuccessfully)
        {
            pipe.Dispose();
            var exited = process.HasExited;
            process.Dispose();
            throw exited
                ? new InvalidOperationException(_package.Name + "'s program ended before it linked")
                : new TimeoutException(_package.Name + "'s program didn't link in time");
        }
        _process?.Dispose();
        _process = process;
        Link(pipe);
    }

    /// <summary>Takes a connected pipe as the link to the back end and reads it until it breaks.</summary>
    internal void Link(Stream pipe)
    {
        var c = new Channel(pipe);
        lock (_gate) _channel = c;
        _ = Read(c);
    }

    async Task Read(Channel c)
    {
        try
        {
            while (await c.Reader.ReadLineAsync() is { } text) Take(c, text);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException) { }
        Gone(c, true);
    }

    void Take(Channel c, string text)
    {
        Line? line;
        try { line = JsonSerializer.Deserialize<Line>(text, Rpc.Json); }
        catch (JsonException) { Log.Warn($"packages: {_package.Id} sent a line that doesn't read"); return; }
        if (line is null) return;
        if (line.Method is { } method)
        {
            if (line.Id is null) Notified?.Invoke(method, line.Params as JsonElement?);
            return;
        }
        if (line.Id is not { } id || !c.Waiting.TryRemove(id, out var answer)) return;
        if (line.Error is { } e)
            answer.TrySetException(e.Code == Line.PlainCode ? new Plain(e.Message) : new InvalidOperationException(e.Message));
        else
            answer.TrySetResult(line.Result as JsonElement?);
    }

    async Task<JsonElement?> Send(string method, JsonElement? param, IReadOnlyList<string>? permissions)
    {
        var c = _channel ?? throw new Plain(_package.Name + " isn't running. Try again.");
        var id = Interlocked.Increment(ref _next);
        var answer = new TaskCompletionSource<JsonElement?>(TaskCreationOptions.RunContinuationsAsynchronously);
        c.Waiting[id] = answer;
        if (c.Closed || !c.Write(new Line { Id = id, Method = method, Params = param, Permissions = permissions }))
        {
            // Gone fails what waits, unless it emptied the list before this call was in it.
            Gone(c, true);
            if (c.Waiting.TryRemove(id, out _)) throw Stop();
        }
        return await answer.Task;
    }

    Plain Stop() => new(_package.Name + " stopped. Try again.");

    // The channel ends once: what waits on it fails, and Stopped is said unless Bridge let it go.
    void Gone(Channel c, bool stopped)
    {
        lock (_gate)
        {
            if (c.Closed) return;
            c.Closed = true;
            if (_channel == c) _channel = null;
        }
        c.Pipe.Dispose();
        foreach (var id in c.Waiting.Keys)
            if (c.Waiting.TryRemove(id, out var answer)) answer.TrySetException(Stop());
        if (stopped)
        {
            Log.Warn("packages: " + _package.Id + "'s program went away");
            Stopped?.Invoke();
        }
    }

    sealed class Channel(Stream pipe)
    {
        public readonly Stream Pipe = pipe;
        public readonly StreamReader Reader = new(pipe, Line.Utf8);
        readonly StreamWriter _writer = new(pipe, Line.Utf8) { AutoFlush = true };
        public readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement?>> Waiting = new();
        public volatile bool Closed;

        public bool Write(Line line) => Line.Write(_writer, line);
    }
}

/// <summary>One message on a back end's pipe: a call, its answer, or a notice (no id).</summary>
internal sealed class Line
{
    /// <summary>The code of a Plain error, whose message is shown as it is.</summary>
    public const int PlainCode = -32000;
    public static readonly UTF8Encoding Utf8 = new(false);

    [JsonPropertyName("jsonrpc")] public string Jsonrpc { get; set; } = "2.0";
    [JsonPropertyName("id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public long? Id { get; set; }
    [JsonPropertyName("method"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Method { get; set; }
    [JsonPropertyName("params"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public object? Params { get; set; }
    /// <summary>On a phone's call: the permissions the phone was granted.</summary>
    [JsonPropertyName("permissions"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public IReadOnlyList<string>? Permissions { get; set; }
    [JsonPropertyName("result"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public object? Result { get; set; }
    [JsonPropertyName("error"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public LineError? Error { get; set; }

    /// <summary>Writes the line whole under the writer's lock; false when the pipe is gone.</summary>
    public static bool Write(StreamWriter writer, Line line)
    {
        var text = JsonSerializer.Serialize(line, Rpc.Json);
        try
        {
            lock (writer) writer.WriteLine(text);
            return true;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { return false; }
    }
}

internal sealed class LineError
{
    [JsonPropertyName("code")] public int Code { get; set; }
    [JsonPropertyName("message")] public string Message { get; set; } = "";
}
