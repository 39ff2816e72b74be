using System.Text.Json;
using Bridge.Kit.Ipc;
using Bridge.Kit.Storage;

namespace Bridge.Kit.Packages;

/// <summary>
/// The settings of an add-on without a program, which Bridge keeps for it: one JSON object per
/// add-on in Paths.Root\packages\&lt;id&gt;.json, a value per key.
/// </summary>
public class PackageStore
{
    const int MaxValue = 64 * 1024;
    static readonly object Gate = new();
    readonly string _path;

    PackageStore(string path) => _path = path;

    public static PackageStore For(string packageId) => new(Path.Combine(Paths.Root, "packages", packageId + ".json"));

    /// <summary>The value kept under key, or null.</summary>
    public JsonElement? Setting(string key) => Values().TryGetValue(key, out var value) ? value : null;

    /// <summary>Every setting as one JSON object's text.</summary>
    public string AllSettings() => JsonSerializer.Serialize(Values());

    /// <summary>Keeps a value given as JSON text; throws Plain for one that isn't JSON or is too big.</summary>
    public void SetSetting(string key, string json)
    {
        if (json.Length > MaxValue) throw new Plain("That value is too big to keep.");
        JsonElement value;
        try { value = JsonSerializer.Deserialize<JsonElement>(json); }
        catch (JsonException) { throw new Plain("That value can't be kept."); }
        lock (Gate)
        {
            var values = Values();
            values[key] = value;
            AtomicFile.Write(_path, values);
        }
    }

    Dictionary<string, JsonElement> Values()
    {
        lock (Gate) return AtomicFile.Read<Dictionary<string, JsonElement>>(_path);
    }
}
