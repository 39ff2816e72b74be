namespace Bridge.Host;

/// <summary>The command-line options of a normal launch.</summary>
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

    public static Options Parse(string[] args) => throw new NotImplementedException();
}
