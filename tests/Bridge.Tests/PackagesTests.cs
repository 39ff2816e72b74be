using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Bridge.Host.Contracts;
using Bridge.Host.Packages;
using Bridge.Host.Storage;
using Bridge.Kit;
using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;
using Bridge.Store;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Bridge.Tests;

public class PackagesTests
{
    static string Temp() => Directory.CreateTempSubdirectory("bridge-packages-").FullName;

    static (PackageManifest?, string?) ReadManifest(string json)
    {
        var path = Path.Combine(Temp(), "bridge-package.json");
        File.WriteAllText(path, json);
        return Manifests.Read(path);
    }

    static string Manifest(string id = "notes-2", string kit = ">=2.0 <3") =>
        $$"""{"id":"{{id}}","name":"Notes","kind":"app","version":"1.2.0","kit":"{{kit}}","exe":"notes.exe","contributes":{"tab":{"label":"Notes","page":"main"} } }""";

    static PackageManifest M(string json) => JsonSerializer.Deserialize<PackageManifest>(json, JsonSerializerOptions.Web)!;

    [Fact]
    public void Read_takes_a_good_manifest_and_refuses_a_bad_id()
    {
        var (m, error) = ReadManifest(Manifest());
        Assert.Null(error);
        Assert.Equal(("notes-2", "1.2.0", "main"), (m!.Id, m.Version, m.Contributes!.Tab!.Page));
        Assert.Null(Manifests.KitProblem(m));

        foreach (var bad in new[] { Manifest("Notes"), Manifest("a--b"), "{\"name\":\"x\"}", "not json" })
        {
            var (none, why) = ReadManifest(bad);
            Assert.Null(none);
            Assert.False(string.IsNullOrEmpty(why));
        }
    }

    [Fact]
    public void A_Kit_range_above_this_one_is_named_as_the_Bridge_it_needs()
    {
        var (m, _) = ReadManifest(Manifest(kit: ">=2.3 <3"));
        var problem = Manifests.KitProblem(m!);
        Assert.StartsWith("it needs Bridge Kit ", problem);
        Assert.Equal("2.3", PackageHost.NeedsBridge(new InstalledPackage(m!.Id, "", m.Version, "", m, problem)));

        // A range this Kit is past isn't a Bridge to update to; one it can't read is a problem too.
        var old = M("""{"kit":">=1.0 <2"}""");
        Assert.False(Manifests.KitProblem(old)!.StartsWith("it needs Bridge Kit "));
        Assert.NotNull(Manifests.KitProblem(M("""{"kit":"about 2"}""")));
        Assert.Null(PackageHost.NeedsBridge(new InstalledPackage("a", "", "1.0.0", "", old, Manifests.KitProblem(old))));
    }

    // A feed and an installer served on 127.0.0.1, the installer signed with a key of the test's own.
    sealed class Feed : IDisposable
    {
        readonly HttpListener _http = new();
        public readonly string At;
        public readonly string Key;
        public readonly byte[] Installer = Encoding.UTF8.GetBytes(new string('x', 300_000));

        public Feed(bool signRight)
        {
            var key = new Ed25519PrivateKeyParameters(new SecureRandom());
            Key = "ed25519:" + Convert.ToHexStringLower(key.GeneratePublicKey().GetEncoded());
            var signer = new Ed25519Signer();
            signer.Init(true, key);
            var signed = signRight ? Installer : Encoding.UTF8.GetBytes("something else");
            signer.BlockUpdate(signed, 0, signed.Length);
            var sig = Convert.ToBase64String(signer.GenerateSignature());

            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            At = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();
            _http.Prefixes.Add(At);
            _http.Start();
            var feed = Encoding.UTF8.GetBytes($$"""{"version":"2.1.0","url":"{{At}}setup.exe","sig":"{{sig}}","notes":"Faster."}""");
            _ = Task.Run(async () =>
            {
                while (_http.IsListening)
                {
                    var c = await _http.GetContextAsync();
                    var body = c.Request.Url!.AbsolutePath == "/feed.json" ? feed : Installer;
                    c.Response.ContentLength64 = body.Length;
                    await c.Response.OutputStream.WriteAsync(body);
                    c.Response.Close();
                }
            });
        }

