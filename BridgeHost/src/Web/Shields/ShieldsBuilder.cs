/*
 * Converts the filters held by the network and cosmetic engines into an unpacked Manifest V3
 * extension written into dir. Each network filter becomes a declarativeNetRequest rule, or is
 * skipped and counted. The rules are split into numbered JSON files, and the manifest lists those
 * files in the same order. Generic cosmetic selectors are bucketed by their first id or class
 * name, and the scriptlet source and template files are written beside them.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Bridge.Host.Web.Shields;

internal static class ShieldsBuilder
{
    /// <summary>
    /// GenericKeyed counts generic selectors bucketed by id or class, and GenericHigh counts the
    /// unbucketed rest.
    /// </summary>
    public sealed record Stats(int Rules, int Regex, int SkippedWildcardDomain, int SkippedRegex,
        int SkippedInvalid, int RuleFiles, int GenericKeyed, int GenericHigh, int SpecificHosts, int Exceptions);

    public static Stats Build(string dir, NetworkEngine net, CosmeticEngine cos, string scriptletJs, string templates)
    {
        // Wiping the directory keeps rule files from a larger earlier build from lingering, and
        // lets the later File.Copy calls, which do not overwrite, succeed.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);

        var rules = new List<object>();
        int regexCount = 0, skippedWildcard = 0, skippedInvalid = 0, skippedRegex = 0;
        int nextId = 1;

        foreach (var f in net.All)
        {
            // A domain ending in ".*" stands for any suffix and has no initiatorDomains form, so
            // the whole filter is dropped.
            if (f.IncDomains?.Any(x => x.EndsWith(".*")) == true
                || f.ExcDomains?.Any(x => x.EndsWith(".*")) == true)
            { skippedWildcard++; continue; }

            if (!Ascii(f.Pattern) || (f.Re != null && !Ascii(f.Re.ToString()))
                || (f.IncDomains != null && !f.IncDomains.All(HostOk))
                || (f.ExcDomains != null && !f.ExcDomains.All(HostOk)))
            { skippedInvalid++; continue; }

            var cond = new Dictionary<string, object>();
            if (f.Re is { } re)
            {
                string src = re.ToString();
                // At most 1000 regex rules are kept. Past that cap, and for any pattern with a
                // lookahead, a lookbehind or a backreference such as \1, the filter is skipped.
                if (regexCount >= 1000 || Regex.IsMatch(src, @"\(\?[=!<]|\\[1-9]")) { skippedRegex++; continue; }
                cond["regexFilter"] = src; regexCount++;
            }
            else
            {
                // Anchors are rebuilt as text: a host-anchored "ads.example^" becomes
                // "||ads.example^", and a start- and end-anchored "/ad.js" becomes "|/ad.js|". A
                // result of only "||" or "|" gets no urlFilter, so the rule matches every URL.
                string pat = (f.HostAnchor ? "||" : f.StartAnchor ? "|" : "")
                             + f.Pattern + (f.EndAnchor ? "|" : "");
                if (pat.Length > 0 && pat != "||" && pat != "|") cond["urlFilter"] = pat;
                // Dropping the anchor from "||*x" leaves "*x", so no wildcard directly follows the
                // host anchor.
                if (pat.StartsWith("||*")) cond["urlFilter"] = pat[2..];
            }

            // DnrTypes returns null when the filter covers every non-document type, and then no
            // resourceTypes key is written.
            var rt = DnrTypes(f.Types);
            if (rt != null) cond["resourceTypes"] = rt;
            if (f.Party == 1) cond["domainType"] = "thirdParty";
            if (f.Party == 2) cond["domainType"] = "firstParty";
            if (f.IncDomains != null) cond["initiatorDomains"] = f.IncDomains;
            if (f.ExcDomains != null) cond["excludedInitiatorDomains"] = f.ExcDomains;

            string action = "block";
            int priority = 1;
            if (f.Exception)
            {
                // An exception covering documents becomes allowAllRequests, which applies only to
                // frames, so its types are replaced by main_frame and sub_frame.
                bool doc = (f.Types & ReqType.Document) != 0;
                action = doc ? "allowAllRequests" : "allow";
                if (doc) cond["resourceTypes"] = new[] { "main_frame", "sub_frame" };
                // Plain blocks get priority 1, exceptions 2 and important blocks 3, so an
                // important block wins over an exception.
                priority = 2;
            }
            else if (f.Important) priority = 3;

            rules.Add(new { id = nextId++, priority, action = new { type = action }, condition = cond });
        }

        // Each file holds 30000 rules, so 65000 rules give rules_1.json and rules_2.json with
        // 30000 each and rules_3.json with 5000.
        var files = rules.Chunk(30000)
            .Select((c, i) => ($"rules_{i + 1}.json", c))
            .ToList();
        foreach (var (name, chunk) in files)
            File.WriteAllText(Path.Combine(dir, name), JsonSerializer.Serialize(chunk));

        var exp = cos.Export();
        var hideBy = new Dictionary<string, List<string>>();
        var classBy = new Dictionary<string, List<string>>();
        var rest = new List<string>();
        foreach (var selector in exp.Generic)
        {
            var k = Key(selector);
            if (k == null) { rest.Add(selector); continue; }
            // A '.' key files the selector under classBy, and a '#' key files it under hideBy.
            var dict = k.Value.kind == '.' ? classBy : hideBy;
            if (!dict.TryGetValue(k.Value.key, out var list)) dict[k.Value.key] = list = new List<string>();
            list.Add(selector);
        }
        File.WriteAllText(Path.Combine(dir, "cosmetic.json"),
            JsonSerializer.Serialize(new
            {
                exp.Specific,
                extGeneric = exp.Specific.Keys.Where(k => k.EndsWith(".*")).ToArray(),
                hideBy, classBy, rest,
                exceptions = exp.Exceptions, hideHosts = exp.GenericHideHosts
            }));
        File.WriteAllText(Path.Combine(dir, "scriptlets.js"), scriptletJs);
        foreach (var f in new[] { "sw.js", "cosmetic.js", "scripts.js", "control.html", "control.js" })
            File.Copy(Path.Combine(templates, f), Path.Combine(dir, f));

        // The rule_resources entries follow the order of files, so lists_1 points at rules_1.json,
        // lists_2 at rules_2.json, and so on.
        var manifest = new Dictionary<string, object?>
        {
            ["manifest_version"] = 3,
            ["name"] = ShieldsService.Name,
            // Each part of the version is a number up to 65535 with no leading zero: 1.2026.1214.930.
            ["version"] = "1." + DateTime.UtcNow.ToString("yyyy.Mdd") + "." + (DateTime.UtcNow.Hour * 100 + DateTime.UtcNow.Minute),
            ["description"] = "Bridge's built-in ad and tracker blocking.",
            ["permissions"] = new[] { "declarativeNetRequest", "scripting", "storage" },
            ["host_permissions"] = new[] { "<all_urls>" },
            ["background"] = new { service_worker = "sw.js" },
            ["declarative_net_request"] = new
            {
                rule_resources = files.Select((f, i) => new
                    { id = $"lists_{i + 1}", enabled = true, path = f.Item1 }).ToArray()
            }
        };
        File.WriteAllText(Path.Combine(dir, "manifest.json"),
            JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));

        return new Stats(rules.Count, regexCount, skippedWildcard, skippedRegex, skippedInvalid, files.Count,
            hideBy.Values.Sum(l => l.Count) + classBy.Values.Sum(l => l.Count), rest.Count,
            exp.Specific.Count, exp.Exceptions.Count);
    }

    private static bool Ascii(string s)
    {
        // Any character above 127 fails, which sends non-ASCII patterns and regexes to
        // skippedInvalid.
        foreach (char c in s) if (c > 127) return false;
        return true;
    }

    /// <summary>
    /// Only lowercase letters, digits, hyphens and dots pass, with no leading or trailing dot, so
    /// an empty name or an uppercase letter fails.
    /// </summary>
    private static bool HostOk(string d) =>
        d.Length > 0 && d.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '.')
        && !d.StartsWith('.') && !d.EndsWith('.');

    private static string[]? DnrTypes(ReqType t)
    {
        if ((t & ReqType.All) == ReqType.All && (t & ReqType.Document) == 0) return null;
        var o = new List<string>();
        if ((t & ReqType.Script) != 0) o.Add("script");
        if ((t & ReqType.Image) != 0) o.Add("image");
        if ((t & ReqType.Stylesheet) != 0) o.Add("stylesheet");
        if ((t & ReqType.Xhr) != 0) o.Add("xmlhttprequest");
        if ((t & ReqType.Subdocument) != 0) o.Add("sub_frame");
        if ((t & ReqType.Media) != 0) o.Add("media");
        if ((t & ReqType.Font) != 0) o.Add("font");
        if ((t & ReqType.WebSocket) != 0) o.Add("websocket");
        if ((t & ReqType.Ping) != 0) o.Add("ping");
        // Other maps to two names, "other" and "object".
        if ((t & ReqType.Other) != 0) { o.Add("other"); o.Add("object"); }
        if ((t & ReqType.Document) != 0) o.Add("main_frame");
        return o.ToArray();
    }

    /// <summary>
    /// Finds the first '#' or '.' that sits outside parentheses and brackets and is followed by a
    /// letter, '-' or '_'. For "div.ad-box &gt; span" it returns ('.', "ad-box"). For
    /// "a[href*='#top']" the '#' is inside brackets, so it returns null.
    /// </summary>
    private static (char kind, string key)? Key(string sel)
    {
        int depth = 0;
        for (int i = 0; i < sel.Length; i++)
        {
            char c = sel[i];
            if (c == '(' || c == '[') depth++;
            else if (c == ')' || c == ']') depth--;
            else if (depth == 0 && (c == '#' || c == '.') && i + 1 < sel.Length
                && (char.IsLetter(sel[i + 1]) || sel[i + 1] == '-' || sel[i + 1] == '_'))
            {
                int j = i + 1;
                while (j < sel.Length && (char.IsLetterOrDigit(sel[j]) || sel[j] == '-' || sel[j] == '_')) j++;
                // A backslash right after the name means an escaped character continues it, so the
                // selector is left unkeyed.
                if (j < sel.Length && sel[j] == '\\') return null;
                return (c, sel[(i + 1)..j]);
            }
        }
        return null;
    }
}
