namespace Bridge.Host.Web.Shields;

/// <summary>
/// Element hiding from ABP / uBO cosmetic filters. Generic filters (`##.ad`)
/// apply on every host; site-specific ones carry their own domains and are
/// kept per host. Scriptlets (`##+js(...)`) are collected separately.
/// </summary>
internal sealed class CosmeticEngine
{
    // Generic hide selectors (`##.ad-banner`, no domain).
    readonly List<string> _generic = new();

    // Site/feature-specific hides (`site.com##.promo`). Key is the lower-cased domain.
    readonly Dictionary<string, List<string>> _specific = new();

    // Hide exceptions (`site.com#@#.selector`; no domain is stored as `*`)
    readonly Dictionary<string, HashSet<string>> _exceptions = new();


    // Scriptlets (`##+js(...)`) and their exceptions (`#@#+js(...)`).
    readonly List<(string[] Include, string[] Exclude, Scriptlet Script)> _scriptlets = new();
    /// <summary>
    /// Each entry pairs the exception's positive domains with its scriptlet; the domains are stored
    /// but ScriptletTable ignores them, so an exception cancels the scriptlet everywhere.
    /// </summary>
    readonly List<(string[] Host, Scriptlet Script)> _scriptletExceptions = new();

    // Hosts whose `generichide` rule asked to drop the generic hide stylesheet.
    public HashSet<string> GenericHideHosts = new();

    public void Load(IEnumerable<string> lines)
    {
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '!') continue;

            int idx; string mark;
            // The exception marker is searched first because "##" is never a substring of "#@#"; a
            // line holding both uses whichever marker was found by this order.
            if ((idx = line.IndexOf("#@#", StringComparison.Ordinal)) >= 0) mark = "#@#";
            else if ((idx = line.IndexOf("##", StringComparison.Ordinal)) >= 0) mark = "##";
            else continue;

            var domains = line[..idx];
            var body = line[(idx + mark.Length)..];
            // A line starting with the marker gives an empty domain part, which SplitDomains turns
            // into two empty arrays.
            var (positive, negated) = SplitDomains(domains);

            // Scriptlets are their own class: they run JS rather than hide an element.
            if (body.StartsWith("+js("))
            {
                var s = ParseScriptlet(body);
                if (s is null) { Skipped++; continue; }
                // A scriptlet rule with only negated domains, or none at all, is silently dropped
                // here without counting as skipped.
                if (mark == "#@#") _scriptletExceptions.Add((positive, s));
                else if (positive.Length > 0) _scriptlets.Add((positive, negated, s));
                continue;
            }

            // Procedural operators (`:has-text(...)`, `:-abp-contains`, `:xpath`,
            // `:upward`, `:matches-path`, `:watch-attr`, ...) are not CSS and
            // `document.querySelectorAll` throws on them, so they are skipped.
            if (body.StartsWith('^') || Procedural.Any(p => body.Contains(p, StringComparison.Ordinal)))
            { Skipped++; continue; }

