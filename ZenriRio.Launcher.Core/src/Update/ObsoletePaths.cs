namespace ZenriRio.Launcher.Core.Update;

/// <summary>
/// Retires the addon folders the manifest's <c>removePaths</c> name -- the
/// retail addon cull: the new launcher owns the game folder, so an old
/// launcher's addon generation is dead weight.
/// </summary>
public static class ObsoletePaths
{
    /// <summary>Where the game folder keeps addons, forward slashes in the manifest.</summary>
    private const string AddOnsFolder = "_retail_/Interface/AddOns";

    public static void Apply(Manifest manifest, string gameRoot)
    {
        if (manifest.RemovePaths is null)
            return;

        // Resolved through the same guard as the entries, so both sides of the comparison are
        // normalized alike.
        string addonsDir = PathGuard.Resolve(gameRoot, AddOnsFolder);
        foreach (string relative in manifest.RemovePaths)
        {
            string full;
            // A rejected path skips only that entry, unlike the update pass, which aborts on one.
            try { full = PathGuard.Resolve(gameRoot, relative); }
            catch (InvalidDataException)
            {
                Log.Info($"Ignored remove path '{relative}': outside the game folder.");
                continue;
            }

            // The cull is deliberately narrow: only addon folders get removed.
            if (!string.Equals(Path.GetDirectoryName(full.TrimEnd(Path.DirectorySeparatorChar)), addonsDir.TrimEnd(Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase))
            {
                Log.Info($"Ignored remove path '{relative}': only addon folders can be removed.");
                continue;
            }

            // Folders that are already gone are skipped without a log line.
            if (!Directory.Exists(full))
                continue;

            try
            {
                Directory.Delete(full, recursive: true);
                Log.Info($"Removed {full}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Info($"Could not remove {full}: {ex.Message}");
            }
        }
    }
}
