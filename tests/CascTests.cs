/*
 * Tests the local CASC storage, BLTE checking, the download-list format and CDN table resolution.
 * Blob builds deterministic BLTE blobs from a seed, so other test classes reuse it to get known
 * content and matching ekeys. Storage tests run against a fresh temp folder and reopen the storage
 * to check what was written to disk.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using ZenriRio.Launcher.Core.Casc;

namespace ZenriRio.Launcher.Tests;

public class CascTests
{
    /// <summary>A BLTE container without a chunk table, and its ekey (the MD5 of the whole blob).</summary>
    internal static (byte[] Blte, byte[] EKey) Blob(int size, int seed)
    {
        // The layout is the four magic bytes, four zero bytes, then size random bytes. The same
        // seed always yields the same blob, so Blob(100, 1) has 108 bytes and a stable MD5.
        var blte = new byte[8 + size];
        "BLTE"u8.CopyTo(blte);
        new Random(seed).NextBytes(blte.AsSpan(8));
        return (blte, MD5.HashData(blte));
    }

    [Fact]
    public void StorageShowsEntriesOnlyAfterCommitAndKeepsThemAcrossOpens()
    {
        using var dir = new TempDir();
        var (blte, ekey) = Blob(100, 1);
        var key = CascKey.FromBytes(ekey);

        var storage = new CascStorage(dir.Path);
        storage.Add(ekey, blte);
        // An added entry stays invisible until Commit.
        Assert.False(storage.Contains(key));
        storage.Commit();
        Assert.Equal(blte, storage.ReadBlte(key));
        storage.Close();
        // A second instance over the same folder sees the committed entry, which proves it was
        // written to disk.
        Assert.Equal(blte, new CascStorage(dir.Path).ReadBlte(key));

        // A removal is likewise only persisted by Commit; the reopened storage no longer contains
        // the key.
        storage.Remove([key]);
        storage.Commit();
        Assert.False(new CascStorage(dir.Path).Contains(key));
    }

    [Fact]
    public void KeysCanBeReadWhileAnotherThreadCommits()
    {
        using var dir = new TempDir();
        var storage = new CascStorage(dir.Path);
        // Distinct seeds give 1000 distinct keys, committed in batches of 100 at i = 99, 199, …,
        // 999.
        var writer = Task.Run(() =>
        {
            for (int i = 0; i < 1000; i++)
            {
                var (blte, ekey) = Blob(16, i);
                storage.Add(ekey, blte);
                if (i % 100 == 99)
                    storage.Commit();
            }
        });
        // Keys is read while commits run on the other thread; its count must never exceed Count.
        while (!writer.IsCompleted)
            Assert.True(storage.Keys.Count <= storage.Count);
        writer.Wait();
        // The last batch is committed at i = 999, so every entry is counted.
        Assert.Equal(1000, storage.Count);
        storage.Close();
    }

    [Fact]
    public void StorageWritesPastTheHighestArchive()
    {
        using var dir = new TempDir();
        // The archives are empty and numbered 000 and 007; new data must go to 008 rather than
        // fill the gap.
        dir.File("data.000", "");
        dir.File("data.007", "");
        var storage = new CascStorage(dir.Path);
        var (blte, ekey) = Blob(10, 2);
        storage.Add(ekey, blte);
        storage.Close();
        Assert.True(File.Exists(Path.Combine(dir.Path, "data.008")));
    }

    [Fact]
    public void BlteChecksWholeAndChunkedContainers()
    {
        var (whole, ekey) = Blob(50, 3);
        Assert.True(Blte.IsValid(whole, ekey));
        // A 9-byte prefix of the ekey is accepted as well as the full 16 bytes.
        Assert.True(Blte.IsValid(whole, ekey.AsSpan(0, 9)));
        var wrongMagic = (byte[])whole.Clone();
        wrongMagic[0] = (byte)'X';
        // The hash is taken over the altered bytes, so only the wrong magic can cause the
        // rejection.
        Assert.False(Blte.IsValid(wrongMagic, MD5.HashData(wrongMagic)));

        // Two chunks: 12 + 2 * 24 header bytes, then the chunks' bytes.
        byte[][] chunks = [[1, 2, 3], [4, 5]];
        // Each chunk's size goes at 12 + c·24 and its MD5 at 20 + c·24; the header is 60 bytes in
        // all.
        var header = new byte[60];
        "BLTE"u8.CopyTo(header);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), 60);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(8), 0x0F000002);
        for (int c = 0; c < 2; c++)
        {
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(12 + c * 24), chunks[c].Length);
            MD5.HashData(chunks[c]).CopyTo(header, 20 + c * 24);
        }
        byte[] chunked = [.. header, .. chunks[0], .. chunks[1]];
        // For a chunked container the key is the MD5 of the header only, not of the whole blob.
        byte[] headerKey = MD5.HashData(header);
        Assert.True(Blte.IsValid(chunked, headerKey));

        var badChunk = (byte[])chunked.Clone();
        // Byte 60 is the first byte of the first chunk, so its MD5 no longer matches the table.
        badChunk[60] ^= 1;
        Assert.False(Blte.IsValid(badChunk, headerKey));
        // A trailing byte beyond the sizes given in the chunk table also fails.
        Assert.False(Blte.IsValid([.. chunked, 0], headerKey));
    }

    [Fact]
    public void DownloadListRoundTripsAndRejectsOtherStreams()
    {
        var list = new DownloadList { BuildConfig = "b1", CdnConfig = "c1" };
        list.Archives.Add("00112233445566778899aabbccddeeff");
        // The fields are ekey, archive index 0, offset 123, size 456 and tier 1, as the assertion
        // below reads them back.
        list.Entries.Add(new DownloadEntry(Blob(1, 4).EKey, 0, 123, 456, 1));
        var stream = new MemoryStream();
        list.Write(stream);
        stream.Position = 0;

        var read = DownloadList.Read(stream);
        Assert.Equal(("b1", "c1"), (read.BuildConfig, read.CdnConfig));
        Assert.Equal(list.Archives, read.Archives);
        var (expected, actual) = (list.Entries[0], read.Entries[0]);
        Assert.Equal(expected.EKey, actual.EKey);
        Assert.Equal((0, 123u, 456, (byte)1), (actual.Archive, actual.Offset, actual.Size, actual.Tier));

        var other = new MemoryStream();
        // A valid gzip stream whose content is not a download list must throw
        // InvalidDataException.
        using (var gz = new System.IO.Compression.GZipStream(other, System.IO.Compression.CompressionMode.Compress, true))
            gz.Write(new byte[16], 0, 16);
        other.Position = 0;
        Assert.Throws<InvalidDataException>(() => DownloadList.Read(other));
    }

    [Fact]
    public async Task CdnTablesResolveOnlyWhenTheyNameOurHost()
    {
        using var server = new LocalServer();
        // These are pipe-separated tables with typed column headers and a "# seq" comment line.
        // The cdns row lists its hosts separated by spaces.
        server.Files["/versions"] = "Region!STRING:0|BuildConfig!HEX:16|CDNConfig!HEX:16\n# seq 1\nus|bc01|cc02\n"u8.ToArray();
        server.Files["/cdns"] = "Name!STRING:0|Path!STRING:0|Hosts!STRING:0\nus|tpr/wow|a.example zenririo.example\n"u8.ToArray();
        server.Files["/other"] = "Name!STRING:0|Path!STRING:0|Hosts!STRING:0\nus|tpr/wow|a.example\n"u8.ToArray();
        using var http = new HttpClient();

        var cdn = await CdnPaths.ResolveAsync(http,
            new() { Versions = server.BaseUrl + "versions", Cdns = server.BaseUrl + "cdns" }, default);
        // The matching host from the cdns row is combined with its path into an https URL,
        // together with the build and CDN configs for the region.
        Assert.Equal(new CdnEndpoint("bc01", "cc02", "https://zenririo.example/tpr/wow"), cdn);
        // When no host in the row is zenririo.example, ResolveAsync returns null.
        Assert.Null(await CdnPaths.ResolveAsync(http,
            new() { Versions = server.BaseUrl + "versions", Cdns = server.BaseUrl + "other" }, default));
    }
}
