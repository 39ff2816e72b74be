using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;

namespace Bridge.Store;

/// <summary>
/// The catalog's shelf: where it lives, and what an entry in it is. It's
/// fetched with a 15s timeout, a redirect is refused (the address is fixed),
/// and what comes back is *data*: every value read out is a string this Store
/// renders, compares, or checks against its own addresses.
///
/// A body that doesn't read right makes <c>null</c>, not a crash: the screen
/// falls back to whatever this Store carries in itself
/// (<c>catalog.json</c>, next to the binary), so a catalog that's away is
/// never a broken Store, just its own shelf for a moment.
/// </summary>
internal sealed record Entry(
    string Id, string Name, string ShortName, string Kind, string Publisher, string Key,
    string? Icon, string? Summary, string? Description, IReadOnlyList<(string? Icon, string Text)> Adds,
    IReadOnlyList<string> Permissions, string Feed, bool Mobile, bool Featured, string? Needs)
{
    /// <summary>
    /// An entry counts as the platform's own only when its key is exactly this signing key; Parse
    /// already drops every entry signed by any other key.
    /// </summary>
    public bool ByBridge => Key == "ed25519:a4adcc483c086621a24d4bc04e016cfbbbed94ad352b328081741d7bfcf6138d";
}

internal static class Catalog
{
    /// <summary>
    /// Where the catalog is published: a fixed address the Store reads.
    /// https.
    /// </summary>
    internal const string Address = "https://catalog.example/api/catalog.json";

