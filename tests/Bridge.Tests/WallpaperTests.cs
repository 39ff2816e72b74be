/*
 * Tests wallpaper listing, live pattern keys, the rotation schedule, the video give-up counter and
 * the brightness read under a row of text. Prefs hands back one fixed wallpaper and the fallback
 * for every flag. The listing test starts the kit in a fresh temp folder and swaps the static
 * Wallpapers.Thumb for a fake.
 */
using System.Numerics;
using System.Text.Json;
using Bridge.Host;
using Bridge.Kit;
using Bridge.Kit.Glass;
using Bridge.Kit.Storage;
using Bridge.Kit.Wallpaper;

namespace Bridge.Tests;

[Collection("Kit")]
public class WallpaperTests
{
    sealed class Prefs(string? wallpaper) : IWallpaperSettings
    {
        public string? Wallpaper => wallpaper;
        public Dictionary<string, JsonElement> Extra { get; } = [];
        public bool Flag(string key, bool fallback) => fallback;
    }

    [Fact]
    public async Task List_gives_the_folders_wallpapers_and_the_live_ones_with_the_current_marked()
    {
        KitApp.Start(Path.Combine(Path.GetTempPath(), "bridge-walls-" + Guid.NewGuid().ToString("N")), "Bridge.Tests");
        Directory.CreateDirectory(Paths.WallpaperFolder);
        // Mixed-case extensions, a video, a text file and a webp; the text file is expected to be
        // left out of the list.
        foreach (var name in new[] { "b.JPG", "a.mp4", "notes.txt", "c.webp" }) File.WriteAllText(Path.Combine(Paths.WallpaperFolder, name), "x");
        var current = Path.Combine(Paths.WallpaperFolder, "b.JPG");
        var missing = new List<string>();
        // The fake throws for .webp and otherwise returns a marker naming the file.
        Wallpapers.Thumb = f => f.EndsWith(".webp") ? throw new IOException() : Task.FromResult("data:" + Path.GetFileName(f));
        var walls = new Wallpapers(() => new Prefs(current), (_, _) => { });
        walls.MissingThumbs += w => missing.Add(w.Key);

        var list = (WallpaperList)await walls.List(current);

        var files = list.Items.Where(i => i.Kind != "live").ToList();
        // Names drop the extension and are sorted, with .mp4 counted as video and .JPG and .webp
        // as picture.
        Assert.Equal(["a", "b", "c"], files.Select(i => i.Name));
        Assert.Equal(["video", "picture", "picture"], files.Select(i => i.Kind));
        Assert.Equal(current, Assert.Single(list.Items, i => i.Current).Path);
        var live = list.Items.Where(i => i.Kind == "live").Select(i => i.Path).ToList();
        Assert.Contains(LiveWallpapers.Default, live);
        Assert.Equal(live, missing);                              // none has its picture yet
        Assert.Equal(["data:a.mp4", "data:b.JPG", null], files.Select(i => i.Picture));   // one Windows can't decode has none
        // Every entry must equal its own lower-cased, single-dot form.
        Assert.All(Wallpapers.Kinds, k => Assert.Equal("." + k.TrimStart('.').ToLowerInvariant(), k));
        Assert.Contains(".webm", Wallpapers.Kinds);
        Directory.Delete(Paths.WallpaperFolder, true);
    }

    [Fact]
    public void Pattern_keys_name_a_known_pattern_two_hex_colours_and_a_size_kept_in_range()
    {
        // " Dots " is trimmed and lower-cased, #ABC expands to aabbcc, and 200 is clamped to 96.
        var key = LiveWallpapers.Pattern(" Dots ", "#ABC", "#102030", 200);
        Assert.Equal("live:dots:aabbcc:102030:96", key);
        Assert.True(LiveWallpapers.Is(key));
        // 3 is raised to 8, and a colour given without # is accepted.
        Assert.Equal("live:grid:aabbcc:102030:8", LiveWallpapers.Pattern("grid", "aabbcc", "#102030", 3));
        Assert.Null(LiveWallpapers.Pattern("plasma", "#abc", "#def", 32));
        Assert.Null(LiveWallpapers.Pattern("dots", "red", "#def", 32));
        Assert.Null(LiveWallpapers.Pattern("dots", "#abcd", "#def", 32));
        Assert.False(LiveWallpapers.Is("live:plasma"));
        // Is accepts only the lower-case form that Pattern makes.
        Assert.False(LiveWallpapers.Is("live:dots:AABBCC:102030:32"));
        Assert.False(LiveWallpapers.Is(null));
        Assert.False(LiveWallpapers.Is(Path.Combine(Path.GetTempPath(), "x.jpg")));
        Assert.Equal(key, WallpaperLayer.Pick(new Prefs(key)));
        // A file path that doesn't exist falls back to the default live wallpaper.
        Assert.Equal(LiveWallpapers.Default, WallpaperLayer.Pick(new Prefs(Path.Combine(Path.GetTempPath(), "gone.jpg"))));
    }

