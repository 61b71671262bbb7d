/*
 * Stores a build's download scope as a gzip-compressed binary stream and reads it back. Write
 * emits a magic number, a format version, both config strings, counted archive keys and counted
 * fixed-size entry records. Read checks the header and mirrors that order exactly.
 */
using System.IO.Compression;

namespace ZenriRio.Launcher.Core.Casc;

/// <summary>One indexed CDN object: where it lives and how much the list implies is needed.</summary>
public readonly record struct DownloadEntry(byte[] EKey, int Archive, uint Offset, int Size, byte Tier);

/// <summary>
/// Download scope for a build: its archives and the indexed objects in them, each with its tier and size.
/// </summary>
public sealed class DownloadList
{
    private const uint Magic = 0x44504D4D; //"MMPD"
    private const int FormatVersion = 1;

    public string BuildConfig { get; set; }
    public string CdnConfig { get; set; }
    public List<string> Archives { get; } = [];
    public List<DownloadEntry> Entries { get; } = [];

    /// <summary>Bytes within tier <paramref name="tier"/> alone.</summary>
    public long TierBytes(byte tier) => Entries.Where(e => e.Tier == tier).Sum(e => (long)e.Size);

    public void Write(Stream stream)
    {
        // leaveOpen keeps the caller's stream usable; disposing the writer and then the gzip
        // stream flushes the compressed tail.
        using var gz = new GZipStream(stream, CompressionLevel.SmallestSize, leaveOpen: true);
        using var bw = new BinaryWriter(gz);
        bw.Write(Magic);
        bw.Write(FormatVersion);
        bw.Write(BuildConfig);
        bw.Write(CdnConfig);
        bw.Write(Archives.Count);
        // Archive keys are written as raw bytes with no length prefix, and Read takes exactly 16,
        // so each hex key must decode to 16 bytes.
        foreach (var a in Archives) bw.Write(Convert.FromHexString(a));
        bw.Write(Entries.Count);
        foreach (var e in Entries)
        {
            bw.Write(e.EKey);
            bw.Write(e.Archive);
            bw.Write(e.Offset);
            bw.Write(e.Size);
            // Each record is 29 bytes before compression: a 16-byte key, then 4, 4, 4 and 1 bytes.
            bw.Write(e.Tier);
        }
    }

    public static DownloadList Read(Stream stream)
    {
        using var gz = new GZipStream(stream, CompressionMode.Decompress, leaveOpen: true);
        using var br = new BinaryReader(gz);
        if (br.ReadUInt32() != Magic || br.ReadInt32() != FormatVersion)
            throw new InvalidDataException("Not a download list.");
        var list = new DownloadList { BuildConfig = br.ReadString(), CdnConfig = br.ReadString() };
        // Archive keys come back as lowercase hex, so an uppercase key written out is read back as
        // a different string.
        for (int i = 0, n = br.ReadInt32(); i < n; i++) list.Archives.Add(Convert.ToHexString(br.ReadBytes(16)).ToLowerInvariant());
        var count = br.ReadInt32();
        list.Entries.Capacity = count;
        for (var i = 0; i < count; i++)
            list.Entries.Add(new DownloadEntry(br.ReadBytes(16), br.ReadInt32(), br.ReadUInt32(), br.ReadInt32(), br.ReadByte()));
        return list;
    }
}
