namespace ZenriRio.Launcher.Core.Casc;

/// <summary>Checks every entry of a storage and drops the damaged ones, so they are fetched again.</summary>
public static class RepairService
{
    private const string Note = "Verifying game data";

    /// <summary>The number of entries removed. Progress counts entries, not bytes.</summary>
    public static Task<int> VerifyAsync(CascStorage storage, IProgress<PredownloadProgress> progress,
        CancellationToken ct) => Task.Run(() =>
    {
        var keys = storage.Keys;
        var damaged = new List<CascKey>();
        var key = new byte[CascKey.Size];
        int done = 0;
        foreach (var entry in keys)
        {
            ct.ThrowIfCancellationRequested();
            // The index keeps 9 bytes of the key; Blte compares a truncated key as a prefix.
            entry.Write(key);
            if (!Blte.IsValid(storage.ReadBlte(entry), key))
                damaged.Add(entry);
            progress.Report(new PredownloadProgress(0, ++done, keys.Count, 0, Note));
        }

        storage.Remove(damaged);
        storage.Commit();
        return damaged.Count;
    }, ct);
}
