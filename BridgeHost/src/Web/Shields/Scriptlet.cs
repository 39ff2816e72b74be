namespace Bridge.Host.Web.Shields;

/// <summary>
/// One scriptlet to call, by its name and arguments as the filter
/// list writes them.
/// </summary>
internal sealed record Scriptlet(string Name, string[] Args);
