using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json.Serialization;
using Bridge.Kit.Storage;

namespace Bridge.Kit.Packages;

/// <summary>
/// Asks an app to do something with a thing ("open" this file, "share" this link): the usable
/// installed apps whose manifest lists the intent are the choices, and the one chosen is started
/// with "--intent &lt;name&gt; --kind &lt;kind&gt; --value &lt;value&gt;" on its command line. A choice the user
/// asks to keep is kept in Paths.Root\intents.json and used from then on without asking.
/// </summary>
public static class Intents
{
    static string Kept => Path.Combine(Paths.Root, "intents.json");

    /// <summary>Null once an app was started with it, else why not.</summary>
    public static async Task<string?> Run(string intent, What what, Func<Resolution, Task<(InstalledPackage, bool)?>> choose)
    {
        var choices = PackageList.All()
            .Where(p => p.Usable && p.Manifest.Exe != null && p.Manifest.Intents?.Contains(intent) == true)
            .ToList();
        if (choices.Count == 0) return "No app here can do that.";
        var kept = AtomicFile.Read<Dictionary<string, string>>(Kept);
        var chosen = choices.FirstOrDefault(p => kept.GetValueOrDefault(intent) == p.Id);
        if (chosen == null)
        {
            if (await choose(new Resolution { Choices = choices }) is not { } pick) return "No app was chosen.";
            chosen = pick.Item1;
            if (pick.Item2)
            {
                kept[intent] = chosen.Id;
                AtomicFile.Write(Kept, kept);
            }
        }
        try
        {
            Process.Start(chosen.Program("--intent", intent, "--kind", what?.Kind ?? "", "--value", what?.Value ?? ""))?.Dispose();
            return null;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            Log.Warn($"intents: {chosen.Id} didn't start: {ex.Message}");
            return chosen.Name + " didn't open. Try again.";
        }
    }

    /// <summary>The intent a program was started with ("--intent &lt;name&gt; [--kind &lt;kind&gt;] [--value &lt;value&gt;]"), or null.</summary>
    public static (string Intent, What What)? FromArgs(IReadOnlyList<string> args)
    {
        string? After(string name)
        {
            var at = args.ToList().IndexOf(name);
            return at >= 0 && at + 1 < args.Count ? args[at + 1] : null;
        }
        return After("--intent") is { Length: > 0 } intent
            ? (intent, new What { Kind = After("--kind") ?? "", Value = After("--value") ?? "" })
            : null;
    }

    /// <summary>The apps that can take an intent, for the user to choose among.</summary>
    public class Resolution
    {
        public IReadOnlyList<InstalledPackage> Choices { get; set; } = [];
    }

    /// <summary>What an intent is about: its value (a path, a link, a text) and what kind of thing that is.</summary>
    public class What
    {
        [JsonPropertyName("value")] public string Value { get; set; } = "";
        [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    }
}
