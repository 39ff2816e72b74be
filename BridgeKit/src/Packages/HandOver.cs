using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using Bridge.Kit.Ipc;
using Bridge.Kit.Storage;

namespace Bridge.Kit.Packages;

/// <summary>
/// An add-on's program started by hand asking the running Bridge to take it over: it sends a Request
/// over Bridge's hand-over pipe and gets an Answer back, with the pipe to connect to when Bridge attaches.
/// </summary>
public static class HandOver
{
    /// <summary>Bridge's hand-over pipe.</summary>
    internal static string PipeName(bool dev) => dev ? "Bridge Dev.HandOver" : "Bridge.HandOver";

    /// <summary>The pipe Bridge attaches to a program on, by its process id.</summary>
    internal static string AttachPipe(int pid) => "Bridge.Attach." + pid;

    static string NudgeName(string packageId) => "Bridge.HandOver." + packageId;

    /// <summary>Asks an add-on program already running, waiting on its nudge, to ask again.</summary>
    public static void NudgeRunning(string packageId)
    {
        if (!EventWaitHandle.TryOpenExisting(NudgeName(packageId), out var nudge)) return;
        using (nudge) nudge.Set();
    }

    /// <summary>The nudge a program that found no Bridge waits on.</summary>
    internal static EventWaitHandle Nudge(string packageId) => new(false, EventResetMode.AutoReset, NudgeName(packageId));

    /// <summary>Asks Bridge, then Bridge (dev); null when neither is running or answers.</summary>
    internal static Reply? Ask(Request request) => Ask(request, PipeName(false)) ?? Ask(request, PipeName(true));

    internal static Reply? Ask(Request request, string pipeName)
    {
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
        try
        {
            pipe.Connect(1000);
            using var writer = new StreamWriter(pipe, Line.Utf8, leaveOpen: true) { AutoFlush = true };
            writer.WriteLine(JsonSerializer.Serialize(request, Rpc.Json));
            using var reader = new StreamReader(pipe, Line.Utf8, leaveOpen: true);
            return reader.ReadLine() is { } line ? JsonSerializer.Deserialize<Reply>(line, Rpc.Json) : null;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or JsonException) { return null; }
    }

    /// <summary>Bridge's side: listens on its hand-over pipe and answers each program that asks.</summary>
    public class Host
    {
        readonly Func<string, string?> _exeOf;
        readonly Func<Request, Answer> _asked;
        readonly string _name;
        readonly CancellationTokenSource _stop = new();

        /// <summary>exeOf gives the program an add-on id may be handed over from; asked decides.</summary>
        public Host(Func<string, string?> exeOf, Func<Request, Answer> asked, bool dev)
        {
            _exeOf = exeOf;
            _asked = asked;
            _name = PipeName(dev);
        }

        public void Start() => _ = Task.Run(Listen);

        public void Dispose() => _stop.Cancel();

        async Task Listen()
        {
            while (!_stop.IsCancellationRequested)
            {
                NamedPipeServerStream pipe;
                try
                {
                    pipe = new NamedPipeServerStream(_name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Log.Warn("handover: no pipe: " + ex.Message);
                    return;
                }
                try { await pipe.WaitForConnectionAsync(_stop.Token); }
                catch (Exception ex) when (ex is OperationCanceledException or IOException)
                {
                    pipe.Dispose();
                    continue;
                }
                _ = Task.Run(() => Serve(pipe));
            }
        }

        async Task Serve(NamedPipeServerStream pipe)
        {
            // The reader closes the pipe with it.
            using var reader = new StreamReader(pipe, Line.Utf8);
            try
            {
                var line = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5));
                if (line is null || JsonSerializer.Deserialize<Request>(line, Rpc.Json) is not { } request) return;
                var answer = Runs(request) ? _asked(request) : Answer.Declined;
                Log.Info($"handover: {request.Id} ({request.Pid}) {answer}");
                var reply = new Reply { Answer = answer, Pipe = answer == Answer.Attaching ? AttachPipe(request.Pid) : null };
                await pipe.WriteAsync(Line.Utf8.GetBytes(JsonSerializer.Serialize(reply, Rpc.Json) + "\n"));
                await pipe.FlushAsync();
                // Held open until the program hangs up, so closing doesn't lose the answer it hasn't read.
                await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5));
            }
            catch (Exception ex) when (ex is IOException or JsonException or TimeoutException or ObjectDisposedException)
            {
                Log.Warn("handover: " + ex.Message);
            }
        }

        // Whether the process that asks is the add-on's own program.
        bool Runs(Request r)
        {
            if (_exeOf(r.Id) is not { } exe) return false;
            try
            {
                using var process = Process.GetProcessById(r.Pid);
                return process.MainModule?.FileName is { } running
                       && string.Equals(Path.GetFullPath(running), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception or NotSupportedException)
            {
                return false;
            }
        }
    }

    public class Request
    {
        public string Id { get; set; } = "";
        public int Pid { get; set; }
        public IReadOnlyList<string> Args { get; set; } = [];
    }

    public enum Answer
    {
        Declined,
        Linked,
        Attaching,
    }

    /// <summary>Bridge's answer on the pipe: Attaching names the pipe the program connects to.</summary>
    internal sealed class Reply
    {
        public Answer Answer { get; set; }
        public string? Pipe { get; set; }
    }
}
