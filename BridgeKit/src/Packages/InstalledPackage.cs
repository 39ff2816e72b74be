using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace Bridge.Kit.Packages;

/// <summary>One installed add-on: its id, folder, version, manifest file and manifest, and why it can't be used, if it can't.</summary>
public sealed record InstalledPackage(string Id, string Folder, string Version, string ManifestPath, PackageManifest? Manifest, string? Problem)
{
    /// <summary>Usable when its manifest was read and nothing stands in the way.</summary>
    [MemberNotNullWhen(true, nameof(Manifest))]
    public bool Usable => Manifest != null && Problem == null;

    /// <summary>The manifest's name, else the id.</summary>
    public string Name => string.IsNullOrWhiteSpace(Manifest?.Name) ? Id : Manifest.Name;

    /// <summary>How its manifest's program is started: from its folder, with these arguments.</summary>
    internal ProcessStartInfo Program(params string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(Folder, Manifest!.Exe!)) { UseShellExecute = false, WorkingDirectory = Folder };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        return start;
    }
}
