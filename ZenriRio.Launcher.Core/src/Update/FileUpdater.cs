namespace ZenriRio.Launcher.Core.Update;

/// <summary>Live progress for the update screen. Checking = hashing local files.</summary>
public sealed record UpdateProgress(string File, int FilesChecked, int FilesTotal,
    long BytesDone, long BytesTotal, double BytesPerSecond, bool Checking);

/// <summary>
/// Brings each manifest file on disk to its hash: hash-match, then
/// download-to-temp + atomic rename -- an interrupted file is re-fetched whole
/// on the next run, partial files never run.
/// Eight parallel streams, larger files first: the small addon files are
/// mostly sub-second connect roundtrips and must not get stuck behind the big
/// archives.
/// </summary>
public sealed class FileUpdater
{
    public const int MaxParallelDownloads = 8;

    private readonly HttpClient _http;
    private readonly string _gameRoot;
    private readonly string _baseUrl;
    private readonly HashCache _cache;

    public FileUpdater(HttpClient http, string gameRoot, string baseUrl, HashCache cache)
    {
        _http = http;
        _gameRoot = gameRoot;
        _baseUrl = baseUrl;
        _cache = cache;
    }

    public async Task UpdateAsync(Manifest manifest, IProgress<UpdateProgress>? progress,
        CancellationToken ct)
    {
        int total = manifest.Files.Count;

        // Pass 1: hash every file, collect the stale ones. The launcher's own
        // exe and the legacy chain are left to their dedicated handling.
        var stale = new List<(ManifestFile File, string Dest)>();
        for (int i = 0; i < total; i++)
        {
            ct.ThrowIfCancellationRequested();
            var entry = manifest.Files[i];
            // The running exe goes through SelfUpdater because it cannot overwrite itself. The
            // legacy files go through LegacyCleanup, so neither is downloaded here.
            if (string.Equals(entry.Path, LauncherPaths.ExeName, StringComparison.OrdinalIgnoreCase)
                || LegacyCleanup.Files.Contains(entry.Path, StringComparer.OrdinalIgnoreCase))
                continue;

            // A path outside the root throws, which aborts the whole pass before any download
            // starts.
            string dest = PathGuard.Resolve(_gameRoot, entry.Path);
            progress?.Report(new UpdateProgress(entry.Path, i + 1, total, 0, 0, 0, Checking: true));
            // A missing file hashes to null and never matches, so it is always queued.
            if (string.Equals(_cache.GetHash(dest), entry.Hash, StringComparison.OrdinalIgnoreCase))
                continue;
            stale.Add((entry, dest));
        }
        // Saving here keeps the pass-1 hashes even if a download below fails.
        _cache.Save();

        long bytesTotal = stale.Sum(p => p.File.Size);
        long bytesDone = 0;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var options = new ParallelOptions { MaxDegreeOfParallelism = MaxParallelDownloads, CancellationToken = ct };
        try
        {
            // Largest first, so with eight streams the big archives start at once and the many
            // small files fill the remaining slots.
            await Parallel.ForEachAsync(stale.OrderByDescending(p => p.File.Size), options,
                async (item, token) =>
                {
                    await DownloadToAsync(item.File, item.Dest, read =>
                    {
                        // Up to eight downloads report at once, so the running total must be
                        // updated atomically.
                        long done = Interlocked.Add(ref bytesDone, read);
                        progress?.Report(new UpdateProgress(item.File.Path, total, total,
                            done, bytesTotal, done / Math.Max(clock.Elapsed.TotalSeconds, 0.001),
                            Checking: false));
                    }, token);
                    Log.Info($"Updated {item.File.Path}");
                });
        }
        finally
        {
            // Hashes recorded by downloads that finished before a failure or cancel persist, so
            // the next run skips those files.
            _cache.Save();
        }
    }

    /// <summary>
    /// A connection that moves no data for this long is treated as dead and the
    /// download throws. <c>ResponseHeadersRead</c> only bounds the headers, so
    /// the timer is re-armed after every chunk of the body.
    /// </summary>
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Downloads one file to a .part next to its final path, checks its SHA-256
    /// against the manifest entry, then moves it into place and records the
    /// hash in <see cref="HashCache"/>. A download that does not hash to its
    /// manifest entry is deleted and the call throws.
    /// </summary>
    public async Task DownloadToAsync(ManifestFile file, string destination,
        Action<long>? onBytes, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        string part = destination + ".part";

        using (var stall = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // The first timer bounds the connect and the response headers.
            stall.CancelAfter(StallTimeout);

            using var response = await _http.GetAsync(ManifestClient.FileUrl(_baseUrl, file.Path),
                HttpCompletionOption.ResponseHeadersRead, stall.Token);
            response.EnsureSuccessStatusCode();

            using var input = await response.Content.ReadAsStreamAsync(stall.Token);
            using var output = File.Create(part);
            var buffer = new byte[81920];
            int read;
            while ((read = await input.ReadAsync(buffer, stall.Token)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), stall.Token);
                onBytes?.Invoke(read);
                // Re-arming after each chunk means only 30 seconds without data kills the
                // download, not a long total time.
                stall.CancelAfter(StallTimeout);
            }
        }

        // The using block has closed the .part by now, so every written byte is hashed.
        string digest = HashCache.ComputeSha256(part);
        if (!string.Equals(digest, file.Hash, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(part);
            throw new InvalidDataException($"Downloaded '{file.Path}' does not match the manifest hash.");
        }

        // overwrite: true replaces the stale file. The .part sits in the same folder, so the move
        // is a rename.
        File.Move(part, destination, overwrite: true);
        // Recorded after the move, so the cached size and mtime belong to the final file.
        _cache.Record(destination, digest);
    }
}
