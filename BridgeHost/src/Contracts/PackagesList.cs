/*
 * Carries an on flag and a PackageInfo list that starts empty rather than null.
 */
using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class PackagesList
{
    [JsonPropertyName("on")]
    public bool On { get; set; }

    [JsonPropertyName("packages")]
    public List<PackageInfo> Packages { get; set; } = [];
}