        public InstalledPackage Package(string id) => new(id, "", "2.0.0", "", new PackageManifest
        {
            Id = id, Name = id, Kind = "app", Version = "2.0.0", Kit = ">=2.0 <3",
            Publisher = new Publisher { Name = "Test", Key = Key },
            Updates = new Updates { Feed = At + "feed.json" },
        }, null);

        public void Dispose() => _http.Close();
    }

    static string[] Downloads(string id) => Directory.GetDirectories(Path.GetTempPath(), $"Bridge update {id} *");

    [Fact]
    public async Task Check_offers_a_newer_version_and_Fetch_brings_its_signed_installer()
    {
        using var feed = new Feed(signRight: true);
        var id = "test-" + Guid.NewGuid().ToString("N")[..8];
        var state = await Updater.Check(feed.Package(id));
        Assert.Equal((true, "2.1.0", "Faster.", (string?)null), (state.Available, state.Version, state.Notes, state.Error));
        Assert.False((await Updater.Check(feed.Package(id) with { Version = "2.1" })).Available);

        var percents = new List<int>();
        var (path, version, error) = await Updater.Fetch(feed.Package(id), percents.Add);
        Assert.Null(error);
        Assert.Equal("2.1.0", version);
        Assert.Equal(feed.Installer, File.ReadAllBytes(path!));
        Assert.Equal(Path.GetDirectoryName(path), Assert.Single(Downloads(id)));
        Assert.Equal(100, percents[^1]);
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public async Task A_download_whose_signature_fails_is_thrown_away()
    {
        using var feed = new Feed(signRight: false);
        var id = "test-" + Guid.NewGuid().ToString("N")[..8];
        var (path, _, error) = await Updater.Fetch(feed.Package(id), null);
        Assert.Null(path);
        Assert.NotNull(error);
        Assert.Empty(Downloads(id));

        var away = await Updater.Check(feed.Package(id) with { Manifest = new PackageManifest { Updates = new Updates { Feed = feed.At + "nowhere.json" } } });
        Assert.Equal((false, true), (away.Available, away.Error != null));
    }

    [Fact]
    public void Intents_are_read_from_a_command_line()
    {
        var found = Intents.FromArgs(["--link", "--intent", "open", "--value", "C:\\a b.txt", "--kind", "file"]);
        Assert.Equal(("open", "file", "C:\\a b.txt"), (found!.Value.Intent, found.Value.What.Kind, found.Value.What.Value));
        Assert.Null(Intents.FromArgs(["--link"]));
        Assert.Null(Intents.FromArgs(["--intent"]));
    }

    [Fact]
    public void Missing_names_the_first_requirement_that_isnt_usable_unless_there_is_a_problem_already()
    {
        var needs = M("""{"requires":["bridge-multi-displays","photo-tools"]}""");
        InstalledPackage P(string id, PackageManifest? m = null, string? problem = null) => new(id, "", "1.0.0", "", m ?? new PackageManifest(), problem);
        var p = P("a", needs);
        Assert.Equal("Bridge Multi-displays", PackageHost.Missing(p, [p]));
        Assert.Equal("Photo Tools", PackageHost.Missing(p, [p, P("bridge-multi-displays"), P("photo-tools", problem: "broken")]));
        Assert.Null(PackageHost.Missing(p, [p, P("bridge-multi-displays"), P("photo-tools")]));
        Assert.Null(PackageHost.Missing(p with { Problem = "it needs Bridge Kit >=3.0" }, [p]));
    }

    [Fact]
    public void Place_ReadyParts_MayShow_and_NamesSetting_follow_the_manifest()
    {
        var tab = M("""{"exe":"a.exe","ui":{},"contributes":{"tab":{"page":"main"},"settings":[{"id":"s","page":"prefs","rows":[{"key":"after"}]}]}}""");
        var icon = M("""{"contributes":{"icon":{}}}""");
        Assert.Equal(("tab", "icon", "icon", (string?)null), (PackageHost.Place(tab, "elsewhere"), PackageHost.Place(tab, "icon"), PackageHost.Place(icon, null), PackageHost.Place(M("{}"), "tab")));

        Assert.Equal((true, true), PackageHost.ReadyParts(tab));
        Assert.Equal((false, false), PackageHost.ReadyParts(M("""{"exe":"a.exe","ui":{},"window":{"kind":"bar"},"contributes":{"tab":{}}}""")));
        Assert.Equal((false, false), PackageHost.ReadyParts(icon));

        Assert.True(PackageHost.MayShow(tab, "") && PackageHost.MayShow(tab, "main") && PackageHost.MayShow(tab, "prefs"));
        Assert.False(PackageHost.MayShow(tab, "other"));
        Assert.True(PackageHost.NamesSetting(tab, "after"));
        Assert.False(PackageHost.NamesSetting(tab, "before"));
    }

    [Fact]
    public void Results_keeps_twenty_whole_results_cut_to_size()
    {
        var items = Enumerable.Range(0, 25).Select(i => i == 1 ? new { id = "", title = "no id", icon = "" } : new { id = "r" + i, title = new string('t', 300), icon = new string('i', 40) });
        var results = PackageHost.Results(JsonSerializer.SerializeToElement(new { results = items }))!;
        Assert.Equal(19, results.Count);
        Assert.Equal((200, 32), (results[0].Title.Length, results[0].Icon!.Length));
        Assert.Null(PackageHost.Results(JsonSerializer.SerializeToElement(new { results = "none" })));
    }

    [Fact]
    public void The_outputs_the_multi_displays_add_on_answers_reach_the_page_whole()
    {
        const string answer = """{"outputs":[{"key":"DISPLAY2","name":"Dell","on":true}]}""";
        Assert.Equal(answer, JsonSerializer.Serialize(JsonSerializer.Deserialize<DisplayOutputs>(answer, Rpc.Json), Rpc.Json));
    }

    [Theory]
    [InlineData("2.0", null)]
    [InlineData("1.9", null)]
    [InlineData("2.1", "2.1")]
    [InlineData("3.0", "3.0")]
    [InlineData("soon", null)]
    public void The_Store_names_only_a_Bridge_above_this_one(string needs, string? newer) =>
        Assert.Equal(newer, BackEnd.Newer(needs));

    [Fact]
    public void A_backup_carries_only_package_data_files_and_misses_only_apps_not_installed()
    {
        Assert.Equal(("notes", "docs/a-1.json"), Backup.PackageEntry("packages/notes/docs/a-1.json"));
        foreach (var bad in new[] { "packages/bridge/settings.json", "packages/Notes/settings.json", "packages/notes/docs/../x.json", "packages//settings.json", "packages/notes/other.json", "settings.json" })
            Assert.Null(Backup.PackageEntry(bad));

        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        using (var w = new StreamWriter(zip.CreateEntry("apps.json").Open()))
            w.Write("""{"items":[{"id":"photo-tools","name":"Photo Tools"},{"id":"photo-tools","name":"Again"},{"id":"notes-app","name":"Notes"},{"id":"bridge","name":"Bridge"},{"id":"solo","name":"Solo"},{"id":"Bad-Id","name":"Bad"}]}""");
        using var read = new ZipArchive(buffer, ZipArchiveMode.Read);
        var missing = Backup.Missing(read, ["notes-app"]);
        Assert.Equal("Photo Tools", Assert.Single(missing).Name);
    }
}

[Collection("Kit")]
public class PackageStoreTests
{
    [Fact]
    public void An_add_ons_settings_keep_JSON_values_and_refuse_the_rest()
    {
        KitApp.Start(Directory.CreateTempSubdirectory("bridge-store-").FullName, "Bridge.Tests");
        var store = PackageStore.For("clock");
        store.SetSetting("after", "5");
        Assert.Equal(5, store.Setting("after")!.Value.GetInt32());
        Assert.Equal("""{"after":5}""", PackageStore.For("clock").AllSettings());
        Assert.Throws<Plain>(() => store.SetSetting("after", "five"));
        Assert.Throws<Plain>(() => store.SetSetting("after", "\"" + new string('x', 70_000) + "\""));
        Assert.Null(store.Setting("before"));
    }
}
