using System.Text.Json;
using Bridge.Kit.Storage;

namespace Bridge.Host.Storage;

/// <summary>State Bridge keeps between runs — the window, each window area's size.</summary>
internal sealed class State
{
    public WindowPlacement? Window { get; set; }
    /// <summary>
    /// Each area's value stays raw JSON under the area's name and is written back as it was read.
    /// </summary>
    public Dictionary<string, JsonElement> Areas { get; set; } = new();

    public static State Load() => AtomicFile.Read<State>(Paths.State);
    public void Save() => AtomicFile.Write(Paths.State, this);
}
