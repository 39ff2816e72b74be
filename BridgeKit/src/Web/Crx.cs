/*
 * Checks a CRX3 package before its zip is used: the fixed prefix gives the header's length, the
 * header is read as protobuf fields, and the signed data gives a 16-byte id. Every RSA or ECDSA
 * proof in the header must verify over the same byte string, built from the signed data and the
 * zip, and at least one proof's key must hash to the id. Fields and Varint do the parsing and
 * Holds checks one signature, and any failure ends as an InvalidDataException.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Bridge.Kit.Web;

/// <summary>Chrome's CRX3 packages: checked before anything in them is used.</summary>
public static class Crx
{
    /// <summary>
    /// The package's extension id (from its own signing key) and its zip, once every signature in its header holds
    /// and one of them is by the key the id names. Anything else is an InvalidDataException.
    /// </summary>
    public static (string Id, byte[] Zip) Verify(byte[] crx)
    {
        // The first 12 bytes are the magic, the version (3, little-endian) and the header's
        // length.
        if (crx.Length < 12 || !crx.AsSpan(0, 4).SequenceEqual("Cr24"u8) || BinaryPrimitives.ReadUInt32LittleEndian(crx.AsSpan(4)) != 3)
            throw new InvalidDataException("not a CRX3 package");
        var size = BinaryPrimitives.ReadUInt32LittleEndian(crx.AsSpan(8));
        // Checking against the bytes left keeps both slices below inside the array.
        if (size > crx.Length - 12) throw new InvalidDataException("the package's header is cut short");
        var zip = crx[(12 + (int)size)..];

        // CrxFileHeader: 2 = sha256_with_rsa, 3 = sha256_with_ecdsa (AsymmetricKeyProof), 10000 = signed_header_data.
        var header = Fields(crx[12..(12 + (int)size)]);
        var signed = header.FirstOrDefault(f => f.Field == 10000).Value ?? throw new InvalidDataException("the package names no id");
        var crxId = Fields(signed).FirstOrDefault(f => f.Field == 1).Value;   // SignedData.crx_id
        if (crxId is not { Length: 16 }) throw new InvalidDataException("the package names no id");

        // The bytes signed are the 16-byte label with its closing zero, the signed data's length,
        // the signed data and the zip: with 20 signed bytes and a 1000-byte zip, 16 + 4 + 20 +
        // 1000 = 1040.
        var data = new byte[16 + 4 + signed.Length + zip.Length];
        "CRX3 SignedData\0"u8.CopyTo(data);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(16), (uint)signed.Length);
        signed.CopyTo(data, 20);
        zip.CopyTo(data, 20 + signed.Length);

        var byItsKey = false;
        // A single proof that fails rejects the package, even when another proof is by the id's
        // key.
        foreach (var (field, proof) in header.Where(f => f.Field is 2 or 3))
        {
            var parts = Fields(proof);   // AsymmetricKeyProof: 1 = public_key, 2 = signature
            var key = parts.FirstOrDefault(p => p.Field == 1).Value ?? [];
            var signature = parts.FirstOrDefault(p => p.Field == 2).Value ?? [];
            if (!Holds(field == 2, key, signature, data)) throw new InvalidDataException("a signature in the package doesn't hold");
            // The id is the first 16 bytes of the SHA-256 of a proof's public key.
            byItsKey |= SHA256.HashData(key).AsSpan(0, 16).SequenceEqual(crxId);
        }
        if (!byItsKey) throw new InvalidDataException("the package isn't signed by the key its id comes from");
        // Each byte becomes two letters from a to p, high nibble first: 0x3F gives "dp".
        return (string.Concat(crxId.Select(b => $"{(char)('a' + (b >> 4))}{(char)('a' + (b & 15))}")), zip);
    }

    static bool Holds(bool rsa, byte[] key, byte[] signature, byte[] data)
    {
        // A key or signature that can't be read counts as not holding.
        try
        {
            if (rsa)
            {
                using var r = RSA.Create();
                r.ImportSubjectPublicKeyInfo(key, out _);
                return r.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            using var e = ECDsa.Create();
            e.ImportSubjectPublicKeyInfo(key, out _);
            return e.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException) { return false; }
    }

    // The length-delimited fields of a protobuf message, in order; the rest are skipped.
    static List<(ulong Field, byte[] Value)> Fields(byte[] b)
    {
        var r = new List<(ulong, byte[])>();
        var i = 0;
        while (i < b.Length)
        {
            var key = Varint(b, ref i);
            // The low three bits are the wire type and the rest is the field number.
            switch (key & 7)
            {
                case 0: Varint(b, ref i); break;
                case 1: i += 8; break;
                case 5: i += 4; break;
                case 2:
                    var n = Varint(b, ref i);
                    // The length is compared as a ulong before the cast, so a huge varint can't
                    // wrap the int.
                    if (n > (ulong)(b.Length - i)) throw new InvalidDataException("the package's header is damaged");
                    r.Add((key >> 3, b[i..(i + (int)n)]));
                    i += (int)n;
                    break;
                default: throw new InvalidDataException("the package's header is damaged");
            }
        }
        // A fixed-width skip past the end stops the loop and is caught here.
        if (i != b.Length) throw new InvalidDataException("the package's header is damaged");
        return r;
    }

    static ulong Varint(byte[] b, ref int i)
    {
        ulong v = 0;
        // At most ten bytes are read (shifts 0 to 63); running out of bytes or going past that
        // throws.
        for (var shift = 0; shift < 64 && i < b.Length; shift += 7)
        {
            var x = b[i++];
            v |= (ulong)(x & 0x7F) << shift;
            if (x < 0x80) return v;
        }
        throw new InvalidDataException("the package's header is damaged");
    }
}
