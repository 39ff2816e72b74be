/*
 * Describes one package as JSON, mixing required scalar fields with optional nested structures.
 * Id, name, kind, version and state are strings that default to empty, and usable, shown and hasUi
 * are plain booleans that read false when absent. All other fields are nullable, so a missing key
 * leaves null, and consumers must tell a value that was not sent apart from a real one.
 */
using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class PackageInfo
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("shortName")]
    public string? ShortName { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "";

    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("state")]
    public string State { get; set; } = "";

    [JsonPropertyName("usable")]
    public bool Usable { get; set; }

    [JsonPropertyName("problem")]
    public string? Problem { get; set; }

    [JsonPropertyName("shown")]
    public bool Shown { get; set; }

    [JsonPropertyName("hasUi")]
    public bool HasUi { get; set; }

    /// <summary>
    /// Tab, icon and flyout share the PkgBarItem shape, while flyouts is a separate list of
    /// PkgFlyout entries.
    /// </summary>
    [JsonPropertyName("tab")]
    public PkgBarItem? Tab { get; set; }

    [JsonPropertyName("icon")]
    public PkgBarItem? Icon { get; set; }

    [JsonPropertyName("flyout")]
    public PkgBarItem? Flyout { get; set; }

    [JsonPropertyName("flyouts")]
    public List<PkgFlyout>? Flyouts { get; set; }

    [JsonPropertyName("search")]
    public List<PkgSearchGroup>? Search { get; set; }

    [JsonPropertyName("settings")]
    public List<PkgSettingsSection>? Settings { get; set; }

    [JsonPropertyName("overlay")]
    public PkgOverlay? Overlay { get; set; }

    /// <summary>
    /// From here on, the flags are nullable bools with three states, where null means the key was
    /// missing or explicitly null in the JSON.
    /// </summary>
    [JsonPropertyName("background")]
    public bool? Background { get; set; }

    [JsonPropertyName("presence")]
    public bool? Presence { get; set; }

    /// <summary>
    /// Power and permissions are string lists that stay null, not empty, when absent, unlike the
    /// lists in sibling contracts that start empty.
    /// </summary>
    [JsonPropertyName("power")]
    public List<string>? Power { get; set; }

    [JsonPropertyName("place")]
    public string? Place { get; set; }

    [JsonPropertyName("publisher")]
    public string? Publisher { get; set; }

    [JsonPropertyName("byBridge")]
    public bool? ByBridge { get; set; }

    [JsonPropertyName("permissions")]
    public List<string>? Permissions { get; set; }

    [JsonPropertyName("needsBridge")]
    public string? NeedsBridge { get; set; }

    [JsonPropertyName("mark")]
    public string? Mark { get; set; }

    [JsonPropertyName("update")]
    public string? Update { get; set; }

    [JsonPropertyName("installed")]
    public bool? Installed { get; set; }

    [JsonPropertyName("removable")]
    public bool? Removable { get; set; }

    [JsonPropertyName("fresh")]
    public bool? Fresh { get; set; }

    [JsonPropertyName("builtIn")]
    public bool? BuiltIn { get; set; }
}
