using System.Buffers.Binary;
using System.Security.Cryptography;

namespace ZenriRio.Launcher.Core.Casc;

/// <summary>
/// Validation of BLTE containers. A BLTE block is content under CASC and the file a data-archive
/// index entry points at - verifying one proves the recovered entry really is content rather than
/// index noise decoded with the wrong parameters.
/// </summary>
public static class Blte
{
    /// <summary>
    /// Whether a whole BLTE container is decodable: the header - or the whole container when it has
    /// no chunk table - must hash to the encoding key, and every chunk to its checksum.
    /// </summary>
    public static bool IsValid(ReadOnlySpan<byte> blte, ReadOnlySpan<byte> ekey)
    {
        if (blte.Length < 8 || !blte[..4].SequenceEqual("BLTE"u8))
            return false;

        Span<byte> hash = stackalloc byte[16];
        int headerSize = BinaryPrimitives.ReadInt32BigEndian(blte[4..]);
        // A header size of 0 means there is no chunk table, so the whole container is hashed.
        if (headerSize == 0)
        {
            MD5.HashData(blte, hash);
            // Only the first ekey.Length bytes of the MD5 are compared, so a truncated key matches
            // as a prefix.
            return hash[..ekey.Length].SequenceEqual(ekey);
        }

        // The header must hold the magic, the size and the chunk word (12 bytes) and lie inside
        // the data.
        if (headerSize < 12 || headerSize > blte.Length)
            return false;
        MD5.HashData(blte[..headerSize], hash);
        if (!hash[..ekey.Length].SequenceEqual(ekey))
            return false;

        // Flags share the chunk count's word; only its low 24 bits are the count.
        int chunks = (int)(BinaryPrimitives.ReadUInt32BigEndian(blte[8..]) & 0x00ff_ffff);
        // The product is computed as a long so it cannot overflow. For example, 2 chunks need 12 +
        // 48 = 60 header bytes.
        if (12L + chunks * 24L > headerSize)               // truncated header
            return false;

        int at = headerSize;                               // chunks follow the header contiguously
        for (int c = 0; c < chunks; c++)
        {
            // Each 24-byte table entry holds the size at offset 0 and the chunk's MD5 at offset 8.
            var chunk = blte.Slice(12 + c * 24, 24);
            int size = BinaryPrimitives.ReadInt32BigEndian(chunk);
            // The check is done in long so that at + size cannot wrap.
            if (size < 0 || (long)at + size > blte.Length)
                return false;
            MD5.HashData(blte.Slice(at, size), hash);
            if (!hash.SequenceEqual(chunk[8..]))
                return false;
            at += size;
        }
        return at == blte.Length;                          // no trailing junk
    }
}