            if (mark == "#@#")
            {
                // An exception with no positive domain is filed under "*", so a consumer must
                // treat that key as applying on every host.
                foreach (var d in positive.Length == 0 ? ["*"] : positive)
                {
                    if (!_exceptions.TryGetValue(d, out var set)) _exceptions[d] = set = new HashSet<string>();
                    set.Add(body);
                }
            }
            else if (positive.Length == 0 && negated.Length == 0)
            {
                _generic.Add(body);
            }
            else if (positive.Length == 0)
            {
                // Generic with exclusions (`~site##.ad`) means "everywhere except
                // these", which is what a blanket hide would do wrongly.
                Skipped++;
            }
            else
            {
                foreach (var d in positive)
                {
                    if (!_specific.TryGetValue(d, out var list)) _specific[d] = list = new List<string>();
                    list.Add(body);
                }
            }
        }
    }

    static (string[] Positive, string[] Negated) SplitDomains(string s)
    {
        // An empty domain part means "no restriction"; both arrays come back empty rather than
        // holding one empty entry.
        if (s.Length == 0) return ([], []);
        var all = s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return (
            all.Where(d => !d.StartsWith('~')).Select(d => d.ToLowerInvariant()).ToArray(),
            all.Where(d => d.StartsWith('~')).Select(d => d[1..].ToLowerInvariant()).ToArray());
    }

    /// <summary>`name, arg1, arg2` — comma separated with `\,` escaping inside args.</summary>
    static Scriptlet? ParseScriptlet(string body)
    {
        if (!body.EndsWith(')')) return null;
        // Strips the leading "+js(" (four characters) and the closing ")"; "+js(set-constant, a\,
        // b, 'x')" gives parts "set-constant", "a, b" and "'x'".
        var inner = body[4..^1];
        var parts = new List<string>();
        var cur = new System.Text.StringBuilder();
        for (int i = 0; i < inner.Length; i++)
        {
            char c = inner[i];
            // Only a backslash directly before a comma is an escape; any other backslash is kept
            // as written.
            if (c == '\\' && i + 1 < inner.Length && inner[i + 1] == ',') { cur.Append(','); i++; }
            else if (c == ',') { parts.Add(cur.ToString().Trim()); cur.Clear(); }
            else cur.Append(c);
        }
        parts.Add(cur.ToString().Trim());
        var name = parts[0];
        // "abort-on-property-read.js" and "abort-on-property-read" therefore compare equal in
        // ScriptletTable.
        if (name.EndsWith(".js")) name = name[..^3]; // uBO allows and ignores the extension
        return new Scriptlet(name, parts.Skip(1).Select(Unquote).ToArray());
    }

    /// <summary>
    /// Strips one matching pair of outer quotes; a lone quote or mismatched pair such as 'x" is
    /// returned unchanged.
    /// </summary>
    static string Unquote(string a) =>
        a.Length >= 2 && ((a[0] == '\'' && a[^1] == '\'') || (a[0] == '"' && a[^1] == '"'))
            ? a[1..^1] : a;

    /// <summary>
    /// The compiled scriptlet rules as `[[itags, etags, name, args], ...]`.
    /// Rules matched by an exception (`#@#+js(...)`) are removed, and only
    /// scriptlets the host actually implements are emitted.
    /// </summary>
    public object ScriptletTable(Func<string, bool> implemented) => _scriptlets
        .Where(r => implemented(r.Script.Name))
        .Where(r => !_scriptletExceptions.Any(e => e.Script == r.Script ||
            (e.Script.Name == r.Script.Name && e.Script.Args.SequenceEqual(r.Script.Args))))
        .Select(r => new object[] { r.Include, r.Exclude, r.Script.Name, r.Script.Args })
        .ToArray();

    /// <summary>Every scriptlet the filter lists ask for, implemented or not.</summary>
    public IEnumerable<string> ScriptletNames => _scriptlets.Select(s => s.Script.Name);

    public int GenericCount => _generic.Count;
    public int SpecificCount => _specific.Values.Sum(l => l.Count);
    public int Skipped;
    public int ScriptletCount => _scriptlets.Count;

    /// <summary>
    /// Duplicates are removed only on export, so GenericCount and SpecificCount include repeated
    /// selectors.
    /// </summary>
    public Exported Export() => new(
        _generic.Distinct().ToList(),
        _specific.ToDictionary(k => k.Key, v => v.Value.Distinct().ToList()),
        _exceptions.ToDictionary(k => k.Key, v => v.Value.ToList()),
        GenericHideHosts.ToList());

    /// <summary>
    /// Procedural operators that cannot be evaluated as CSS selectors; filters
    /// containing any of them are skipped.
    /// </summary>
    static readonly string[] Procedural =
    [
        ":has-text(", ":upward(", ":xpath(", ":matches-css", ":remove(", ":style(",
        ":-abp-", ":min-text-length(", ":watch-attr(", ":others(",
        ":matches-path(", ":matches-attr(", ":matches-prop(",
        ":remove-attr(", ":remove-class(", ":shadow("
    ];

    public record Exported(List<string> Generic,
        Dictionary<string, List<string>> Specific,
        Dictionary<string, List<string>> Exceptions,
        List<string> GenericHideHosts);
}
