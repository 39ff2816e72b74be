namespace Bridge.Host.Web.Shields;

internal sealed class NetFilter
{
    public required string Raw;
    public string Pattern = "";
    public bool HostAnchor;   // ||
    public bool StartAnchor;  // |
    public bool EndAnchor;    // trailing |
    public bool Exception;    // @@
    public bool Important;
    public System.Text.RegularExpressions.Regex? Re;
    public ReqType Types = ReqType.All;
    public int Party;         // 0 any, 1 from `third-party`, 2 from `first-party`
    public string[]? IncDomains;
    public string[]? ExcDomains;
}

/// <summary>
/// Network request filters parsed from ABP / uBO lists.
/// </summary>
internal sealed class NetworkEngine
{
    private readonly List<NetFilter> _filters = new();

    /// <summary>Hosts named by `$generichide` exception rules.</summary>
    public readonly List<string> GenericHideHosts = new();

    /// <summary>Filter options this engine cannot apply correctly. A filter using
    /// any of them is skipped rather than matched wrongly.</summary>
    static readonly HashSet<string> Unsupported = new()
    {
        "csp", "removeparam", "header", "permissions", "denyallow", "method", "to",
        "redirect-rule", "replace", "urlskip", "uritransform", "urltransform", "cname",
        "popunder", "inline-script", "inline-font", "elemhide", "ehide", "specifichide",
        "shide", "genericblock", "rewrite", "webrtc", "object-subrequest",
        "strict1p", "strict3p", "ipaddress",
    };

