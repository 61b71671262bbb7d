using System.Diagnostics;
using System.Net.Http.Headers;
using ZenriRio.Launcher.Core.Update;

namespace ZenriRio.Launcher.Core.Casc;

/// <summary>
/// Pre-downloads a build into the game's own CASC storage, one tier at a time: each missing entry
/// of the download list is fetched from its CDN archive, checked and added to the storage.
/// </summary>
public sealed class PredownloadService
{
    private readonly HttpClient _http;
    private readonly string _gameRoot;
    private readonly CdnEndpoint _cdn;
    private readonly PredownloadSettings _settings;
    private DownloadList? _list;
    /// <summary>Set while paused; completed by Resume.</summary>
    private volatile TaskCompletionSource<bool>? _resume;

    public PredownloadService(HttpClient http, string gameRoot, CdnEndpoint cdn, PredownloadSettings settings)
    {
        _http = http;
        _gameRoot = gameRoot;
        _cdn = cdn;
        _settings = settings;
    }

    /// <summary>The build being prepared: the endpoint's build config.</summary>
    public string Build => _cdn.BuildConfig;

    /// <summary>The game's storage, open once LoadAsync succeeded.</summary>
    public CascStorage? Storage { get; private set; }

    public bool Paused => _resume is not null;

    public void Pause() => _resume ??= new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

    public void Resume() => Interlocked.Exchange(ref _resume, null)?.TrySetResult(true);

    /// <summary>
    /// Reads the download list, fetched once and kept under the launcher's data folder, and opens
    /// the storage. False when there is no list or it is for another build.
    /// </summary>
    public async Task<bool> LoadAsync(CancellationToken ct, IProgress<PredownloadProgress> progress)
    {
        if (string.IsNullOrEmpty(_settings.List))
            return false;
        string file = LauncherPaths.DownloadListFile(_gameRoot, Build);
        bool kept = File.Exists(file);
        progress.Report(new PredownloadProgress(0, 0, 1, 0, "Reading the download list"));
        byte[] data = kept ? File.ReadAllBytes(file) : await _http.GetByteArrayAsync(_settings.List, ct);

        var list = DownloadList.Read(new MemoryStream(data));
        if (!string.Equals(list.BuildConfig, Build, StringComparison.OrdinalIgnoreCase))
        {
            Log.Info($"The download list is for build {list.BuildConfig}, not {Build}.");
            return false;
        }
        // Only a list for this build is kept, so a later start reads the file instead.
        if (!kept)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllBytes(file, data);
        }

        _list = list;
        Storage = new CascStorage(LauncherPaths.DataFolder(_gameRoot));
        progress.Report(new PredownloadProgress(0, 1, 1, 0, "Reading the download list"));
        return true;
    }

    /// <summary>Bytes of the tier's entries that the storage does not hold yet.</summary>
    public long MissingBytes(byte tier) => Missing(tier).Sum(e => (long)e.Size);

    private List<DownloadEntry> Missing(byte tier)
        => _list!.Entries.Where(e => e.Tier == tier && !Storage!.Contains(CascKey.FromBytes(e.EKey))).ToList();

    /// <summary>
    /// Fetches the tier's missing entries, paced to the tier's budget. Storage is committed every
    /// BatchBytes and when the run ends or is cancelled; a cancelled run returns normally.
    /// </summary>
    public async Task RunAsync(byte tier, IProgress<PredownloadProgress> progress, CancellationToken ct)
    {
        var storage = Storage!;
        var missing = Missing(tier);
        long total = missing.Sum(e => (long)e.Size);
        string dataDir = Path.GetFullPath(LauncherPaths.DataFolder(_gameRoot));
        if (new DriveInfo(Path.GetPathRoot(dataDir)!).AvailableFreeSpace < total)
            throw new DiskFullException();

        int kbps = tier == 0 ? _settings.StartKbps : _settings.RestKbps;
        long done = 0;
        // The clock stops while paused, so a resumed run keeps to its budget rather than bursting.
        var clock = Stopwatch.StartNew();
        try
        {
            foreach (var entry in missing)
            {
                if (_resume is { } paused)
                {
                    clock.Stop();
                    await Task.WhenAny(paused.Task, Task.Delay(Timeout.Infinite, ct));
                    clock.Start();
                }
                ct.ThrowIfCancellationRequested();

                byte[] blte = await FetchAsync(entry, ct);
                if (Blte.IsValid(blte, entry.EKey))
                    storage.Add(entry.EKey, blte);
                else
                    Log.Info($"Downloaded entry {Convert.ToHexString(entry.EKey).ToLowerInvariant()} is damaged; left missing.");
                if (storage.PendingBytes >= CascStorage.BatchBytes)
                    storage.Commit();

                done += entry.Size;
                progress.Report(new PredownloadProgress(tier, done, total, done / Math.Max(clock.Elapsed.TotalSeconds, 0.001)));
                // Kilobits per second: the run waits until the clock has caught up with the bytes done.
                if (kbps > 0)
                {
                    var due = TimeSpan.FromSeconds(done * 8.0 / (kbps * 1000.0)) - clock.Elapsed;
                    if (due > TimeSpan.Zero)
                        await Task.Delay(due, ct);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Log.Info($"Download of part {tier} stopped.");
        }
        finally
        {
            storage.Commit();
        }
    }

    /// <summary>One entry's bytes: a range of its archive on the CDN.</summary>
    private async Task<byte[]> FetchAsync(DownloadEntry entry, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, CdnPaths.DataUrl(_cdn, _list!.Archives[entry.Archive]));
        request.Headers.Range = new RangeHeaderValue(entry.Offset, entry.Offset + entry.Size - 1);
        using var response = await _http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync();
    }
}
