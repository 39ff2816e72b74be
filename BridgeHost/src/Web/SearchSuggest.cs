using System.Net.Http;
using System.Text.Json;
using Bridge.Host.Storage;
using Bridge.Kit.Storage;

namespace Bridge.Host.Web;

/// <summary>
/// The address-bar completion. Reads each engine's public suggest
/// endpoint: DuckDuckGo with `type=list`, Google's firefox-format and
/// Brave's JSON all return the same two-element array (the typed
/// text, the completions). Past two seconds the request gives up
/// and the list comes back empty.
/// </summary>
internal static class SearchSuggest
{
    /// <summary>
    /// One shared client; the two-second limit covers each whole request.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(2),
    };

    /// <summary>
    /// Recent answers, keyed by engine and text, until more than 64
    /// pile up and the lot is dropped.
    /// </summary>
    private static readonly Dictionary<string, List<string>> Recent = new();

    static SearchSuggest()
    {
        Http.DefaultRequestHeaders.UserAgent.ParseAdd(
            "Mozilla/5.0 (Windows NT 10.0; Win64; x64) " + AppInfo.UserAgent);
    }

    public static async Task<Contracts.SuggestList> Get(Contracts.SuggestAsk a)
    {
        var text = a.Text.Trim();
        // Blank or over-200-character input gets an empty list without a request.
        if (text.Length == 0 || text.Length > 200)
            return new Contracts.SuggestList { Items = [] };
        var q = Uri.EscapeDataString(text);
        string? url = a.Engine switch
        {
            "google" => "https://suggestqueries.google.com/complete/search?client=firefox&q=" + q,
            "brave" => "https://search.brave.com/api/suggest?q=" + q,
            "duckduckgo" => "https://duckduckgo.com/ac/?q=" + q + "&type=list",
            _ => null,
        };
        if (url is null)
            return new Contracts.SuggestList { Items = [] };
        // The newline keeps engine and text apart, so one pair's key can't collide with another's.
        var key = a.Engine + "\n" + text;
        lock (Recent)
        {
            // A hit answers without any network request.
            if (Recent.TryGetValue(key, out var rec))
                return new Contracts.SuggestList { Items = rec };
        }
        try
        {
            using var doc = JsonDocument.Parse(await Http.GetStringAsync(url));
            // The completions are the second element of a
            // two-element array ([query, [completions...]]);
            // that is the whole of the shapes.
            var items = new List<string>();
            if (doc.RootElement.ValueKind == JsonValueKind.Array
                && doc.RootElement.GetArrayLength() > 1
                && doc.RootElement[1] is { ValueKind: JsonValueKind.Array } list)
            {
                foreach (var s in list.EnumerateArray())
                {
                    if (s.ValueKind != JsonValueKind.String)
                        continue;
                    var v = s.GetString();
                    // Duplicates differing only in case are skipped, keeping the first spelling
                    // seen; empty strings are dropped.
                    if (v is { Length: > 0 }
                        && !items.Contains(v, StringComparer.OrdinalIgnoreCase))
                        items.Add(v);
                }
            }
            // The cap applies after de-duplication, so up to six distinct completions survive.
            items = [.. items.Take(6)];
            lock (Recent)
            {
                // Rather than evicting single entries, the whole cache is dropped once it passes
                // 64, so it holds at most 65 answers and nothing expires by age.
                if (Recent.Count > 64) Recent.Clear();
                Recent[key] = items;
            }
            return new Contracts.SuggestList { Items = items };
        }
        catch (Exception ex)
        {
            // Timeouts, network errors and unparsable replies all yield an empty list, and nothing
            // is cached, so the next keystroke tries again.
            Log.Warn("search suggest (" + a.Engine + "): " + ex.Message);
            return new Contracts.SuggestList { Items = [] };
        }
    }
}
