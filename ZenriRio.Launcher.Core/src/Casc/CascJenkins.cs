/*
 * Hashes a byte span into two 32-bit values, with pc and pb serving as seeds on entry and results
 * on return, so CascIdxFile.Write can chain one call per entry through one pair.
 */
using System.Buffers.Binary;

namespace ZenriRio.Launcher.Core.Casc;

/// <summary>
/// lookup3's hashlittle2, the checksum inside every CASC index. Input words are read little-endian.
/// </summary>
public static class CascJenkins
{
    public static void HashLittle2(ReadOnlySpan<byte> data, ref uint pc, ref uint pb)
    {
        int length = data.Length;
        // Length is mixed in because the zero padding below would otherwise hide trailing zero
        // bytes.
        uint a = 0xdeadbeef + (uint)length + pc;
        uint b = a, c = a + pb;

        int at = 0;
        // Strictly greater than 12, so a last block, even a full one, is left for the final mix
        // below.
        while (length > 12)
        {
            a += Word(data, at);
            b += Word(data, at + 4);
            c += Word(data, at + 8);
            a -= c; a ^= uint.RotateLeft(c, 4); c += b;
            b -= a; b ^= uint.RotateLeft(a, 6); a += c;
            c -= b; c ^= uint.RotateLeft(b, 8); b += a;
            a -= c; a ^= uint.RotateLeft(c, 16); c += b;
            b -= a; b ^= uint.RotateLeft(a, 19); a += c;
            c -= b; c ^= uint.RotateLeft(b, 4); b += a;
            at += 12; length -= 12;
        }

        // Only an empty span gets here; it returns the seeded state without the final mix.
        if (length == 0)
        {
            pc = c; pb = b;
            return;
        }

        // The 1 to 12 remaining bytes are zero-padded to three words.
        Span<byte> tail = stackalloc byte[12];
        tail.Clear();
        data.Slice(at, length).CopyTo(tail);
        a += Word(tail, 0);
        b += Word(tail, 4);
        c += Word(tail, 8);

        c = (c ^ b) - uint.RotateLeft(b, 14);
        a = (a ^ c) - uint.RotateLeft(c, 11);
        b = (b ^ a) - uint.RotateLeft(a, 25);
        c = (c ^ b) - uint.RotateLeft(b, 16);
        a = (a ^ c) - uint.RotateLeft(c, 4);
        b = (b ^ a) - uint.RotateLeft(a, 14);
        c = (c ^ b) - uint.RotateLeft(b, 24);

        pc = c; pb = b;
    }

    private static uint Word(ReadOnlySpan<byte> data, int at)
        => BinaryPrimitives.ReadUInt32LittleEndian(data[at..]);
}
