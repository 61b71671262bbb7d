/*
 * Tests game preparation against a fake CDN on the local server. Cdn publishes a download list,
 * one archive of BLTE blobs and two configs, and returns their keys. The tests then run the
 * predownload, repair and bootstrap services and reopen the CASC storage in the game folder to
 * check what was saved. Reporter calls its action synchronously, so a progress callback can cancel
 * a run at a precise point.
 */
using System.Text;
using ZenriRio.Launcher.Core;
using ZenriRio.Launcher.Core.Casc;
using ZenriRio.Launcher.Core.Update;

namespace ZenriRio.Launcher.Tests;

public class PrepareTests
{
    /// <summary>
    /// Unlike Progress&lt;T&gt;, which posts to the captured context, this reports inline on the
    /// calling thread.
    /// </summary>
    sealed class Reporter<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    /// <summary>
    /// A progress sink that drops every report.
    /// </summary>
    static readonly IProgress<PredownloadProgress> Quiet = new Reporter<PredownloadProgress>(_ => { });

    /// <summary>
    /// A CDN on a local server: one archive of blobs (tier 0 for the first ones), its download list
    /// and the two configs. Blobs listed in damaged are served with a flipped byte.
    /// </summary>
    internal static (CdnEndpoint Cdn, PredownloadSettings Settings, List<(byte[] Blte, byte[] EKey)> Blobs) Cdn(
        LocalServer server, int tier0, int tier1, params int[] damaged)
    {
        // Each blob is Blob(1000, i), which is 1008 bytes, so blob i starts at offset i × 1008 in
        // the archive.
        var blobs = Enumerable.Range(0, tier0 + tier1).Select(i => CascTests.Blob(1000, i)).ToList();
        var list = new DownloadList { BuildConfig = "b0b0", CdnConfig = "c0c0" };
        string archive = "a0a0a0a0a0a0a0a0a0a0a0a0a0a0a0a0";
        list.Archives.Add(archive);
        var bytes = new List<byte>();
        for (int i = 0; i < blobs.Count; i++)
        {
            // The first tier0 blobs get tier 0 and the rest tier 1. The offset is the archive
            // length so far.
            list.Entries.Add(new DownloadEntry(blobs[i].EKey, 0, (uint)bytes.Count, blobs[i].Blte.Length, (byte)(i < tier0 ? 0 : 1)));
            var served = (byte[])blobs[i].Blte.Clone();
            // Only the served copy is altered; the list keeps the original ekey, so the damaged
            // download no longer matches its key.
            if (damaged.Contains(i))
                served[^1] ^= 1;
            bytes.AddRange(served);
        }
        var stream = new MemoryStream();
        list.Write(stream);
        server.Files["/list.gz"] = stream.ToArray();
        // Archives and configs are served under two folder levels taken from the first two pairs
        // of hex characters of their name.
        server.Files["/cdn/data/a0/a0/" + archive] = bytes.ToArray();
        server.Files["/cdn/config/b0/b0/b0b0"] = Encoding.UTF8.GetBytes("# Build Configuration");
        server.Files["/cdn/config/c0/c0/c0c0"] = Encoding.UTF8.GetBytes("# CDN Configuration");
        // The CDN URL ends in "cdn", so the client adds /data/… and /config/… to it.
        return (new CdnEndpoint("b0b0", "c0c0", server.BaseUrl + "cdn"), new PredownloadSettings { List = server.BaseUrl + "list.gz" }, blobs);
    }

    [Fact]
    public async Task PreparationFetchesTheFirstPartIntoTheGamesStorage()
    {
        using var server = new LocalServer();
        using var game = new TempDir();
        using var http = new HttpClient();
        var (cdn, settings, blobs) = Cdn(server, 3, 2);

        var service = new PredownloadService(http, game.Path, cdn, settings);
        // LoadAsync downloads the list and also saves a copy under the game folder for the build
        // it names.
        Assert.True(await service.LoadAsync(default, Quiet));
        Assert.True(File.Exists(LauncherPaths.DownloadListFile(game.Path, "b0b0")));
        // Tier 0 covers the three first blobs.
        await service.RunAsync(0, Quiet, default);
        Assert.Equal(0, service.MissingBytes(0));
        // The two tier-1 blobs of 1008 bytes each are still missing, which gives 2016.
        Assert.Equal(2 * 1008, service.MissingBytes(1));
        service.Storage!.Close();

        // The storage is reopened from the game's data folder to read back what was fetched.
        var storage = new CascStorage(LauncherPaths.DataFolder(game.Path));
        Assert.All(blobs.Take(3), b => Assert.Equal(b.Blte, storage.ReadBlte(CascKey.FromBytes(b.EKey))));

        // A list for another build is refused; a later start reads the kept list.
        Assert.False(await new PredownloadService(http, game.Path, cdn with { BuildConfig = "b1b1" }, settings).LoadAsync(default, Quiet));
        // After a list for another build was refused, the list is removed from the server; loading
        // still succeeds from the saved copy.
        server.Files.Remove("/list.gz");
        Assert.True(await new PredownloadService(http, game.Path, cdn, settings).LoadAsync(default, Quiet));
    }

