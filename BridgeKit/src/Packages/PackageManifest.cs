namespace Bridge.Kit.Packages;

/// <summary>
/// An add-on's bridge-package.json, as Manifests.Read reads it: the JSON field names are these
/// names in camelCase ("shortName", "contributes", …).
/// </summary>
public class PackageManifest
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? ShortName { get; set; }
    public string Kind { get; set; } = "";
    public string Version { get; set; } = "";
    public string Kit { get; set; } = "";
    public string? Exe { get; set; }
    public Publisher? Publisher { get; set; }
    public Updates? Updates { get; set; }
    public IReadOnlyList<string>? Permissions { get; set; }
    public IReadOnlyList<string>? Requires { get; set; }
    public Contributes? Contributes { get; set; }
    public ManifestUi? Ui { get; set; }
    public ManifestMobile? Mobile { get; set; }
    public ManifestWindow? Window { get; set; }
    /// <summary>The intents its program takes (Intents.Run starts it with one).</summary>
    public IReadOnlyList<string>? Intents { get; set; }
}

/// <summary>Who publishes the add-on; Key ("ed25519:" and 64 hex digits) checks its downloads.</summary>
public class Publisher
{
    public string? Name { get; set; }
    public string? Key { get; set; }
}

/// <summary>Where the add-on's updates are offered: the address of its feed.</summary>
public class Updates
{
    public string? Feed { get; set; }
}

/// <summary>What the add-on adds to Bridge: bar entries, panels, search groups, settings, power actions.</summary>
public class Contributes
{
    public BarItem? Tab { get; set; }
    public BarItem? Icon { get; set; }
    public BarItem? Flyout { get; set; }
    public ManifestOverlay? Overlay { get; set; }
    public List<ManifestFlyout>? Flyouts { get; set; }
    public List<ManifestSearch>? Search { get; set; }
    public List<ManifestSettings>? Settings { get; set; }
    public bool? Background { get; set; }
    public bool? Presence { get; set; }
    public List<string>? Power { get; set; }
}

public class BarItem
{
    public string? Label { get; set; }
    public string? Icon { get; set; }
    public int? Order { get; set; }
    public string? Page { get; set; }
}

public class ManifestOverlay
{
    public string? Id { get; set; }
    public string? Page { get; set; }
}

public class ManifestFlyout
{
    public string Id { get; set; } = "";
    public string? Label { get; set; }
    public string? Icon { get; set; }
    public int? Order { get; set; }
    public double? Width { get; set; }
    public string? Page { get; set; }
}

public class ManifestSearch
{
    public string Id { get; set; } = "";
    public string? Group { get; set; }
    public int? Order { get; set; }
}

public class ManifestSettings
{
    public string Id { get; set; } = "";
    public string? Label { get; set; }
    public string? Icon { get; set; }
    public int? Order { get; set; }
    public string? Page { get; set; }
    public List<ManifestSettingsRow>? Rows { get; set; }
}

public class ManifestSettingsRow
{
    public string? Kind { get; set; }
    public string? Key { get; set; }
    public string? Label { get; set; }
    public string? Detail { get; set; }
    public string? Group { get; set; }
    public double? Min { get; set; }
    public double? Max { get; set; }
    public double? Step { get; set; }
    public string? Action { get; set; }
    public string? Button { get; set; }
    public List<ManifestChoice>? Options { get; set; }
}

public class ManifestChoice
{
    public string? Value { get; set; }
    public string? Label { get; set; }
}

public class ManifestUi
{
    /// <summary>The add-on's main page, relative to its folder; its other pages sit beside it.</summary>
    public string Page { get; set; } = "ui/index.html";
}

public class ManifestMobile
{
    public bool Enabled { get; set; }
    public string? Entry { get; set; }
    public bool? Offline { get; set; }
}

public class ManifestWindow
{
    public string? Kind { get; set; }
}
