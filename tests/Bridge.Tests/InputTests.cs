using Bridge.Host.Input;
using Bridge.Mode;

namespace Bridge.Tests;

public class InputTests
{
    [Fact]
    public void Pad_tells_each_button_that_changed_by_name()
    {
        // up and a held; then a still held, up let go, b and the left trigger pressed
        var changes = Pad.Changes(0x0001 | 0x1000, 0x1000 | 0x2000 | 0x10000).ToList();
        Assert.Equal([("up", false), ("b", true), ("lt", true)], changes);
    }

    [Theory]
    [InlineData("\"C:\\Program Files\\Bridge\\Bridge.exe\" --bridge-mode", true)]
    [InlineData("C:\\Program Files\\Bridge\\bridge.exe --bridge-mode", true)]
    [InlineData("C:\\Program Files\\Bridge\\Bridge.exe.old", false)]
    [InlineData("explorer.exe", false)]
    public void BridgeMode_is_on_only_when_the_shell_is_this_Bridge(string shell, bool names) =>
        Assert.Equal(names, BridgeMode.NamesBridge(shell, "C:\\Program Files\\Bridge\\Bridge.exe"));

    [Theory]
    [InlineData(true, false, 7, 60, false)]    // the user left to the desktop
    [InlineData(false, false, 8, 60, false)]   // a restarted Bridge watches now
    [InlineData(false, false, 7, 1, null)]     // a restart may still take over
    [InlineData(false, true, 7, 60, null)]     // an update runs
    [InlineData(false, false, 7, 60, true)]    // it ended and nothing took over
    public void Watchdog_puts_the_desktop_back_only_when_nothing_left_or_took_over_Bridge_Mode(bool exited, bool updating, int watched, int seconds, bool? putBack) =>
        Assert.Equal(putBack, BridgeMode.PutBack(exited, updating, watched, 7, TimeSpan.FromSeconds(seconds)));
}