    /// <summary>
    /// Parses the network filters of a list. `$badfilter` rules retract the
    /// filter whose full text (with the `badfilter` option removed) they match.
    /// </summary>
    public void Load(IEnumerable<string> lines)
    {
        var badfiltered = new HashSet<string>();
        var input = new List<NetFilter>();

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            // Lines starting with '[' are list headers such as "[Adblock Plus 2.0]", not filters.
            if (line.Length == 0 || line[0] == '!' || line[0] == '[') continue; // `[Adblock Plus 2.0]` header
            // Any cosmetic or script-injection marker anywhere in the line sends it to the
            // cosmetic side, even if it also looks like a network rule.
            if (line.Contains("##") || line.Contains("#@#") || line.Contains("#?#") || line.Contains("#$#") || line.Contains("#%#")) continue;
            // The three patterns cover badfilter as the only, first or a later option; the
            // rewritten text must equal the target rule's raw text, e.g.
            // "||a.com^$script,badfilter" retracts "||a.com^$script".
            if (line.EndsWith("$badfilter") || line.Contains("$badfilter,") || line.Contains(",badfilter"))
            { badfiltered.Add(line.Replace(",badfilter", "").Replace("$badfilter,", "$").Replace("$badfilter", "")); continue; }
            var f = Parse(line);
            if (f is null) { Skipped++; continue; }
            input.Add(f);
        }
        // Retraction runs after every line is read, so a badfilter line retracts its target
        // whether it appears before or after it.
        foreach (var f in input)
        {
            // The comparison is exact and case-sensitive, so a retracted rule written with
            // different option order or spacing is still kept.
            if (badfiltered.Contains(f.Raw)) continue;
            _filters.Add(f);
            Count++;
        }
    }

    public IEnumerable<NetFilter> All => _filters;

    NetFilter? Parse(string line)
    {
        var f = new NetFilter { Raw = line };
        string body = line;
        if (body.StartsWith("@@")) { f.Exception = true; body = body[2..]; }

        // For a /regex/ body the option separator is looked for only after the closing slash, so a
        // '$' inside the regex is not taken as the start of options.
        int opt = body.StartsWith('/') && body.LastIndexOf('/') > 0
            ? body.IndexOf('$', body.LastIndexOf('/')) : body.LastIndexOf('$');
        bool generichide = false;
        if (opt >= 0)
        {
            var opts = body[(opt + 1)..];
            body = body[..opt];
            ReqType incType = ReqType.None, excType = ReqType.None;
            foreach (var o in opts.Split(','))
            {
                var lowered = o.Trim().ToLowerInvariant();
                bool neg = lowered.StartsWith('~');
                var name = neg ? lowered[1..] : lowered;
                var value = "";
                var eq = name.IndexOf('=');
                if (eq >= 0) { value = name[(eq + 1)..]; name = name[..eq]; }
                // Any one unsupported option rejects the whole filter, even if its other options
                // would be understood.
                if (Unsupported.Contains(name)) return null; // not silently wrong
                var t = name switch
                {
                    "script" => ReqType.Script, "image" => ReqType.Image,
                    "stylesheet" or "css" => ReqType.Stylesheet, "xhr" or "xmlhttprequest" => ReqType.Xhr,
                    "frame" or "subdocument" => ReqType.Subdocument, "media" => ReqType.Media,
                    "font" => ReqType.Font, "websocket" => ReqType.WebSocket,
                    "beacon" or "ping" => ReqType.Ping, "object" or "other" => ReqType.Other,
                    "doc" or "document" => ReqType.Document,
                    "all" => ReqType.Script | ReqType.Image | ReqType.Stylesheet | ReqType.Xhr | ReqType.Subdocument
                        | ReqType.Media | ReqType.Font | ReqType.WebSocket | ReqType.Ping | ReqType.Other | ReqType.Document,
                    _ => ReqType.None,
                };
                // A type option with '~' removes that type; without '~' it adds to the allowed
                // set.
                if (t != ReqType.None) { if (neg) excType |= t; else incType |= t; continue; }
                switch (name)
                {
                    // Accepted without effect on the filter.
                    case "redirect" or "popup" or "match-case" or "_": break;
                    case "third-party" or "3p": f.Party = neg ? 2 : 1; break;
                    case "first-party" or "1p": f.Party = neg ? 1 : 2; break;
                    case "domain" or "from":
                        var ds = value.Split('|');
                        // Domains are split on '|' and keep their case; an empty list becomes null
                        // so null always means "no restriction".
                        f.IncDomains = ds.Where(d => !d.StartsWith('~')).ToArray() is { Length: > 0 } i ? i : null;
                        f.ExcDomains = ds.Where(d => d.StartsWith('~')).Select(d => d[1..]).ToArray() is { Length: > 0 } c ? c : null;
                        break;
                    case "important": f.Important = true; break;
                    case "generichide" or "ghide":
                        // Recorded as a host asking for no generic cosmetics, not as a filter.
                        generichide = true;
                        break;
                    default: return null;
                }
            }
            // `$popup` is not a request type; without an explicit type the rule
            // would match every request, so it is dropped.
            if (opts.Contains("popup") && incType == ReqType.None) return null;
            if (incType != ReqType.None) f.Types = incType;
            // With only negated types the base is All, e.g. "~image" gives All minus Image; with
            // both, included minus excluded.
            if (excType != ReqType.None)
                f.Types = (incType != ReqType.None ? incType : ReqType.All) & ~excType;
        }

        if (generichide)
        {
            // Only exceptions carry the flag (uBO's `generichide` is meaningless on a
            // block rule).
            if (f.Exception) GenericHideHosts.Add(body.TrimStart('|').TrimEnd('^', '/'));
            return null;
        }

        // `/regex/` form used by a handful of filters.
        if (body.Length > 2 && body.StartsWith('/') && body.EndsWith('/'))
        {
            // An invalid regex drops the filter rather than failing the whole load.
            try { f.Re = new System.Text.RegularExpressions.Regex(body[1..^1],
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant); }
            catch { return null; }
            return f;
        }

        if (body.StartsWith("||")) { f.HostAnchor = true; body = body[2..]; }
        else if (body.StartsWith('|')) { f.StartAnchor = true; body = body[1..]; }
        // Anchors are removed from the pattern before lowering, so Pattern never holds them and
        // the flags carry their meaning.
        if (body.EndsWith('|')) { f.EndAnchor = true; body = body[..^1]; }
        f.Pattern = body.ToLowerInvariant();
        // An empty or match-everything pattern is kept only when scoped to
        // domains or when it is an exception.
        if (f.Pattern.Length == 0 || f.Pattern == "*")
        {
            // A bare "*" block with no included domain would match every request, so it is
            // rejected; exceptions and domain-scoped rules are kept.
            if (f.IncDomains is null && !f.Exception) return null;
        }
        return f;
    }

    public int Count;
    public int Skipped;
}
