namespace Bridge.Kit.Packages;

/// <summary>What this Kit is and where its add-ons' feeds live.</summary>
public static class KitInfo
{
    /// <summary>
    /// The one feed address of an add-on id, beside the Store's catalog. An id the catalog keeps
    /// is at most 48 characters, so the address stays under 100.
    /// </summary>
    public static string Feed(string packageId) => $"https://catalog.example/api/feeds/{packageId}.json";
}
