namespace ZenriRio.Launcher.Core.Update;

/// <summary>
/// The one-time removal of the old-world launcher and Arctium once the new
/// launcher owns the install. Runs at most once per install (the marker file),
/// and only when the manifest opts in. Non-blocking by contract: a failure is
/// logged, never fatal.
/// </summary>
public static class LegacyCleanup
{
    /// <summary>The old launcher chain at the game root.</summary>
    public static readonly string[] Files =
    {
        "ZenriRio Launcher.exe",
        "Arctium Game Launcher.exe",
        "Arctium WoW Launcher.exe",
        "ZenriRio WoW Launcher.exe",
        "update_launcher.bat",
    };

    /// <summary>Old-world extractions and magic signature files.</summary>
    public static readonly string[] Directories = { "_internal", "files", "mappings" };

    public static void Apply(Manifest manifest, string gameRoot)
    {
        // The property defaults to false, so cleanup runs only when the manifest explicitly sets
        // it to true.
        if (manifest.LegacyCleanup)
            RunOnce(gameRoot);
        else
            Log.Info("Legacy cleanup is off in this manifest; the old launcher and Arctium stay.");
    }

    public static void RunOnce(string gameRoot)
    {
        string marker = LauncherPaths.CleanupMarker(gameRoot);
        if (File.Exists(marker))
            return;

        bool all = true;
        // &= does not short-circuit, so every file and folder is attempted even after one fails.
        foreach (string file in Files)
            all &= TryDelete(Path.Combine(gameRoot, file), isDirectory: false);
        foreach (string dir in Directories)
            all &= TryDelete(Path.Combine(gameRoot, dir), isDirectory: true);

        // Only a cleanup that actually finished earns the marker: a locked
        // leftover retries on the next launch instead of being forgotten.
        if (!all)
            return;

        Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
        // Only the marker's existence is checked; the timestamp inside is informational.
        File.WriteAllText(marker, DateTime.UtcNow.ToString("O"));
    }

    private static bool TryDelete(string path, bool isDirectory)
    {
        try
        {
            if (isDirectory && Directory.Exists(path))
                Directory.Delete(path, recursive: true);
            else if (!isDirectory && File.Exists(path))
                File.Delete(path);
            else
                return true;

            Log.Info($"Removed legacy {path}");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Info($"Could not remove legacy {path}: {ex.Message}");
            return false;
        }
    }
}