    /// <summary>
    /// The cap is on characters in Parse and on buffered bytes in the client, so a body of up to
    /// 512 KiB (524,288) passes both.
    /// </summary>
    private const int MaxBytes = 512 * 1024;
    /// <summary>
    /// Redirects are refused, so a 3xx reply is not a success status and Fetch returns null instead
    /// of reading another address.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(15),
        MaxResponseContentBufferSize = MaxBytes,
    };
    /// <summary>
    /// Ids are lowercase words joined by single hyphens, starting with a letter: "notes-2" passes,
    /// "2notes", "a--b" and "a-" do not.
    /// </summary>
    private static readonly Regex IdForm = new("^[a-z][a-z0-9]*(-[a-z0-9]+)*$", RegexOptions.CultureInvariant);
    private static readonly Regex KeyForm = new("^ed25519:[0-9a-f]{64}$", RegexOptions.CultureInvariant);
    private static readonly Regex IconForm = new("^[a-z0-9-]{1,32}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Needs is two dot-separated numbers of one to three digits each, such as "1.4"; anything else
    /// is dropped to null, not the entry.
    /// </summary>
    private static readonly Regex NeedsForm = new("^[0-9]{1,3}[.][0-9]{1,3}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// A catalog body → its entries. The whole thing's lost when it's too
    /// big, when it isn't even JSON, when it's a version this build doesn't
    /// read, or when it has no package list; one bad entry among good ones is
    /// just that entry dropped.
    /// </summary>
    internal static (IReadOnlyList<Entry>? Entries, string? Failure) Parse(string text)
    {
        if (text.Length > MaxBytes)
        {
            return (null, "it is too big");
        }
        JsonDocument document;
        try
        {
            // Depth 8 allows root, package list, package, publisher or adds list, and a few more
            // levels; deeper nesting throws JsonException and loses the whole body.
            document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 8 });
        }
        catch (JsonException)
        {
            return (null, "it isn't JSON");
        }
        using (document)
        {
            var root = document.RootElement;
            // Only version 1 as a JSON integer is read; "1" as a string, 1.5 or a missing version
            // all reject the whole catalog.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("version", out var version)
                || version.ValueKind != JsonValueKind.Number
                || !version.TryGetInt32(out var number) || number != 1)
            {
                return (null, "it isn't a version this Store reads");
            }
            if (!root.TryGetProperty("packages", out var packages) || packages.ValueKind != JsonValueKind.Array)
            {
                return (null, "it lists no packages");
            }
            var entries = new List<Entry>();
            // At most the first 200 array items are looked at, including ones later dropped, so a
            // long list cannot stall the screen.
            foreach (var item in packages.EnumerateArray().Take(200))
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                var id = Bound(item, "id", 48);
                var name = Bound(item, "name", 48);
                var kind = Bound(item, "kind", 8);
                // Name and id are required and kind must be exactly "app" or "addon"; a missing
                // value here drops just this entry.
                if (id is null || !IdForm.IsMatch(id) || name is null || kind is not ("app" or "addon"))
                {
                    continue;
                }
                var summary = Bound(item, "summary", 120);
                // The feed a `store.install` would be pointed at must be *this
                // package's own* feed address, the app named `bridge` itself is
                // never an entry, and one per id: a duplicate in the catalog is
                // a dropped entry, not a second row.
                var feed = Bound(item, "feed", 100);
                // The duplicate check is linear over entries already kept, at most 200, so the
                // first entry with an id wins.
                if (summary is null || feed != KitInfo.Feed(id) || id == "bridge"
                    || entries.Any(e => e.Id == id))
                {
                    continue;
                }
                if (!item.TryGetProperty("publisher", out var by) || by.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                var signer = Bound(by, "name", 48);
                var key = Bound(by, "key", 80);
                // The key must match both the ed25519 form and the one first-party key; a valid
                // key from anyone else drops the entry.
                if (signer is null || key is null || !KeyForm.IsMatch(key)
                    || key != "ed25519:a4adcc483c086621a24d4bc04e016cfbbbed94ad352b328081741d7bfcf6138d")
                {
                    continue;
                }
                var icon = Bound(item, "icon", 32);
                // A bad icon name is cleared rather than dropping the entry, so the package still
                // shows without an icon.
                if (icon is not null && !IconForm.IsMatch(icon))
                {
                    icon = null;
                }
                var needs = Bound(item, "needs", 8);
                if (needs is not null && !NeedsForm.IsMatch(needs))
                {
                    needs = null;
                }
                var adds = new List<(string? Icon, string Text)>();
                if (item.TryGetProperty("adds", out var lines) && lines.ValueKind == JsonValueKind.Array)
                {
                    // Up to 8 add lines are read; a line without text is skipped, and a bad line
                    // icon becomes null.
                    foreach (var raw in lines.EnumerateArray().Take(8))
                    {
                        if (raw.ValueKind != JsonValueKind.Object)
                        {
                            continue;
                        }
                        var line = Bound(raw, "text", 80);
                        if (line is null)
                        {
                            continue;
                        }
                        var lineIcon = Bound(raw, "icon", 32);
                        adds.Add((lineIcon is not null && IconForm.IsMatch(lineIcon) ? lineIcon : null, line));
                    }
                }
                var permissions = new List<string>();
                if (item.TryGetProperty("permissions", out var asks) && asks.ValueKind == JsonValueKind.Array)
                {
                    foreach (var raw in asks.EnumerateArray().Take(32))
                    {
                        // Permissions are kept as given, one to 32 characters, with duplicates
                        // removed and first order kept; at most 32 items are looked at.
                        if (raw.ValueKind != JsonValueKind.String || raw.GetString() is not { Length: > 0 and <= 32 } p)
                        {
                            continue;
                        }
                        if (!permissions.Contains(p))
                        {
                            permissions.Add(p);
                        }
                    }
                }
                // Only a JSON true sets a flag; "true" as a string, 1 or a missing value read as
                // false.
                bool Flag(string n) => item.TryGetProperty(n, out var f) && f.ValueKind == JsonValueKind.True;
                entries.Add(new Entry(id, name, Bound(item, "shortName", 24), kind, signer, key, icon, summary,
                    Bound(item, "description", 600), adds, permissions, feed,
                    Flag("mobile"), Flag("featured"), needs));
            }
            return (entries, null);
        }
    }

    /// <summary>
    /// The catalog the Store brings with it: <c>catalog.json</c> in this
    /// app's own folder. A file that's missing or doesn't read right is its
    /// own last word: nothing left to fall back to, so nothing.
    /// </summary>
    internal static IReadOnlyList<Entry> Bundled()
    {
        try
        {
            // A parse failure is logged and turned into an empty list, so the caller always gets a
            // list, never null.
            var (entries, failure) = Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalog.json")));
            if (entries is null)
            {
                Log.Warn("store: its own catalog can't be used: " + failure);
            }
            return entries ?? Array.Empty<Entry>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("store: its own catalog can't be read: " + ex.Message);
            return Array.Empty<Entry>();
        }
    }

    /// <summary>
    /// The shelf itself, or <c>null</c> when it can't be fetched or a body
    /// came back as something this file doesn't read.
    /// </summary>
    internal static async Task<IReadOnlyList<Entry>?> Fetch()
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, Address);
            req.Headers.UserAgent.Add(new ProductInfoHeaderValue("BridgeApps", "2.0"));
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // A timeout after 15 seconds surfaces as TaskCanceledException, which the catch below
            // turns into null.
            using var res = await Http.SendAsync(req);
            if (!res.IsSuccessStatusCode)
            {
                Log.Info($"store: the catalog wasn't there ({(int)res.StatusCode})");
                return null;
            }
            var (entries, failure) = Parse(await res.Content.ReadAsStringAsync());
            if (entries is null)
            {
                Log.Warn("store: the catalog can't be used: " + failure);
            }
            return entries;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            Log.Info("store: the catalog couldn't be reached: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Returns the trimmed string value, cut to max characters; a missing, non-string, or blank
    /// value gives null. A 60-character name with max 48 keeps its first 48.
    /// </summary>
    internal static string? Bound(JsonElement from, string name, int max)
    {
        if (!from.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String
            || v.GetString()?.Trim() is not { Length: > 0 } s)
        {
            return null;
        }
        return s.Length <= max ? s : s[..max];
    }
}
