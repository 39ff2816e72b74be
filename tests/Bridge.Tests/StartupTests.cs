/*
 * Tests the start-up helpers that take plain values: option parsing, taking a link out of the
 * arguments, display refusals, screensaver minutes and frame statistics.
 */
using System.Text.Json;
using Bridge.Host;
using Bridge.Host.Desktop;
using Bridge.Kit.Composition;

namespace Bridge.Tests;

public class StartupTests
{
    [Fact]
    public void ParseReadsTheOptionsAndIgnoresTheRest()
    {
        // Unknown options are skipped, a repeated --package-folder adds to the list, and the final
        // --wallpaper has no value to take.
        var o = Options.Parse(["--bridge-mode", "--display", "fullscreen", "--size", "1280x800", "--package-folder", @"C:\a",
            "--unknown", "--package-folder", @"C:\b", "--demo", "glass", "--perf-test", "--wallpaper"]);
        Assert.True(o.BridgeMode && o.PerfTest);
        Assert.False(o.Return || o.Test || o.AskPackages);
        Assert.Equal("fullscreen", o.Display);
        Assert.Equal((1280, 800), o.Size);
        Assert.Equal([@"C:\a", @"C:\b"], o.PackageFolders);
        Assert.Equal("glass", o.Demo);
        Assert.Null(o.Wallpaper);                                   // an option at the end without its value
        Assert.Null(o.Mode);
    }

    /// <summary>
    /// A missing height, a zero width and text with no x all give no size.
    /// </summary>
    [Theory]
    [InlineData("12x")]
    [InlineData("0x600")]
    [InlineData("big")]
    public void ABadSizeIsNone(string size) => Assert.Null(Options.Parse(["--size", size]).Size);

    [Fact]
    public void AnOptionWithoutItsValueLeavesTheNextOptionAlone() =>
        Assert.True(Options.Parse(["--mode", "--test"]) is { Mode: null, Test: true });

    [Fact]
    public void ReturnGoesBackIntoBridgeMode() => Assert.True(Options.Parse(["--return"]) is { BridgeMode: true, Return: true });

    /// <summary>
    /// Only an http or https link that isn't an option's value is taken out; ftp links and bare
    /// file names stay in the arguments.
    /// </summary>
    [Theory]
    [InlineData("--test https://example.com/a?b=1 --mode dark", "https://example.com/a?b=1", "--test --mode dark")]
    [InlineData("--wallpaper https://example.com/w.jpg --test", null, "--wallpaper https://example.com/w.jpg --test")]
    [InlineData("--demo x http://example.com", "http://example.com", "--demo x")]
    [InlineData("--test ftp://example.com notes.txt", null, "--test ftp://example.com notes.txt")]
    public void SplitTakesOutTheLinkButNotAnOptionsValue(string line, string? link, string rest)
    {
        var (found, args) = Links.Split(line.Split(' '));
        Assert.Equal(link, found);
        Assert.Equal(rest, string.Join(' ', args));
    }

    [Fact]
    public void DisplayRefusal()
    {
        Assert.Null(App.DisplayRefusal("windowed", desktopNow: false));
        Assert.Null(App.DisplayRefusal("fullscreen", desktopNow: false));
        Assert.Contains("Bridge is your desktop now", App.DisplayRefusal("windowed", desktopNow: true));
        Assert.Contains("Bridge Mode is switched on", App.DisplayRefusal("bridge", desktopNow: false));
    }

    /// <summary>
    /// Without the add-on the answer is 0; with it the string "10" gives 10, while "7", the bare
    /// number 30 and no setting all give 5.
    /// </summary>
    [Theory]
    [InlineData(false, "\"10\"", 0)]
    [InlineData(true, "\"10\"", 10)]
    [InlineData(true, "\"7\"", 5)]
    [InlineData(true, "30", 5)]
    [InlineData(true, null, 5)]
    public void ScreensaverMinutes(bool addOn, string? after, int minutes) =>
        Assert.Equal(minutes, App.ScreensaverMinutes(addOn, after is null ? null : JsonDocument.Parse(after).RootElement));

    [Fact]
    public void FrameStatsOfASecond()
    {
        // 120 gaps over 2 seconds give 60 fps; the single gap of 50 is the max, but as one gap in
        // 120 it leaves the 99th percentile at 16.7.
        var s = FrameMeter.Stats([.. Enumerable.Repeat(16.7, 119), 50], 2, 60);
        Assert.Equal((60, 60, 16.7, 50), (s.Fps, s.RefreshHz, s.P99GapMs, s.MaxGapMs));
        // An empty list gives zero gaps rather than failing.
        Assert.Equal((0, 0), (FrameMeter.Stats([], 1, 60).P99GapMs, FrameMeter.Stats([], 1, 60).MaxGapMs));
    }
}
