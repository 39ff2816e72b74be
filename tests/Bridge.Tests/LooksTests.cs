using System.Text.Json;
using System.Text.Json.Nodes;
using Bridge.Host;
using Bridge.Host.Storage;
using Bridge.Kit;
using Bridge.Kit.Theming;

namespace Bridge.Tests;

[Collection("Kit")]
public class LooksTests : IDisposable
{
    readonly string _root = Path.Combine(Path.GetTempPath(), "bridge-looks-" + Guid.NewGuid().ToString("N"));

    public LooksTests() => KitApp.Start(Path.Combine(_root, "data"), "Bridge.Tests");

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    static string Folder => ThemeStore.Folder;

    static void Put(string name, string json)
    {
        var file = Path.Combine(Folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, json);
    }

    static void Installed() => Put("owner.json", """{"owner":"themes"}""");

    static Settings With(string json) =>
        new() { Extra = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json)!, WallpaperDimming = 40 };

    [Fact]
    public void Without_the_themes_addon_custom_is_dynamic_with_dimming_and_flat_glass()
    {
        Put("themes/ocean.json", """{"name":"Ocean","accent":"#112233"}""");
        var s = With("""{"theme":"custom","glassOff":true,"glass":"x"}""");
        Assert.Equal("dynamic", Looks.Kind(s));
        Assert.Equal(40, Looks.Dimming(s));
        Assert.Equal(50, Looks.Glass(s));
        var tokens = Looks.Tokens(s, "#111111", "#222222");
        Assert.Equal(("#111111", "0px", "0"), (tokens["accent.primary"], tokens["glass.blur"], tokens["glass.adapt"]));
        var info = Looks.Info();
        Assert.Equal((false, 0d, 0), (info.Installed, info.Waiting, info.Themes.Count));
        Assert.False(Looks.Apply("ocean"));
    }

    [Fact]
    public void With_the_themes_addon_custom_counts_without_dimming_or_glass_off()
    {
        Installed();
        var s = With("""{"theme":"custom","glassOff":true,"glass":140}""");
        Assert.Equal("custom", Looks.Kind(s));
        Assert.Equal(0, Looks.Dimming(s));
        Assert.False(Looks.GlassOff(s));
        Assert.Equal(100, Looks.Glass(s));
        Assert.Equal(2, Looks.Tokens(s, "#111111", "#222222").Count);
        Assert.Equal("static", Looks.Kind(With("""{"theme":"manual"}""")));
    }

    [Fact]
    public void Sync_adopts_a_handover_once_and_deletes_it()
    {
        Put("home/handover.json", """{"accent":"#A0B0C0","glass":62.6}""");
        var s = With("""{"theme":"custom"}""");
        Assert.Equal(new[] { ("theme", "\"static\""), ("accent", "\"#a0b0c0\""), ("glass", "63") }, Looks.Sync(s));
        Assert.False(File.Exists(Path.Combine(Folder, "home", "handover.json")));
        Assert.Equal(new[] { ("theme", "\"dynamic\"") }, Looks.Sync(s));
    }

    [Fact]
    public void Apply_then_Answer_false_puts_the_earlier_state_back()
    {
        Installed();
        Put("themes/ocean/theme.json", """{"name":"Ocean","accent":"#112233","accent2":"#445566"}""");
        ThemeStore.Update(Folder, st => st with { Look = "static", Theme = "dusk" });
        Assert.False(Looks.Apply("nope"));
        Assert.False(Looks.Apply(".."));
        Assert.True(Looks.Apply("ocean"));
        Assert.Equal(new ThemeState { Look = "custom", Theme = "ocean" }, ThemeStore.ReadState(Folder));
        Assert.Equal(new[] { ("theme", "\"custom\"") }, Looks.Sync(With("{}")));
        Assert.NotNull(ThemeRecovery.Waiting(Folder));
        Assert.True(Looks.KeepLayout(true));
        Assert.True(Looks.Answer(false));
        Assert.Equal(new ThemeState { Look = "static", Theme = "dusk", KeepLayout = true }, ThemeStore.ReadState(Folder));
        Assert.Null(ThemeRecovery.Waiting(Folder));
        var t = Assert.Single(ThemeStore.Themes(Folder));
        Assert.Equal(("ocean", "Ocean", "#112233", "#445566"), (t.Id, t.Name, t.Accent, t.Accent2));
    }

    [Fact]
    public void A_switch_left_unanswered_past_its_window_goes_back()
    {
        Installed();
        Put("themes/ocean.json", "{}");
        Assert.True(Looks.Apply("ocean"));
        Assert.InRange(DateTime.UtcNow - ThemeRecovery.Waiting(Folder)!.At, TimeSpan.Zero, TimeSpan.FromSeconds(5));
        var file = Path.Combine(Folder, "recovery.json");
        var record = JsonNode.Parse(File.ReadAllText(file))!;
        record["at"] = DateTime.UtcNow - ThemeRecovery.Unanswered - TimeSpan.FromSeconds(1);
        File.WriteAllText(file, record.ToJsonString());
        Assert.Null(ThemeRecovery.Waiting(Folder));
        Assert.Equal(new ThemeState(), ThemeStore.ReadState(Folder));
    }

    [Fact]
    public void A_custom_look_takes_the_themes_accents_while_bridge_follows_it()
    {
        Installed();
        Put("themes/ocean.json", """{"accent":"#112233","accent2":"#445566","skin":{"textSize":200},"apps":{"bridge":{"tokens":{"accent.secondary":"#778899"}}}}""");
        ThemeStore.Update(Folder, st => st with { Look = "custom", Theme = "ocean" });
        var s = With("""{"theme":"custom"}""");
        Assert.Equal(("#112233", "#778899"), Looks.CustomAccents(s));
        Assert.Equal(1.4f, SharedTheme.TextSize(SharedTheme.Read("bridge")));
        ThemePages.SetFollow(null, false);
        Assert.Null(Looks.CustomAccents(s));
        Assert.True(SharedTheme.Read("notes").Follow);
    }

    [Fact]
    public void Colours_are_a_static_looks_own_else_the_pictures_two_strongest_hues()
    {
        Assert.Equal("#a0b0c0", Theme.Colours(With("""{"theme":"static","accent":"#A0B0C0"}"""), null).Item1);
        var picture = Enumerable.Range(0, 10).SelectMany(i => i < 6 ? new byte[] { 0, 0, 255, 0 } : new byte[] { 255, 0, 0, 0 }).ToArray();
        Assert.Equal(("#ff1a1a", "#1a1aff"), Theme.Pick(picture));
        Assert.Equal(Theme.Colours(With("{}"), null), Theme.Pick(new byte[40]));
    }

    [Fact]
    public void A_change_to_a_live_wallpaper_ends_in_the_callback_too()
    {
        var heard = false;
        Theme.Learn("live:waves", () => heard = true);
        Assert.True(heard);
    }

    [Fact]
    public async Task A_reset_goes_back_to_the_default_and_is_heard_as_a_change()
    {
        Installed();
        Put("themes/ocean.json", "{}");
        var heard = new TaskCompletionSource();
        ThemePages.Changed += () => heard.TrySetResult();
        Assert.True(Looks.Apply("ocean"));
        ThemePages.Reset();
        await heard.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(new ThemeState(), ThemeStore.ReadState(Folder));
        Assert.Null(ThemeRecovery.Waiting(Folder));
    }
}
