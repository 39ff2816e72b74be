using Bridge.Kit.Packages;
using Bridge.Store;

namespace Bridge.Tests;

public class CatalogTests
{
    const string BridgeKey = "ed25519:a4adcc483c086621a24d4bc04e016cfbbbed94ad352b328081741d7bfcf6138d";

    static string Item(string id, string key) =>
        $$$"""{"id":"{{{id}}}","name":"{{{id}}}","kind":"app","summary":"s","feed":"{{{KitInfo.Feed(id)}}}","publisher":{"name":"Bridge","key":"{{{key}}}"}}""";

    [Fact]
    public void Parse_keeps_a_good_entry_and_drops_one_signed_by_another_key()
    {
        var other = "ed25519:" + new string('0', 64);
        var (entries, failure) = Catalog.Parse($$"""{"version":1,"packages":[{{Item("notes", BridgeKey)}},{{Item("other", other)}}]}""");

        Assert.Null(failure);
        var kept = Assert.Single(entries!);
        Assert.Equal("notes", kept.Id);
        Assert.True(kept.ByBridge);
        Assert.True(KitInfo.Feed(new string('a', 48)).Length < 100);
    }
}
