namespace ZenriRio.Launcher.Core.Casc;

/// <summary>
/// What the game needs beside the storage: its build and CDN config files in the client's
/// layout (Data\config\xx\yy\&lt;key&gt;) and a locale in Config.wtf.
/// </summary>
public static class StorageBootstrap
{
    private const string Note = "Fetching the game configuration";

    public static async Task EnsureAsync(HttpClient http, string gameRoot, CdnEndpoint cdn,
        IProgress<PredownloadProgress> progress, CancellationToken ct)
    {
        string configDir = Path.Combine(Path.GetDirectoryName(LauncherPaths.DataFolder(gameRoot))!, "config");
        string[] keys = [cdn.BuildConfig, cdn.CdnConfig];
        for (int i = 0; i < keys.Length; i++)
        {
            progress.Report(new PredownloadProgress(0, i, keys.Length, 0, Note));
            string path = Path.Combine(configDir, keys[i][..2], keys[i].Substring(2, 2), keys[i]);
            // A config file is named by its own hash, so one already present never changes.
            if (File.Exists(path))
                continue;
            byte[] data = await http.GetByteArrayAsync(CdnPaths.ConfigUrl(cdn, keys[i]), ct);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, data);
        }
        progress.Report(new PredownloadProgress(0, keys.Length, keys.Length, 0, Note));
    }

    /// <summary>
    /// Gives Config.wtf a text and an audio locale when it names none; its other lines stay. The
    /// file is created if missing.
    /// </summary>
    public static void EnsureLocale(string configWtf)
    {
        var lines = File.Exists(configWtf) ? File.ReadAllLines(configWtf).ToList() : [];
        int before = lines.Count;
        foreach (string name in new[] { "textLocale", "audioLocale" })
            if (!lines.Any(l => l.TrimStart().StartsWith($"SET {name} ", StringComparison.OrdinalIgnoreCase)))
                lines.Add($"SET {name} \"enUS\"");
        if (lines.Count == before && File.Exists(configWtf))
            return;
        Directory.CreateDirectory(Path.GetDirectoryName(configWtf)!);
        File.WriteAllLines(configWtf, lines);
    }
}
