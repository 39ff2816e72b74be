using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using Bridge.Kit;
using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;
using Bridge.Store;

namespace Bridge.Tests;

[Collection("Kit")]
public class BackEndTests
{
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    sealed class Echo : IBackEnd, IDisposable
    {
        public bool Disposed;
        public event Action<string, object?>? Notify;

        public Task<object?> Call(string method, JsonElement? param)
        {
            if (method == "fail") throw new Plain("No.");
            Notify?.Invoke("echo.said", param);
            return Task.FromResult<object?>(param);
        }

        public void Dispose() => Disposed = true;
    }

    static BackEndLink NewLink() =>
        new(new InstalledPackage("echo", "", "1.0.0", "", new PackageManifest { Id = "echo", Name = "Echo" }, null));

    static async Task<(Stream Bridge, Stream Program)> Pipes()
    {
        var name = "bridge-test-" + Guid.NewGuid().ToString("N");
        var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await Task.WhenAll(server.WaitForConnectionAsync(), client.ConnectAsync());
        return (server, client);
    }

    [Fact]
    public async Task A_call_and_a_notice_cross_the_pipe_and_a_Plain_error_stays_Plain()
    {
        var (bridge, program) = await Pipes();
        var link = NewLink();
        var notice = new TaskCompletionSource<(string, JsonElement?)>();
        var stopped = false;
        link.Notified += (method, param) => notice.TrySetResult((method, param));
        link.Stopped += () => stopped = true;
        link.Link(bridge);
        var end = new Echo();
        var served = AppHost.Serve(program, end);

        var answer = await link.Call("echo", JsonSerializer.SerializeToElement(new { text = "hi" }));
        Assert.Equal("hi", answer!.Value.GetProperty("text").GetString());
        var (said, param) = await notice.Task.WaitAsync(Wait);
        Assert.Equal("echo.said", said);
        Assert.Equal("hi", param!.Value.GetProperty("text").GetString());
        Assert.Equal("No.", (await Assert.ThrowsAsync<Plain>(() => link.Call("fail", null))).Message);

        // Bridge letting go ends the program's serving and disposes its back end, without a Stopped.
        link.Dispose();
        await served.WaitAsync(Wait);
        Assert.True(end.Disposed);
        Assert.False(stopped);
    }

    [Fact]
    public async Task The_program_going_away_is_Stopped_and_fails_the_call_waiting()
    {
        var (bridge, program) = await Pipes();
        var link = NewLink();
        var stopped = new TaskCompletionSource();
        link.Stopped += () => stopped.TrySetResult();
        link.Link(bridge);

        var call = link.Call("echo", null);
        program.Dispose();

        await stopped.Task.WaitAsync(Wait);
        Assert.False(link.Linked);
        Assert.Equal("Echo stopped. Try again.", (await Assert.ThrowsAsync<Plain>(() => call)).Message);
    }

    [Fact]
    public async Task HandOver_answers_the_add_on_own_program_and_declines_another()
    {
        var self = Process.GetCurrentProcess().MainModule!.FileName;
        HandOver.Request? seen = null;
        var host = new HandOver.Host(id => id == "mine" ? self : Path.Combine(Path.GetTempPath(), "other.exe"),
            r => { seen = r; return HandOver.Answer.Attaching; }, dev: true);
        host.Start();
        try
        {
            HandOver.Reply? Ask(string id) =>
                HandOver.Ask(new HandOver.Request { Id = id, Pid = Environment.ProcessId, Args = ["--open", "x"] }, HandOver.PipeName(true));

            var mine = await Task.Run(() => Ask("mine"));
            Assert.Equal(HandOver.Answer.Attaching, mine!.Answer);
            Assert.Equal(HandOver.AttachPipe(Environment.ProcessId), mine.Pipe);
            Assert.Equal(["--open", "x"], seen!.Args);

            seen = null;
            var other = await Task.Run(() => Ask("other"));
            Assert.Equal(HandOver.Answer.Declined, other!.Answer);
            Assert.Null(other.Pipe);
            Assert.Null(seen);
        }
        finally { host.Dispose(); }
    }

    [Fact]
    public void The_data_switches_are_answered_with_an_exit_code()
    {
        KitApp.Start(Path.Combine(Path.GetTempPath(), "bridge-tests-" + Guid.NewGuid().ToString("N")), "Bridge.Tests");
        Func<IBackEnd> none = () => throw new InvalidOperationException("no back end for a data switch");
        string? given = "";
        int Import(string? folder) { given = folder; return 7; }

        Assert.Equal(0, AppHost.Run(["--export-data", "out"], none, null, null));
        Assert.Equal(2, AppHost.Run(["--export-data"], none, null, null));
        Assert.Equal(7, AppHost.Run(["--import-data", "in"], none, null, Import));
        Assert.Equal(Path.GetFullPath("in"), given);
        Assert.Equal(7, AppHost.Run(["--reset-data"], none, null, Import));
        Assert.Null(given);
    }

    [Fact]
    public void The_Store_ships_its_manifest_and_a_catalog_that_reads_whole()
    {
        var manifest = JsonSerializer.Deserialize<PackageManifest>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "bridge-package.json")), Rpc.Json)!;
        Assert.Equal(("bridge-apps", "app", "Bridge.Store.exe"), (manifest.Id, manifest.Kind, manifest.Exe));
        Assert.NotNull(manifest.Ui);
        Assert.NotNull(manifest.Contributes?.Tab);

        using var shipped = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalog.json")));
        var shelf = Catalog.Bundled();
        Assert.Equal(shipped.RootElement.GetProperty("packages").GetArrayLength(), shelf.Count);
        Assert.All(shelf, e => Assert.True(e.ByBridge));
        Assert.Equal("2.1", BackEnd.Newer(shelf.Single(e => e.Id == "bridge-multi-displays").Needs));
    }
}
