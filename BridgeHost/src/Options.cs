namespace Bridge.Host;

/// <summary>The command-line options of a normal launch (README lists them); anything else is ignored.</summary>
internal sealed record Options
{
    public bool BridgeMode { get; init; }
    public bool Return { get; init; }
    public bool Test { get; init; }
    public bool PerfTest { get; init; }
    public bool AskPackages { get; init; }
    public string? Mode { get; init; }
    public string? Display { get; init; }
    public string? Demo { get; init; }
    public string? Wallpaper { get; init; }
    public (int, int)? Size { get; init; }
    public IReadOnlyList<string>? PackageFolders { get; init; }

    /// <summary>The options followed by a value.</summary>
    internal static readonly string[] Valued = ["--mode", "--display", "--size", "--wallpaper", "--package-folder", "--demo"];

    /// <summary>The value after args[i] when args[i] is an option that takes one and a value follows.</summary>
    internal static string? ValueAfter(string[] args, int i) =>
        Valued.Contains(args[i]) && i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[i + 1] : null;

    public static Options Parse(string[] args)
    {
        var o = new Options();
        for (var i = 0; i < args.Length; i++)
        {
            var name = args[i];
            var value = ValueAfter(args, i);
            if (value is not null) i++;
            o = name switch
            {
                "--bridge-mode" => o with { BridgeMode = true },
                "--return" => o with { BridgeMode = true, Return = true },
                "--test" => o with { Test = true },
                "--perf-test" => o with { PerfTest = true },
                "--ask-packages" => o with { AskPackages = true },
                "--mode" when value is not null => o with { Mode = value },
                "--display" when value is not null => o with { Display = value },
                "--demo" when value is not null => o with { Demo = value },
                "--wallpaper" when value is not null => o with { Wallpaper = value },
                "--size" when value is not null => o with { Size = SizeOf(value) },
                "--package-folder" when value is not null => o with { PackageFolders = [.. o.PackageFolders ?? [], value] },
                _ => o,
            };
        }
        return o;
    }

    /// <summary>"1280x800" as (1280, 800); null unless both are positive whole numbers.</summary>
    static (int, int)? SizeOf(string text) =>
        text.Split('x', 'X') is [var w, var h] && int.TryParse(w, out var width) && int.TryParse(h, out var height)
        && width > 0 && height > 0 ? (width, height) : null;
}
