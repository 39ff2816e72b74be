namespace Bridge.Host.Storage;

/// Identity of this build: name, version, where user data lives.
/// Set <see cref="Dev"/> to build Bridge (dev) — a separate instance with its own data folder,
/// mutex and window class, so it runs side by side with the installed app.
internal static class AppInfo
{
    internal static string Short(Version v) => v.Major < 2 ? v.ToString(v.Build > 0 ? 3 : 2)
        : $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";

    public static readonly string Version = Short(typeof(AppInfo).Assembly.GetName().Version);
    /// <summary>
    /// Switching this changes the name, data folder, mutex and window class together, so both
    /// builds can run side by side.
    /// </summary>
    public static readonly bool Dev = false;
    public static readonly string Name = Dev ? "Bridge (dev)" : "Bridge";
    public static readonly string DataFolder = Dev ? "Bridge Dev" : "Bridge";
    public static readonly string Mutex = Dev ? @"Local\Bridge.Host.Dev.Instance" : @"Local\Bridge.Host.Instance";
    public static readonly string WindowClass = Dev ? "Bridge.Host.Dev" : "Bridge.Host";
    public static string UserAgent => "Bridge/" + Version;
}