    [Fact]
    public async Task ADamagedDownloadIsNotStored()
    {
        using var server = new LocalServer();
        using var game = new TempDir();
        using var http = new HttpClient();
        // Blob 1 of three tier-0 blobs is served damaged.
        var (cdn, settings, _) = Cdn(server, 3, 0, damaged: 1);

        var service = new PredownloadService(http, game.Path, cdn, settings);
        await service.LoadAsync(default, Quiet);
        await service.RunAsync(0, Quiet, default);
        // Exactly the damaged blob's 1008 bytes remain missing; the other two were stored.
        Assert.Equal(1008, service.MissingBytes(0));
    }

    [Fact]
    public async Task ACancelledRunKeepsWhatItFetched()
    {
        using var server = new LocalServer();
        using var game = new TempDir();
        using var http = new HttpClient();
        var (cdn, settings, _) = Cdn(server, 0, 4);
        settings.RestKbps = 8;                                   // one second per entry
        var service = new PredownloadService(http, game.Path, cdn, settings);
        await service.LoadAsync(default, Quiet);

        using var cancel = new CancellationTokenSource();
        // The first progress report cancels the run, so exactly one entry is committed before it
        // stops.
        await service.RunAsync(1, new Reporter<PredownloadProgress>(_ => cancel.Cancel()), cancel.Token);
        service.Storage!.Close();
        // The entry that was fetched before the cancel is kept on disk.
        Assert.Equal(1, new CascStorage(LauncherPaths.DataFolder(game.Path)).Count);
    }

    [Fact]
    public async Task RepairRemovesExactlyTheDamagedEntry()
    {
        using var game = new TempDir();
        var storage = new CascStorage(game.Path);
        var blobs = Enumerable.Range(0, 3).Select(i => CascTests.Blob(100, i)).ToList();
        blobs.ForEach(b => storage.Add(b.EKey, b.Blte));
        storage.Commit();
        storage.Close();
        // The second frame's last byte: three frames of 30 header and 108 content bytes each.
        string archive = Path.Combine(game.Path, "data.000");
        var bytes = File.ReadAllBytes(archive);
        // 2 × 138 - 1 = 275, the last byte of the second blob in data.000.
        bytes[2 * 138 - 1] ^= 1;
        File.WriteAllBytes(archive, bytes);

        storage = new CascStorage(game.Path);
        // VerifyAsync returns the number of damaged entries it found.
        Assert.Equal(1, await RepairService.VerifyAsync(storage, Quiet, default));
        // A fresh instance proves the removal was committed to disk.
        var keys = new CascStorage(game.Path).Keys;
        Assert.Equal(2, keys.Count);
        Assert.DoesNotContain(CascKey.FromBytes(blobs[1].EKey), keys);
    }

    [Fact]
    public async Task BootstrapFetchesConfigsOnceAndAddsLocalesOnce()
    {
        using var server = new LocalServer();
        using var game = new TempDir();
        using var http = new HttpClient();
        var (cdn, _, _) = Cdn(server, 0, 0);
        // There are no blobs; only the two configs are fetched, and the second call finds them
        // already on disk.
        await StorageBootstrap.EnsureAsync(http, game.Path, cdn, Quiet, default);
        await StorageBootstrap.EnsureAsync(http, game.Path, cdn, Quiet, default);
        Assert.Equal(1, server.Count("/cdn/config/b0/b0/b0b0"));
        Assert.Equal(1, server.Count("/cdn/config/c0/c0/c0c0"));
        Assert.True(File.Exists(Path.Combine(game.Path, "Data", "config", "b0", "b0", "b0b0")));

        string wtf = game.File("_retail_/WTF/Config.wtf", "SET gxWindow \"1\"\n");
        // Calling EnsureLocale twice must append the locale lines only once.
        StorageBootstrap.EnsureLocale(wtf);
        StorageBootstrap.EnsureLocale(wtf);
        // The existing line is kept first, and the text and audio locale settings follow it.
        Assert.Equal(["SET gxWindow \"1\"", "SET textLocale \"enUS\"", "SET audioLocale \"enUS\""], File.ReadAllLines(wtf));
    }
}
