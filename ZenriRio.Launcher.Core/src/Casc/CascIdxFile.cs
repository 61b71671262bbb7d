using System.Buffers.Binary;
using System.Text.RegularExpressions;

namespace ZenriRio.Launcher.Core.Casc;

/// <summary>
/// Index files are named NNvvvvvvvv.idx, with the bucket in two hex glyphs and the version in eight.
/// A version 7 index holds a 16-byte header after its hash, the entries' size and hash at offset 32,
/// then 18-byte entries; the file is padded to whole 64 KiB blocks.
/// </summary>
public static class CascIdxFile
{
    private const int EntrySize = 18;
    /// <summary>
    /// The header hash sits at offset 4 and covers bytes 8-23. The entries' size is at 32, their
    /// hash at 36, and entries start at 40.
    /// </summary>
    private const int HeaderSize = 40;
    /// <summary>
    /// A location packs the archive above the low 30 bits, which hold the offset, into 5 bytes.
    /// </summary>
    private const int SegmentBits = 30;
    private const int SizeMargin = 0xE000;

    /// <summary>
    /// Offset 8 must keep version 7 little-endian, because Read rejects anything else. Byte 10 is
    /// replaced by the bucket.
    /// </summary>
    private static readonly byte[] Template =
        Convert.FromHexString("1000000000000000070000000405091e00000000400000000000000000000000");

    private static readonly Regex NamePattern = new("^([0-9a-f]{2})([0-9a-f]{8})\\.idx$", RegexOptions.Compiled);

    public static string Name(int bucket, int version) => $"{bucket:x2}{version:x8}.idx";

    public static bool TryParseName(string name, out int bucket, out int version)
    {
        bucket = version = 0;
        var m = NamePattern.Match(name);
        if (!m.Success)
            return false;
        bucket = Convert.ToInt32(m.Groups[1].Value, 16);
        version = Convert.ToInt32(m.Groups[2].Value, 16);
        return true;
    }

    /// <summary>Bytes the file occupies once the entries fit: header, entries and slack, in 64 KiB blocks.</summary>
    public static int FileSizeFor(int entriesBytes)
        => (HeaderSize + entriesBytes + SizeMargin + 0xffff) & ~0xffff;

    public static IdxContent Read(string path)
    {
        byte[] data = File.ReadAllBytes(path);
        // A file name that doesn't parse yields version 0.
        TryParseName(Path.GetFileName(path), out _, out int version);
        if (data.Length < HeaderSize || BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(8)) != 0x0007)
            throw new InvalidDataException($"Not a version 7 idx: {path}");

        int dataSize = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(32));
        if (dataSize < 0 || HeaderSize + dataSize > data.Length)
            throw new InvalidDataException($"Truncated idx: {path}");

        var entries = new List<(CascKey Key, CascLocation Location)>(dataSize / EntrySize);
        for (int at = HeaderSize; at < HeaderSize + dataSize; at += EntrySize)
        {
            var slice = data.AsSpan(at, EntrySize);
            // The location is big-endian: byte 9 is its top byte and bytes 10-13 the low 32 bits.
            // Archive 3 at offset 0x100 packs to 0xC0000100.
            ulong location = ((ulong)slice[9] << 32) | BinaryPrimitives.ReadUInt32BigEndian(slice[10..]);
            // Unlike the location, the size is little-endian.
            int size = BinaryPrimitives.ReadInt32LittleEndian(slice[14..]);
            entries.Add((CascKey.FromBytes(slice), new CascLocation(
                (int)(location >> SegmentBits),
                (int)(location & ((1u << SegmentBits) - 1)),
                size)));
        }
        return new IdxContent(version, entries);
    }

    /// <summary>
    /// Writes entries sorted by key with the header and entries hashes, padded to the fixed size.
    /// </summary>
    public static void Write(string path, int bucket,
        IEnumerable<KeyValuePair<CascKey, CascLocation>> entries)
    {
        // Entries are sorted by CascKey.CompareTo, the order the index keeps.
        var sorted = entries.OrderBy(e => e.Key).ToList();
        int entriesBytes = sorted.Count * EntrySize;
        byte[] data = new byte[FileSizeFor(entriesBytes)];
        Template.CopyTo(data, 0);
        // The bucket must be written before the header hash, since the hash covers this byte.
        data[10] = (byte)bucket;

        // The header hash covers the 16 header bytes that follow it.
        uint pc = 0, pb = 0;
        // Only pc is stored; pb is discarded.
        CascJenkins.HashLittle2(data.AsSpan(8, 16), ref pc, ref pb);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(4), pc);

        int at = HeaderSize;
        uint entriesC = 0, entriesB = 0;
        foreach (var (key, location) in sorted)
        {
            var slot = data.AsSpan(at, EntrySize);
            key.Write(slot);
            // Offset must stay below 2^30, or it spills into the archive bits.
            ulong packed = ((ulong)location.Archive << SegmentBits) | (uint)location.Offset;
            slot[9] = (byte)(packed >> 32);
            BinaryPrimitives.WriteUInt32BigEndian(slot[10..], (uint)packed);
            BinaryPrimitives.WriteInt32LittleEndian(slot[14..], location.Size);
            // The hash state carries from one entry to the next, so the result depends on the
            // sorted order.
            CascJenkins.HashLittle2(slot, ref entriesC, ref entriesB);
            at += EntrySize;
        }
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(32), entriesBytes);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(36), entriesC);
        // Writing to a temp file and then moving it means path is never left half-written.
        string temp = path + ".tmp";
        File.WriteAllBytes(temp, data);
        File.Move(temp, path, overwrite: true);
    }
}

public sealed record IdxContent(int Version, List<(CascKey Key, CascLocation Location)> Entries);
