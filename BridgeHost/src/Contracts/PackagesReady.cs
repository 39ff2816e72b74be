using System.Text.Json.Serialization;
namespace Bridge.Host.Contracts;

/// <summary>The packages that are ready.</summary>
public sealed class PackagesReady
{
    /// <summary>
    /// Starts empty rather than null, so an absent "packages" key means none ready.
    /// </summary>
    [JsonPropertyName("packages")] public List<PackageReady> Packages { get; set; } = new();
}
