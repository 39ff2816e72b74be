/*
 * Tests the extension host: checking CRX3 packages, granting file links, and unpacking and
 * describing an extension. Package builds a signed package in memory around a zip from Zip,
 * writing the protobuf header by hand with Field and Varint, so Crx.Verify can be fed good,
 * tampered and mis-signed bytes. The id is the first 16 bytes of the SHA-256 of the public key,
 * with each half-byte written as a letter from a to p.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Bridge.Host.Web;
using Bridge.Kit.Ipc;
using Bridge.Kit.Web;

namespace Bridge.Tests;

public class WebHostTests
{
    // A CRX3 package of zip, signed with key, its id from idKey: header {2: proof {1: key, 2: signature}, 10000: {1: crx id}}.
    static (byte[] Crx, string Id) Package(RSA key, byte[] zip, RSA? idKey = null)
    {
        // idKey lets the id come from one key while another key signs.
        var crxId = SHA256.HashData((idKey ?? key).ExportSubjectPublicKeyInfo())[..16];
        var signedData = Field(1, crxId);
        // The signature covers a fixed prefix, the four-byte length of the signed data, the signed
        // data and the zip, in that order.
        var data = "CRX3 SignedData\0"u8.ToArray().Concat(BitConverter.GetBytes(signedData.Length)).Concat(signedData).Concat(zip).ToArray();
        var proof = Field(1, key.ExportSubjectPublicKeyInfo()).Concat(Field(2, key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))).ToArray();
        var header = Field(2, proof).Concat(Field(10000, signedData)).ToArray();
        var crx = "Cr24"u8.ToArray().Concat(BitConverter.GetBytes(3)).Concat(BitConverter.GetBytes(header.Length)).Concat(header).Concat(zip).ToArray();
        // The high half-byte comes first: 0x3F gives d then p.
        return (crx, string.Concat(crxId.Select(b => $"{(char)('a' + (b >> 4))}{(char)('a' + (b & 15))}")));
    }

    /// <summary>
    /// The tag is the field number shifted left by 3 with wire type 2; for field 10000 that is
    /// 80002, which takes three varint bytes.
    /// </summary>
    static byte[] Field(int number, byte[] value) => [.. Varint((ulong)number << 3 | 2), .. Varint((ulong)value.Length), .. value];

    static IEnumerable<byte> Varint(ulong v)
    {
        // Seven bits per byte, low bits first, with the top bit set on all but the last: 300 gives
        // 0xAC 0x02.
        for (; v >= 0x80; v >>= 7) yield return (byte)(v | 0x80);
        yield return (byte)v;
    }

    static byte[] Zip(string manifest)
    {
        var ms = new MemoryStream();
        // leaveOpen keeps ms readable after the archive's disposal writes out the zip.
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
        using (var w = new StreamWriter(z.CreateEntry("manifest.json").Open(), Encoding.UTF8))
            w.Write(manifest);
        return ms.ToArray();
    }

    static string TempFolder() => Path.Combine(Path.GetTempPath(), "bridge-webhost-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void Verify_takes_the_id_from_the_key_and_refuses_a_changed_byte()
    {
        using var key = RSA.Create(2048);
        var zip = Zip("{}");
        var (crx, id) = Package(key, zip);

        var (gotId, gotZip) = Crx.Verify(crx);
        Assert.Equal(id, gotId);
        Assert.Matches("^[a-p]{32}$", gotId);
        Assert.Equal(zip, gotZip);

        // The last bytes belong to the zip, which the signature covers.
        crx[^10] ^= 1;
        Assert.Throws<InvalidDataException>(() => Crx.Verify(crx));
    }

    [Fact]
    public void Verify_refuses_a_package_not_signed_by_the_key_of_its_id()
    {
        using var key = RSA.Create(2048);
        using var other = RSA.Create(2048);
        var (crx, _) = Package(other, Zip("{}"), idKey: key);   // its signature holds, but it is not by the id's key

        Assert.Throws<InvalidDataException>(() => Crx.Verify(crx));
        // A package cut to 20 bytes is refused with the same exception.
        Assert.Throws<InvalidDataException>(() => Crx.Verify(crx[..20]));
    }

    [Fact]
    public void Grant_refuses_without_a_press()
    {
        var file = Path.GetTempFileName();
        try
        {
            Assert.Throws<Plain>(() => FilePasses.Grant([file], gesture: false));
            var url = Assert.Single(FilePasses.Grant([file], gesture: true));
            Assert.StartsWith("https://files.bridge/", url);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void Unpack_checks_the_package_and_Describe_reads_what_it_asks_for()
    {
        using var key = RSA.Create(2048);
        var (crx, id) = Package(key, Zip("""{"name":"Tiny","permissions":["tabs","storage"],"host_permissions":["<all_urls>"]}"""));
        var folder = TempFolder();
        try
        {
            // A wrong expected id is refused and leaves no folder behind.
            Assert.Throws<InvalidDataException>(() => Extensions.Unpack(crx, folder, new string('a', 32)));
            Assert.False(Directory.Exists(folder));

            Extensions.Unpack(crx, folder, id);
            var (what, things) = Extensions.Describe(folder);
            Assert.Equal("Tiny", what);
            // The sentences come in this order: all-sites access, storage, tabs.
            Assert.Equal(["Read and change everything on every website", "Store its own data", "See the addresses of your tabs"], things);

            // An untranslated __MSG_ name falls back to a generic label, and a subdomain wildcard
            // match is described by its base host.
            File.WriteAllText(Path.Combine(folder, "manifest.json"), """{"name":"__MSG_name__","content_scripts":[{"matches":["https://*.example.com/*"]}]}""");
            (what, things) = Extensions.Describe(folder);
            Assert.Equal("This extension", what);
            Assert.Equal(["Read and change what you see on example.com"], things);
        }
        finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
    }
}
