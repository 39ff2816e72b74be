using System.IO.Compression;
using Bridge.Host.Contracts;
using Bridge.Host.Storage;
using Bridge.Host.Web;
using Bridge.Kit;

namespace Bridge.Tests;

[Collection("Kit")]
public class BrowserTests
{
    static string Temp()
    {
        var dir = Path.Combine(Path.GetTempPath(), "bridge-browser-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    static string Root()
    {
        var dir = Temp();
        KitApp.Start(dir, "Bridge.Tests");
        return dir;
    }

    [Fact]
    public void History_merges_a_repeat_visit_and_deletes_by_ids_since_and_all()
    {
        Root();
        var history = new History();
        history.Visit("https://a.example/", "A", "data:a");
        history.Visit("https://a.example/", "A again", null);   // within a minute of the last: the same entry
        history.Visit("https://b.example/", "B", "data:b");
        history.Visit("ftp://c.example/", "C", null);            // not http: not kept
        var entries = history.Get(new HistoryQuery()).Entries;
        Assert.Equal(["https://b.example/", "https://a.example/"], entries.Select(e => e.Url));
        Assert.Equal("A again", entries[1].Title);
        Assert.Equal("data:b", entries[0].Icon);

        history.Delete(new HistoryDelete { Ids = [entries[1].Id] });
        Assert.Null(history.IconFor("https://a.example/page"));  // no visit of its host left: its icon goes
        Assert.Equal("data:b", history.IconFor("https://b.example/"));

        Thread.Sleep(5);
        var since = DateTimeOffset.Now.ToString("o");
        history.Visit("https://c.example/", "C", null);
        history.Delete(new HistoryDelete { Since = since });
        Assert.Equal("https://b.example/", Assert.Single(history.Get(new HistoryQuery()).Entries).Url);

        history.Delete(new HistoryDelete { All = true });
        Assert.Empty(history.Get(new HistoryQuery()).Entries);
        Assert.Null(history.IconFor("https://b.example/"));
        Thread.Sleep(1200);                                      // its write a second later lands in this folder
    }

    [Fact]
    public void Downloads_seal_what_could_run_and_look_into_archives()
    {
        Assert.True(Downloads.MustReview("setup.exe."));        // judged as Windows names it: setup.exe
        Assert.True(Downloads.MustReview("README"));
        Assert.False(Downloads.MustReview("photo.JPG"));
        Assert.False(Downloads.MustReview("bundle.zip"));       // an archive is looked into instead

        var dir = Temp();
        Assert.False(Downloads.ArchiveHoldsRisk(Zip(dir, "plain.zip", "docs/", "docs/a.txt", "b.pdf")));
        Assert.True(Downloads.ArchiveHoldsRisk(Zip(dir, "runs.zip", "a.txt", "tool.cmd")));
        Assert.True(Downloads.ArchiveHoldsRisk(Zip(dir, "nested.zip", "inner.zip")));
        File.WriteAllText(Path.Combine(dir, "broken.zip"), "not a zip");
        Assert.True(Downloads.ArchiveHoldsRisk(Path.Combine(dir, "broken.zip")));
    }

    static string Zip(string dir, string name, params string[] entries)
    {
        var path = Path.Combine(dir, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var entry in entries) zip.CreateEntry(entry);
        return path;
    }

    [Fact]
    public void EnsureMark_names_a_web_origin_and_keeps_a_mark_already_there()
    {
        var dir = Temp();
        var file = Path.Combine(dir, "a.pdf");
        File.WriteAllText(file, "x");
        Downloads.EnsureMark(file, "https://example.com/files/a.pdf?x=1");
        Assert.Equal("[ZoneTransfer]\r\nZoneId=3\r\nHostUrl=https://example.com/\r\n", File.ReadAllText(file + ":Zone.Identifier"));
        Downloads.EnsureMark(file, null);
        Assert.Contains("HostUrl=https://example.com/", File.ReadAllText(file + ":Zone.Identifier"));

        var other = Path.Combine(dir, "b.pdf");
        File.WriteAllText(other, "x");
        Downloads.EnsureMark(other, "ftp://example.com/b.pdf");
        Assert.Equal("[ZoneTransfer]\r\nZoneId=3\r\n", File.ReadAllText(other + ":Zone.Identifier"));
    }

    [Fact]
    public void Bookmarks_are_kept_in_bookmarks_json_and_read_back()
    {
        var root = Root();
        new Bookmarks().Set(new BookmarkList { Items = [new Bookmark { Url = "https://a.example/", Title = "A" }] });
        var kept = Assert.Single(new Bookmarks().Get().Items);
        Assert.Equal(("https://a.example/", "A"), (kept.Url, kept.Title));
        Assert.Contains("\"url\"", File.ReadAllText(Path.Combine(root, "bookmarks.json")));   // what a backup counts
    }

    [Fact]
    public void BrowserSwitches_follow_the_shields_settings()
    {
        Assert.Equal("--enable-features=HttpsUpgrades,ReduceAcceptLanguage --force-webrtc-ip-handling-policy=default_public_interface_only",
            BrowserSwitches.For(new Settings()));
        Assert.Equal("--disable-features=HttpsUpgrades", BrowserSwitches.For(new Settings { ShieldsHttps = false, ShieldsFingerprint = false }));
    }

    [Fact]
    public void Typed_text_opens_an_address_or_a_search_with_the_engine()
    {
        Assert.Equal("https://example.com/a?b=1", Pages.Address(" example.com/a?b=1 ", "google"));
        Assert.Equal("http://localhost:3000", Pages.Address("localhost:3000", "google"));
        Assert.Equal("http://192.168.1.1/", Pages.Address("192.168.1.1/", "google"));
        Assert.Equal("https://www.google.com/search?q=1.5", Pages.Address("1.5", "google"));
        Assert.Equal("https://duckduckgo.com/?q=what%20is%20x.js", Pages.Address("what is x.js", "duckduckgo"));
        Assert.StartsWith("https://search.brave.com/search?q=javascript%3A", Pages.Address("javascript:alert(1)", "brave"));
    }

    [Fact]
    public void A_tab_gives_the_shell_only_the_keys_it_acts_on()
    {
        Assert.Equal(["l", "f5", "left", "escape"], new[] { Pages.ShellKey(0x4C, true, false), Pages.ShellKey(0x74, false, false), Pages.ShellKey(0x25, false, true), Pages.ShellKey(0x1B, false, false) });
        Assert.All(new[] { Pages.ShellKey(0x44, true, false), Pages.ShellKey(0x31, true, false), Pages.ShellKey(0x7A, false, false), Pages.ShellKey(0x24, false, true), Pages.ShellKey(0x4C, false, false) }, Assert.Null);
    }
}
