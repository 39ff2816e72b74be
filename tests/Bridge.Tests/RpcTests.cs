/*
 * Tests the JSON-RPC dispatcher, the settings store and two small guards, with each test instance
 * starting the kit in its own temp folder and deleting it on disposal. Call serialises a request
 * with id 7, feeds it to Rpc.Receive from a fake page and expects exactly one reply in _sent
 * carrying that id. Errors are told apart by code: -32601 for a method the caller can't reach,
 * -32602 for bad params and -32000 for a plain error. The Kit collection keeps these tests from
 * running alongside others that start the kit.
 */
using System.Text.Json;
using Bridge.Host.Contracts;
using Bridge.Host.Storage;
using Bridge.Kit;
using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;

namespace Bridge.Tests;

[Collection("Kit")]
public class RpcTests : IDisposable
{
    readonly string _root = Path.Combine(Path.GetTempPath(), "bridge-rpc-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Collects every message sent to the fake peer; Call clears it before each request.
    /// </summary>
    readonly List<string> _sent = [];

    public RpcTests()
    {
        KitApp.Start(_root, "Bridge.Tests");
        // The -32602 checks below rely on this schema; Dispose clears it again.
        SchemaCheck.Add(typeof(Settings).Assembly, "bridge.schema.json");
    }

    public void Dispose()
    {
        SchemaCheck.Clear();
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    /// <summary>
    /// With no package the peer stands for the shell page; its send callback appends to _sent.
    /// </summary>
    Peer Page(string? package = null) => new(package ?? "shell", package, null!, _sent.Add);

    async Task<JsonElement> Call(Rpc rpc, Peer from, string method, object? param)
    {
        _sent.Clear();
        await rpc.Receive(from, JsonSerializer.Serialize(new { jsonrpc = "2.0", id = 7, method, @params = param }));
        var answer = JsonDocument.Parse(Assert.Single(_sent)).RootElement;
        Assert.Equal(7, answer.GetProperty("id").GetInt32());
        return answer;
    }

    static int Code(JsonElement answer) => answer.GetProperty("error").GetProperty("code").GetInt32();

    [Fact]
    public async Task Settings_set_reaches_a_named_property_and_extra_and_is_read_back()
    {
        var settings = Settings.Load();
        var rpc = new Rpc();
        rpc.On<SettingChange>("settings.set", (c, _) => { settings.Set(c.Key, c.Json); return Task.FromResult<object?>(null); });

        var answer = await Call(rpc, Page(), "settings.set", new { key = "searchEngine", json = "\"bing\"" });
        Assert.Equal(JsonValueKind.Null, answer.GetProperty("result").ValueKind);
        // packagesHidden has no property of its own, so it is expected in Extra as raw JSON.
        await Call(rpc, Page(), "settings.set", new { key = "packagesHidden", json = "[\"notes\"]" });

        var back = Settings.Load();
        Assert.Equal("bing", back.SearchEngine);
        Assert.Equal("notes", back.Extra["packagesHidden"][0].GetString());
    }

    [Fact]
    public void A_damaged_settings_file_is_set_aside_and_queued()
    {
        // The set-aside queue is static, so it is emptied first.
        while (AtomicFile.SetAside.TryDequeue(out _)) { }
        Directory.CreateDirectory(_root);
        File.WriteAllText(Paths.Settings, "{ \"mode\": ");

        // Truncated JSON falls back to the default mode of dark rather than throwing.
        Assert.Equal("dark", Settings.Load().Mode);
        Assert.True(AtomicFile.SetAside.TryDequeue(out var aside));
        // The queued name is relative to the data folder, and the set-aside copy keeps the damaged
        // text.
        Assert.Equal("{ \"mode\": ", File.ReadAllText(Path.Combine(_root, aside)));
        Assert.Equal("dark", JsonDocument.Parse(File.ReadAllText(Paths.Settings)).RootElement.GetProperty("mode").GetString());
    }

    [Fact]
    public async Task Calls_are_refused_by_name_by_schema_and_by_plain_errors()
    {
        var rpc = new Rpc();
        var ran = 0;
        // The refused calls below must leave ran at zero.
        rpc.On<SettingChange>("settings.set", (_, _) => { ran++; });
        rpc.On<PackageId>("packages.settings", (_, _) => throw new Plain("That app has no settings."));

        Assert.Equal(-32601, Code(await Call(rpc, Page(), "no.such", null)));
        // json given as the number 5 rather than a string is refused before the handler runs.
        Assert.Equal(-32602, Code(await Call(rpc, Page(), "settings.set", new { key = "mode", json = 5 })));
        Assert.Equal(-32602, Code(await Call(rpc, Page(), "settings.set", null)));
        var plain = await Call(rpc, Page(), "packages.settings", new { id = "notes" });
        Assert.Equal(-32000, Code(plain));
        Assert.Equal("That app has no settings.", plain.GetProperty("error").GetProperty("message").GetString());
        Assert.Equal(0, ran);

        _sent.Clear();
        // Without an id the handler still runs.
        await rpc.Receive(Page(), """{"jsonrpc":"2.0","method":"settings.set","params":{"key":"a","json":"1"}}""");
        Assert.Equal(1, ran);
        Assert.Empty(_sent);   // a notification gets no answer
    }

    [Fact]
    public async Task An_addons_page_reaches_its_own_back_end_only()
    {
        var rpc = new Rpc();
        var asked = new List<string>();
        // The first delegate answers the package's own pages, and the second answers calls routed
        // from the phone, recording the permissions it is given.
        rpc.OnBackEnd("bridge-apps",
            (method, _) => { asked.Add(method); return Task.FromResult<JsonElement?>(JsonSerializer.SerializeToElement(new { shelf = 3 })); },
            (method, _, permissions) => { asked.Add("phone " + method + " " + string.Join(",", permissions ?? [])); return Task.FromResult<JsonElement?>(null); });

        var answer = await Call(rpc, Page("bridge-apps"), "store.get", null);
        Assert.Equal(3, answer.GetProperty("result").GetProperty("shelf").GetInt32());
        // Another package's page and the shell both get -32601, as if the method didn't exist.
        Assert.Equal(-32601, Code(await Call(rpc, Page("other"), "store.get", null)));
        Assert.Equal(-32601, Code(await Call(rpc, Page(), "store.get", null)));
        Assert.Equal(["store.get"], asked);

        var refused = default(Rpc.Refused);
        var manifest = new PackageManifest { Id = "bridge-apps", Permissions = ["files.show"] };
        // Without a mobile section the route is refused: it returns null and puts -32000 in
        // refused.
        Assert.Null(rpc.RouteFromPhone("bridge-apps", manifest, "store.get", true, ref refused));
        Assert.Equal(-32000, refused.Code);
        manifest.Mobile = new ManifestMobile { Enabled = true };
        await rpc.RouteFromPhone("bridge-apps", manifest, "store.get", true, ref refused)!(null);
        Assert.Equal("phone store.get files.show", asked[^1]);

        // After the back end is dropped, even its own page gets -32601.
        rpc.DropOwn("bridge-apps");
        Assert.Equal(-32601, Code(await Call(rpc, Page("bridge-apps"), "store.get", null)));
    }

    [Fact]
    public void RateLimit_refuses_past_its_count_until_the_window_moves_on()
    {
        long now = 1000;
        var limit = new RateLimit(2, 1000) { Now = () => now };
        Assert.True(limit.Take());
        Assert.True(limit.Take());
        Assert.False(limit.Take());
        // At 1999 the window opened at 1000 is still running; at 2000 it has moved on and a take
        // succeeds.
        now += 999;
        Assert.False(limit.Take());
        now += 1;
        Assert.True(limit.Take());
    }

    [Fact]
    public void Names_problem_refuses_what_windows_refuses()
    {
        Assert.Null(Names.Problem("Holiday 2024.png"));
        // Refused in turn: a lone space, a slash, a trailing dot, a reserved device name despite
        // its extension, and 256 characters.
        Assert.NotNull(Names.Problem(" "));
        Assert.NotNull(Names.Problem("a/b"));
        Assert.NotNull(Names.Problem("notes."));
        Assert.NotNull(Names.Problem("con.txt"));
        Assert.NotNull(Names.Problem(new string('a', 256)));
    }
}
