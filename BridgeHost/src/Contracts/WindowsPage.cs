using System.Text.Json.Serialization;
namespace Bridge.Host.Contracts;

/// <summary>A shell settings page to open.</summary>
public sealed class WindowsPage
{
    /// <summary>
    /// Defaults to empty, so a missing "page" key yields an empty string, not null.
    /// </summary>
    [JsonPropertyName("page")] public string Page { get; set; } = "";
}
