/*
 * Tests cover the update pipeline: parsing and fetching the manifest, keeping manifest paths
 * inside the install root, downloading only files whose hash differs, the hash cache, one-time
 * legacy cleanup, removal of obsolete addon folders and detection of a launcher self-update. Entry
 * builds manifest entries whose Size and SHA-256 hash match the given text, so each test decides
 * which local files count as current. The updater tests use a temp directory and a LocalServer
 * that records every path requested.
 */
using System.Text;
using ZenriRio.Launcher.Core;
using ZenriRio.Launcher.Core.Update;

namespace ZenriRio.Launcher.Tests;

public class UpdateTests
{
    /// <summary>
    /// Size uses the string length, which equals the UTF-8 byte count only for ASCII text such as
    /// the contents used here; ToHexString gives uppercase hex, so comparisons ignore case.
    /// </summary>
    static ManifestFile Entry(string path, string content) => new()
    {
        Path = path, Size = content.Length,
        Hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(content))),
    };

    [Fact]
    public async Task ManifestRejectsEntriesWithoutHashAndReadsTheTestFile()
    {
        // An entry with a path but no hash must be rejected when the manifest is parsed.
        Assert.Throws<InvalidDataException>(() => ManifestClient.Parse("""{"files":[{"path":"a.txt"}]}"""));

        using var dir = new TempDir();
        // MM_TEST_MANIFEST makes FetchAsync read this local file, and the test expects version "7"
        // from it; the variable is cleared in finally so later tests fetch normally.
        Environment.SetEnvironmentVariable("MM_TEST_MANIFEST", dir.File("m.json", """{"version":"7","files":[]}"""));
        try
        {
            using var http = new HttpClient();
            Assert.Equal("7", (await ManifestClient.FetchAsync(http, default)).Version);
        }
        finally
        {
            Environment.SetEnvironmentVariable("MM_TEST_MANIFEST", null);
        }
    }

    [Fact]
    public void PathGuardKeepsPathsInsideTheRoot()
    {
        using var dir = new TempDir();
        // These paths cover a parent escape, an escape after first descending into a folder, an
        // absolute path, a colon inside a name and a drive-rooted path; each must throw.
        foreach (var bad in new[] { "../x.txt", "_retail_/../../x.txt", "/etc/passwd", "a.txt:s", "C:/x" })
            Assert.Throws<InvalidDataException>(() => PathGuard.Resolve(dir.Path, bad));
        // Forward slashes in a valid relative path become platform separators under the root.
        Assert.Equal(Path.Combine(dir.Path, "_retail_", "a.txt"), PathGuard.Resolve(dir.Path, "_retail_/a.txt"));
    }

    [Fact]
    public async Task UpdaterDownloadsOnlyStaleFilesAndRejectsBadBodies()
    {
        using var dir = new TempDir();
        using var server = new LocalServer();
        using var http = new HttpClient();
        dir.File("_retail_/stale.txt", "old");
        dir.File("_retail_/same.txt", "same");
        // Only stale.txt is served; same.txt already matches its entry, so it must never be
        // requested.
        server.Files["/_retail_/stale.txt"] = Encoding.UTF8.GetBytes("new");
        var cache = HashCache.Load(LauncherPaths.HashCacheFile(dir.Path));
        var updater = new FileUpdater(http, dir.Path, server.BaseUrl, cache);
        var manifest = new Manifest
        {
            Files =
            [
                Entry("_retail_/stale.txt", "new"), Entry("_retail_/same.txt", "same"),
                Entry(LauncherPaths.ExeName, "exe"), Entry("update_launcher.bat", "bat"),
            ],
        };

        await updater.UpdateAsync(manifest, null, default);
        string stale = Path.Combine(dir.Path, "_retail_", "stale.txt");
        Assert.Equal("new", File.ReadAllText(stale));
        // After the download, the cache holds the hash of the new content for that path.
        Assert.Equal(manifest.Files[0].Hash, cache.GetHash(stale), StringComparer.OrdinalIgnoreCase);
        Assert.Equal(["/_retail_/stale.txt"], server.Requests);

        // The served body does not match the hash of "good", so the update must throw and leave no
        // .part temp file behind.
        server.Files["/_retail_/bad.txt"] = Encoding.UTF8.GetBytes("tampered");
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            updater.UpdateAsync(new Manifest { Files = [Entry("_retail_/bad.txt", "good")] }, null, default));
        Assert.Empty(Directory.GetFiles(Path.Combine(dir.Path, "_retail_"), "*.part"));
    }

    [Fact]
    public void HashCacheRehashesChangedFilesAndSurvivesCorruption()
    {
        using var dir = new TempDir();
        string file = dir.File("a.txt", "one");
        var cache = HashCache.Load(dir.File("cache.json"));
        string first = cache.GetHash(file)!;
        File.WriteAllText(file, "other");
        // Changed content must produce a new hash rather than the cached one for the same path.
        Assert.NotEqual(first, cache.GetHash(file));

        string corrupt = dir.File("corrupt.json", "{not json");
        // A corrupt cache loads as empty, and Save overwrites it with an empty JSON object.
        HashCache.Load(corrupt).Save();
        Assert.Equal("{}", File.ReadAllText(corrupt));
    }

    [Fact]
    public void LegacyCleanupRunsOnlyWhenAskedAndOnlyOnce()
    {
        using var dir = new TempDir();
        string old = dir.File(LegacyCleanup.Files[0], "x");
        dir.File("_internal/lib.dll", "x");

        // With the flag false, nothing is deleted.
        LegacyCleanup.Apply(new Manifest { LegacyCleanup = false }, dir.Path);
        Assert.True(File.Exists(old));

        LegacyCleanup.Apply(new Manifest { LegacyCleanup = true }, dir.Path);
        Assert.False(File.Exists(old) || Directory.Exists(Path.Combine(dir.Path, "_internal")));
        // A marker file is written after the first cleanup.
        Assert.True(File.Exists(LauncherPaths.CleanupMarker(dir.Path)));

        dir.File(LegacyCleanup.Files[0], "x");
        // Because the marker exists, this run leaves the recreated legacy file in place even
        // though the flag is true.
        LegacyCleanup.Apply(new Manifest { LegacyCleanup = true }, dir.Path);
        Assert.True(File.Exists(old));
    }

    [Fact]
    public void ObsoletePathsRemoveOnlyAddonFolders()
    {
        using var dir = new TempDir();
        dir.File("_retail_/Interface/AddOns/Old/old.lua", "x");
        dir.File("_retail_/Interface/AddOns/Keep/Sub/keep.lua", "x");
        dir.File("_retail_/Fonts/font.ttf", "x");

        // Only AddOns/Old is removed: the nested Keep/Sub, the Fonts folder outside AddOns and the
        // escaping "../x" are all left alone without an exception.
        ObsoletePaths.Apply(new Manifest
        {
            RemovePaths = ["_retail_/Interface/AddOns/Old", "_retail_/Interface/AddOns/Keep/Sub", "_retail_/Fonts", "../x"],
        }, dir.Path);
        Assert.False(Directory.Exists(Path.Combine(dir.Path, "_retail_", "Interface", "AddOns", "Old")));
        Assert.True(File.Exists(Path.Combine(dir.Path, "_retail_", "Interface", "AddOns", "Keep", "Sub", "keep.lua")));
        Assert.True(File.Exists(Path.Combine(dir.Path, "_retail_", "Fonts", "font.ttf")));
    }

    [Fact]
    public void SelfUpdateOnlyForTheLauncherExeWithAnotherHash()
    {
        using var dir = new TempDir();
        string exe = dir.File(LauncherPaths.ExeName, "v1");
        string renamed = dir.File("Launcher copy.exe", "v1");
        // A copy running under a different file name never self-updates, even when the hash
        // differs.
        Assert.False(SelfUpdater.NeedsUpdate(Entry(LauncherPaths.ExeName, "v2"), renamed));
        Assert.False(SelfUpdater.NeedsUpdate(Entry(LauncherPaths.ExeName, "v1"), exe));
        Assert.True(SelfUpdater.NeedsUpdate(Entry(LauncherPaths.ExeName, "v2"), exe));
    }
}
