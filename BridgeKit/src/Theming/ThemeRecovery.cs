using System.Text.Json;
using System.Text.Json.Serialization;
using Bridge.Kit.Storage;

namespace Bridge.Kit.Theming;

/// <summary>
/// A theme switch waits for the user to keep it; one left unanswered goes back to the state before it, so a
/// theme that leaves Bridge unusable can't stay. The state before is kept in the folder's recovery.json.
/// </summary>
public static class ThemeRecovery
{
    private static readonly object Gate = new();
    private static Timer? _timer;

    public static TimeSpan Unanswered { get; } = TimeSpan.FromSeconds(15);

    /// <summary>The switch waiting for an answer, or null. One past its window is reverted here.</summary>
    public static ThemeWaiting? Waiting(string folder)
    {
        lock (Gate)
        {
            if (Read(folder) is not { } pending) return null;
            if (DateTime.UtcNow - pending.At < Unanswered) return new ThemeWaiting { At = pending.At };
            Revert(folder);
            return null;
        }
    }

    /// <summary>Keeps the state before a switch, and goes back to it once the window passes unanswered. While an
    /// earlier switch still waits, its state before is the one kept.</summary>
    public static void Remember(string folder)
    {
        lock (Gate)
        {
            var before = Read(folder)?.Before ?? ThemeStore.ReadState(folder);
            ThemeStore.Write(File(folder), JsonSerializer.Serialize(new Pending(DateTime.UtcNow, before), AtomicFile.Json));
            _timer?.Dispose();
            _timer = new Timer(_ =>
            {
                try { Waiting(folder); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Warn("themes: an unanswered theme couldn't go back: " + ex.Message); }
            }, null, Unanswered + TimeSpan.FromMilliseconds(250), Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>The user keeps the switch: nothing waits any more.</summary>
    public static void Keep(string folder)
    {
        lock (Gate) Forget(folder);
    }

    /// <summary>Puts the look and theme from before the switch back; keep-layout stays as it is now.</summary>
    public static void Revert(string folder)
    {
        lock (Gate)
        {
            if (Read(folder) is not { } pending) return;
            ThemeStore.Update(folder, s => s with { Look = pending.Before.Look, Theme = pending.Before.Theme });
            Forget(folder);
        }
    }

    private static void Forget(string folder)
    {
        _timer?.Dispose();
        _timer = null;
        System.IO.File.Delete(File(folder));
    }

    private static Pending? Read(string folder)
    {
        try { return ThemeStore.Json(File(folder))?.Deserialize<Pending>(AtomicFile.Json) is { Before: not null } p ? p : null; }
        catch (JsonException) { return null; }
    }

    private static string File(string folder) => Path.Combine(folder, "recovery.json");

    private sealed record Pending(
        [property: JsonPropertyName("at")] DateTime At,
        [property: JsonPropertyName("before")] ThemeState Before);
}

/// <summary>A theme switch waiting for an answer since <see cref="At"/> (UTC).</summary>
public class ThemeWaiting
{
    public DateTime At { get; set; }
}
