using System.IO.Pipes;
using System.Text.Json;
using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;

namespace Bridge.Kit;

/// <summary>
/// The whole run of an add-on's program: linked by Bridge (<c>--bridge-pipe &lt;name&gt;</c>) it serves its
/// back end until Bridge lets go; started by hand it asks the running Bridge to take it over; the data
/// switches that a backup or a factory reset passes are answered with an exit code.
/// </summary>
public static class AppHost
{
    /// <summary>
    /// Runs the program and gives its exit code. exportData writes the add-on's data into a folder;
    /// importData replaces its data with a folder's, or forgets it all when given null (<c>--reset-data</c>).
    /// An add-on without data of its own passes null for both, and the switches then have nothing to do.
    /// </summary>
    public static int Run(string[] args, Func<IBackEnd> backEnd, Func<string, int>? exportData, Func<string?, int>? importData)
    {
        Log.Start();
        try
        {
            if (Data(args, exportData, importData) is { } code) return code;
            var at = Array.IndexOf(args, "--bridge-pipe");
            if (at >= 0) return at + 1 < args.Length ? Serve(args[at + 1], backEnd) : 2;
            return ByHand(args, backEnd);
        }
        catch (Exception ex)
        {
            Log.Error("app: it stopped", ex);
            return 1;
        }
        finally { Log.Flush(); }
    }

    /// <summary>The add-on page's updater.check.</summary>
    public static Task<UpdateState> UpdateStateOf(InstalledPackage package) => Updater.Check(package);

    // A data switch's exit code, or null when the run isn't one; a switch without its folder gives 2.
    static int? Data(string[] args, Func<string, int>? export, Func<string?, int>? import)
    {
        var folder = args.Length > 1 && args[1].Length > 0 ? Path.GetFullPath(args[1]) : null;
        return args.FirstOrDefault() switch
        {
            "--reset-data" => import?.Invoke(null) ?? 0,
            "--export-data" => folder is null ? 2 : export?.Invoke(folder) ?? 0,
            "--import-data" => folder is null ? 2 : import?.Invoke(folder) ?? 0,
            _ => null,
        };
    }

    // Started by hand: Bridge takes it over, or, when no Bridge runs, it waits to be nudged and asks again.
    static int ByHand(string[] args, Func<IBackEnd> backEnd)
    {
        if (Manifests.Read(Path.Combine(AppContext.BaseDirectory, "bridge-package.json")).Manifest?.Id is not { } id)
        {
            Log.Warn("app: there is no bridge-package.json beside the program");
            return 2;
        }
        // Made before the first ask, so a Bridge that starts between the ask and the wait still nudges it.
        using var nudge = HandOver.Nudge(id);
        var request = new HandOver.Request { Id = id, Pid = Environment.ProcessId, Args = args };
        while (true)
        {
            var reply = HandOver.Ask(request);
            Log.Info($"app: {id} handed over: {reply?.Answer.ToString() ?? "no Bridge"}");
            switch (reply?.Answer)
            {
                case null:
                    nudge.WaitOne();
                    // Asked again only to be attached: what it was opened with was for the first ask.
                    request.Args = ["--link"];
                    continue;
                case HandOver.Answer.Declined:
                    return 3;
                case HandOver.Answer.Linked:
                    // Its back end already runs in Bridge, which took what this copy was opened with.
                    return 0;
                default:
                    return reply!.Pipe is { } pipe ? Serve(pipe, backEnd) : 2;
            }
        }
    }

    static int Serve(string pipeName, Func<IBackEnd> backEnd)
    {
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        pipe.Connect(BackEndLink.LinkTime);
        Serve(pipe, backEnd()).GetAwaiter().GetResult();
        return 0;
    }

    /// <summary>Serves the back end's calls from a connected pipe and sends its notices until the pipe closes.</summary>
    internal static async Task Serve(Stream pipe, IBackEnd backEnd)
    {
        using var reader = new StreamReader(pipe, Line.Utf8, leaveOpen: true);
        var writer = new StreamWriter(pipe, Line.Utf8, leaveOpen: true) { AutoFlush = true };
        void Notice(string method, object? param) => Line.Write(writer, new Line { Method = method, Params = param });
        backEnd.Notify += Notice;
        try
        {
            while (await reader.ReadLineAsync() is { } text)
            {
                Line? call;
                try { call = JsonSerializer.Deserialize<Line>(text, Rpc.Json); }
                catch (JsonException) { Log.Warn("app: a line from Bridge doesn't read"); continue; }
                if (call is { Id: { } id, Method: { } method })
                    _ = Answer(backEnd, writer, id, method, call.Params as JsonElement?);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException) { }
        finally
        {
            backEnd.Notify -= Notice;
            (backEnd as IDisposable)?.Dispose();
        }
    }

    // Each call is answered on its own, so a long install doesn't hold up the calls behind it.
    static async Task Answer(IBackEnd backEnd, StreamWriter writer, long id, string method, JsonElement? param)
    {
        Line answer;
        try { answer = new Line { Id = id, Result = await backEnd.Call(method, param) }; }
        catch (Plain plain) { answer = new Line { Id = id, Error = new LineError { Code = Line.PlainCode, Message = plain.Message } }; }
        catch (Exception ex)
        {
            Log.Error("app: " + method + " failed", ex);
            answer = new Line { Id = id, Error = new LineError { Code = -32603, Message = ex.Message } };
        }
        Line.Write(writer, answer);
    }
}
