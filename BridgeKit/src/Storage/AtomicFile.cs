using System.Collections.Concurrent;
using System.Text.Json;

namespace Bridge.Kit.Storage;

/// <summary>Bridge's JSON files, each read whole and replaced whole.</summary>
public static class AtomicFile
{
    /// <summary>The one set of options for Bridge's files: camelCase keys, indented.</summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>The names damaged files were set aside under, for the user to be told once.</summary>
    public static ConcurrentQueue<string> SetAside { get; } = new();

    /// <summary>
    /// The file's value. A missing file is written blank; a damaged one is set aside under a new
    /// name and started over.
    /// </summary>
    public static T Read<T>(string path) where T : new()
    {
        if (File.Exists(path))
        {
            try
            {
                if (JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) is { } value) return value;
            }
            catch (JsonException ex)
            {
                var aside = $"{Path.GetFileNameWithoutExtension(path)}.damaged-{DateTime.Now:yyyyMMdd-HHmmss}{Path.GetExtension(path)}";
                File.Move(path, Path.Combine(Path.GetDirectoryName(path)!, aside), true);
                SetAside.Enqueue(aside);
                Log.Warn($"{Path.GetFileName(path)} was damaged ({ex.Message}); set aside as {aside}");
            }
        }
        var blank = new T();
        Write(path, blank);
        return blank;
    }

    /// <summary>Writes beside the file, then moves it over the old one, so it is replaced whole or not at all.</summary>
    public static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Json));
        File.Move(temp, path, true);
    }
}
