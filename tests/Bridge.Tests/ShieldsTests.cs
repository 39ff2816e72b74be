/*
 * Builds a content-blocking extension from a ten-line filter list and checks the files written. A
 * network engine and a cosmetic engine both load the list. The cosmetic engine's scriptlet table,
 * kept to the set scriptlet, is spliced into the shipped scriptlets.js in place of
 * __BRIDGE_RULES__ before ShieldsBuilder.Build writes the folder.
 */
using System.Text.Json;
using Bridge.Host.Web.Shields;

namespace Bridge.Tests;

public class ShieldsTests
{
    [Fact]
    public void Build_makes_a_complete_extension_from_a_list_and_the_shipped_templates()
    {
        // One line of each kind: a comment, a third-party block, a document exception, a regex,
        // site, class and attribute hiding, a hiding exception, and a known and an unknown
        // scriptlet.
        string[] list =
        [
            "! a comment",
            "||ads.example^$third-party",
            "@@||ads.example/ok^$document",
            "/banner[0-9]+/$image",
            "example.com##.promo",
            "##.ad-box",
            "##div[data-ad]",
            "example.com#@#.ad-box",
            "example.com##+js(set, ads.on, false)",
            "example.com##+js(not-implemented, x)",
        ];
        var net = new NetworkEngine();
        var cos = new CosmeticEngine();
        net.Load(list);
        cos.Load(list);
        var templates = Path.Combine(AppContext.BaseDirectory, "Shields");
        // The predicate keeps only set, so the not-implemented call stays out of the table.
        var table = JsonSerializer.Serialize(cos.ScriptletTable(n => n == "set"));
        var scriptlets = File.ReadAllText(Path.Combine(templates, "scriptlets.js")).Replace("__BRIDGE_RULES__", table);
        var dir = Path.Combine(Path.GetTempPath(), "bridge-shields-" + Guid.NewGuid().ToString("N"));

        var stats = ShieldsBuilder.Build(dir, net, cos, scriptlets, templates);

        // Three network rules: the block, the exception and the regex.
        Assert.Equal(3, stats.Rules);
        var rules = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "rules_1.json"))).RootElement.EnumerateArray().ToList();
        Assert.Contains(rules, r => r.GetProperty("action").GetProperty("type").GetString() == "block"
            && r.GetProperty("condition").GetProperty("domainType").GetString() == "thirdParty");
        Assert.Contains(rules, r => r.GetProperty("action").GetProperty("type").GetString() == "allowAllRequests"
            && r.GetProperty("priority").GetInt32() == 2);
        Assert.Contains(rules, r => r.GetProperty("condition").TryGetProperty("regexFilter", out _));

        var cosmetic = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "cosmetic.json"))).RootElement;
        // Site selectors sit under Specific by host, generic class selectors under classBy by
        // class name, other generic ones in rest, and exceptions by host.
        Assert.Equal(".promo", cosmetic.GetProperty("Specific").GetProperty("example.com")[0].GetString());
        Assert.Equal(".ad-box", cosmetic.GetProperty("classBy").GetProperty("ad-box")[0].GetString());
        Assert.Equal("div[data-ad]", cosmetic.GetProperty("rest")[0].GetString());
        Assert.Equal(".ad-box", cosmetic.GetProperty("exceptions").GetProperty("example.com")[0].GetString());

        var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "manifest.json"))).RootElement;
        Assert.Equal("sw.js", manifest.GetProperty("background").GetProperty("service_worker").GetString());
        // Each dotted part must parse as a ushort and print back unchanged, which rules out
        // leading zeros and signs.
        Assert.All(manifest.GetProperty("version").GetString()!.Split('.'), part => Assert.True(ushort.TryParse(part, out var n) && n.ToString() == part, part));
        foreach (var f in new[] { "sw.js", "cosmetic.js", "scripts.js", "control.html", "control.js" })
            Assert.Equal(File.ReadAllText(Path.Combine(templates, f)), File.ReadAllText(Path.Combine(dir, f)));
        var built = File.ReadAllText(Path.Combine(dir, "scriptlets.js"));
        Assert.DoesNotContain("__BRIDGE_RULES__", built);
        // The arguments are split on the comma and trimmed.
        Assert.Contains("[[[\"example.com\"],[],\"set\",[\"ads.on\",\"false\"]]]", built);
        Directory.Delete(dir, true);
    }
}
