namespace Bridge.Kit.Input;

/// <summary>
/// The named signals (events in this sign-in's Local\ namespace) between Bridge and the dock add-on: the dock waits on
/// its own to show itself, and Bridge holds its own while it runs, so the add-on knows to leave the Windows key to it.
/// </summary>
public static class WinKeySignals
{
    const string Dock = @"Local\Bridge.Dock.Show", Running = @"Local\Bridge.Running";

    /// <summary>Tells the dock add-on to show itself; false when it isn't there to answer.</summary>
    public static bool TellDock()
    {
        if (!EventWaitHandle.TryOpenExisting(Dock, out var dock)) return false;
        using (dock) return dock.Set();
    }

    /// <summary>Bridge's own signal, held (and set) for as long as the caller keeps it.</summary>
    public static EventWaitHandle Bridge() => new(true, EventResetMode.ManualReset, Running);
}
