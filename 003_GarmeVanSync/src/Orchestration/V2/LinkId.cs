using System.Security.Cryptography;
using System.Text;

namespace GarmeVan.Sync.Orchestration.V2;

/// <summary>
/// Computes the conflict link_id on the client side as a name-based UUIDv5.
/// </summary>
public static class LinkId
{
    /// <summary>Fixed namespace UUID shared with the server.</summary>
    private static readonly Guid Namespace = Guid.Parse("b2f6c1d4-8e3a-4f5b-9a7c-1d2e3f4a5b6c");

    /// <summary>
    /// link_id = UUIDv5(namespace, UTF8(lower(customer_id) + "|" + lower(customer_tag_id))).
    /// </summary>
    public static Guid For(Guid customerId, Guid customerTagId)
    {
        // Namespace bytes go in network order, as UUIDv5 requires; Guid's default layout would
        // byte-swap the first three fields.
        Span<byte> namespaceBytes = stackalloc byte[16];
        _ = Namespace.TryWriteBytes(namespaceBytes, bigEndian: true, out _);

        // D format = lowercase hyphenated.
        byte[] name = Encoding.UTF8.GetBytes($"{customerId:D}|{customerTagId:D}".ToLowerInvariant());
        // Hash input is the 16 namespace bytes followed by the UTF-8 name.
        byte[] buffer = new byte[16 + name.Length];
        namespaceBytes.CopyTo(buffer);
        name.CopyTo(buffer, 16);

        // Only the first 16 of SHA-1's 20 bytes are used.
        var hash = SHA1.HashData(buffer).AsSpan(0, 16).ToArray();

        // The high nibble of byte 6 holds the version; for example 0xA7 becomes 0x57.
        hash[6] = (byte)((hash[6] & 0x0F) | 0x50); // v5
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80); // RFC 4122 variant

        // Read back big-endian to match the byte order hashed and the server's ID.
        return new Guid(hash, bigEndian: true);
    }
}
