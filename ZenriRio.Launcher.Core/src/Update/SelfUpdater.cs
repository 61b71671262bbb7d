using System.Diagnostics;

namespace ZenriRio.Launcher.Core.Update;

/// <summary>
/// Self-update via the rename dance: a running exe cannot overwrite itself, so
/// the work is split around the version check. Before it, leftovers from the
/// previous swap are deleted; once an update decision exists, the entry is
/// downloaded to &lt;exe&gt;.new and a detached helper does the
/// swap-and-restart after this process has exited.
/// </summary>
public static class SelfUpdater
{
    /// <summary>Deletes the previous swap's &lt;exe&gt;.old -- and any dead &lt;exe&gt;.new. Files that cannot be deleted are logged and left alone.</summary>
    public static void DeleteLeftovers(string exePath)
    {
        // This runs before the version check. A .new left by a swap that never ran is deleted too,
        // so a fresh download always starts clean.
        foreach (string leftover in new[] { exePath + ".old", exePath + ".new" })
        {
            try
            {
                if (File.Exists(leftover))
                    File.Delete(leftover);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Info($"Could not delete {leftover}: {ex.Message}");
            }
        }
    }

    /// <summary>The manifest entry that updates the launcher, if the manifest has one.</summary>
    public static ManifestFile? FindOwnEntry(Manifest manifest) =>
        manifest.Files.FirstOrDefault(f =>
            string.Equals(f.Path, LauncherPaths.ExeName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// True when the running exe is the launcher and its hash differs from the
    /// manifest entry. The cached hash is ignored deliberately: the exe is
    /// hashed once per launch, here.
    /// </summary>
    public static bool NeedsUpdate(ManifestFile? entry, string exePath)
    {
        if (entry is null)
            return false;
        // Only a launcher running under the exact exe name self-updates; a renamed copy never
        // does.
        if (!string.Equals(Path.GetFileName(exePath), LauncherPaths.ExeName, StringComparison.OrdinalIgnoreCase))
            return false;
        // HashCache is skipped so the exe is always read fresh off disk.
        return !string.Equals(HashCache.ComputeSha256(exePath), entry.Hash, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// DownloadToAsync checks the hash before moving the file to .new, so the helper only ever
    /// moves a verified file.
    /// </summary>
    public static Task DownloadAsync(FileUpdater updater, ManifestFile entry, string exePath, CancellationToken ct)
        => updater.DownloadToAsync(entry, exePath + ".new", onBytes: null, ct);

    /// <summary>
    /// The sequence the detached helper runs: a pause, move the running exe
    /// aside, move the hashed download into place, start it.
    /// </summary>
    public static string SwapCommand(string exePath) =>
        $"ping -n 3 127.0.0.1 >nul & move /y \"{exePath}\" \"{exePath}.old\" >nul" +
        $" & move /y \"{exePath}.new\" \"{exePath}\" >nul" +
        $" & start \"\" \"{exePath}\"";

    /// <summary>
    /// Launches the detached helper and returns immediately; the caller must
    /// exit promptly so the helper's window can complete its work.
    /// </summary>
    public static void SwapAndRestart(string exePath)
    {
        // The outer quotes let cmd /c take the whole chained command, inner quoted paths included,
        // as a single argument.
        Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + SwapCommand(exePath) + "\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(exePath)!,
        });
        Log.Info("Launcher update handed off; restarting.");
    }
}
