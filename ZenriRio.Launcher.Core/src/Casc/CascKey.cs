using System.Buffers.Binary;

namespace ZenriRio.Launcher.Core.Casc;

/// <summary>
/// A truncated encoding key: the first nine bytes of an ekey.
/// </summary>
/// <remarks>
/// High holds the first eight bytes big endian, so keys compare in the order the index sorts them;
/// Low is the ninth.
/// </remarks>
public readonly record struct CascKey(ulong High, byte Low)
    : IComparable<CascKey>
{
    /// <summary>
    /// FromBytes and Write touch exactly these 9 bytes.
    /// </summary>
    public const int Size = 9;

    public static CascKey FromBytes(ReadOnlySpan<byte> key)
        => new(BinaryPrimitives.ReadUInt64BigEndian(key), key[8]);

    public void Write(Span<byte> target)
    {
        BinaryPrimitives.WriteUInt64BigEndian(target, High);
        target[8] = Low;
    }

    /// <summary>Bucket (0-0xF) an archive index puts an entry in.</summary>
    public int Bucket
    {
        get
        {
            byte b = Low;
            for (int i = 0; i < 8; i++)
                b ^= (byte)(High >> (i * 8));
            // All nine bytes are XORed, then the two nibbles are folded together. For example,
            // 0xA3 gives 3 ^ 0xA = 9.
            return (b & 0x0f ^ (b >> 4)) & 0x0f;
        }
    }

    /// <summary>
    /// High is compared unsigned first, which gives byte order over the first eight bytes.
    /// </summary>
    public int CompareTo(CascKey other)
        => High != other.High ? High.CompareTo(other.High) : Low.CompareTo(other.Low);
}