    [Fact]
    public void The_schedule_goes_to_the_next_file_by_name_or_to_another_at_random()
    {
        string[] files = ["a", "b", "c"];
        // After a comes b, after c it wraps to a, and a value not in the list starts from the
        // first file.
        Assert.Equal("b", Wallpapers.Next(files, "a", false, new Random(1)));
        Assert.Equal("a", Wallpapers.Next(files, "c", false, new Random(1)));
        Assert.Equal("a", Wallpapers.Next(files, "live:dots", false, new Random(1)));
        // Random mode must not repeat the current file; with only one file there is none to pick,
        // so the result is null.
        Assert.NotEqual("b", Wallpapers.Next(files, "b", true, new Random(7)));
        Assert.Null(Wallpapers.Next(["a"], "a", true, new Random(1)));
    }

    [Fact]
    public void A_video_that_keeps_failing_is_given_up_until_its_tries_age_out()
    {
        var tries = new List<long>();
        Assert.False(App.VideoGiveUp(tries, 0));
        Assert.False(App.VideoGiveUp(tries, 1000));
        Assert.False(App.VideoGiveUp(tries, 2000));
        // The fourth failure within the window gives up.
        Assert.True(App.VideoGiveUp(tries, 3000));
        Assert.True(App.VideoGiveUp(tries, 4000));
        Assert.Equal(4, tries.Count);                             // the giving up is counted once
        Assert.False(App.VideoGiveUp(tries, 125_000));            // two minutes on, the old tries are gone
    }

    [Fact]
    public void A_rows_brightness_is_the_picture_under_it_dimmed_blurred_and_seen_through_the_fill()
    {
        var bgra = new byte[4 * 2 * 4];                           // 4 × 2 pixels, black on the left, white on the right
        // i / 4 % 4 is the pixel's column, so columns 2 and 3 get 255 in every channel and columns
        // 0 and 1 get 0.
        for (var i = 0; i < bgra.Length; i += 4) bgra[i] = bgra[i + 1] = bgra[i + 2] = bgra[i + 3] = (byte)(i / 4 % 4 >= 2 ? 255 : 0);
        var map = LumaMap.Of(new Pixels(4, 2, bgra), Placement.Cover);
        var fill = new Vector4(0, 0, 0, 0.5f);
        InkRow right = new("r", 100, 0, 100, 50), left = new("l", 0, 0, 100, 50);

        // White under a half-opaque black fill reads 0.5 in each of the four samples.
        Assert.Equal([0.5f, 0.5f, 0.5f, 0.5f], GpuLuma.Row(null, map, right, 200, 100, 1, 0, 0, fill));
        Assert.Equal([0f, 0f, 0f, 0f], GpuLuma.Row(null, map, left, 200, 100, 1, 0, 0, fill));
        // With no fill and 0.5 in the dim slot, the value is 0.5 to the power 2.2, rounded to
        // three places.
        Assert.Equal(MathF.Round(MathF.Pow(0.5f, 2.2f), 3), GpuLuma.Row(null, map, right, 200, 100, 1, 0, 0.5f, Vector4.Zero)[3]);
        Assert.True(GpuLuma.Row(null, map, right, 200, 100, 1, 20, 0, fill)[0] < 0.5f);      // the blur takes in the black beside it
        // A map in the first slot is used over the second: the left row stays at 0 even though the
        // second picture is all white.
        Assert.Equal([0f, 0f, 0f, 0f], GpuLuma.Row(map, LumaMap.Of(new Pixels(1, 1, [255, 255, 255, 255]), Placement.Cover), left, 200, 100, 1, 0, 0, fill));
    }
}
