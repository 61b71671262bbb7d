namespace ZenriRio.Launcher.Core;

/// <summary>
/// Where the launcher lives inside the game folder tree: its own state sits in
/// a separate folder next to the game folder.
/// </summary>
public static class LauncherPaths
{
    /// <summary>The web server the patch is pulled from.</summary>
    public const string PatchBaseUrl = "https://patch-server.example/wow_patcher/";

    /// <summary>Our own executable; the manifest entry that updates the launcher.</summary>
    public const string ExeName = "ZenriRio.exe";

    /// <summary>Launcher state: log, settings, hash cache. Never patcher-managed.</summary>
    public static string DataDir(string gameRoot) =>
        Path.Combine(gameRoot, "_launcher");

    /// <summary>
    /// Every launcher state file shares DataDir, so creating that one folder is enough before
    /// writing any of them.
    /// </summary>
    public static string LogFile(string gameRoot) =>
        Path.Combine(DataDir(gameRoot), "launcher.log");

    public static string SettingsFile(string gameRoot) =>
        Path.Combine(DataDir(gameRoot), "settings.json");

    public static string HashCacheFile(string gameRoot) =>
        Path.Combine(DataDir(gameRoot), "hashcache.json");

    public static string NewsDir(string gameRoot) =>
        Path.Combine(DataDir(gameRoot), "news");

    /// <summary>Marker the one-time legacy-launcher-and-Arctium cleanup writes when it finishes.</summary>
    public static string CleanupMarker(string gameRoot) =>
        Path.Combine(DataDir(gameRoot), "cleanup.done");

    /// <summary>The game folder.</summary>
    public static string RetailDir(string gameRoot) =>
        Path.Combine(gameRoot, "_retail_");

    /// <summary>
    /// Config.wtf sits under the game folder rather than the data folder: game root C:\G gives
    /// C:\G\_retail_\WTF\Config.wtf.
    /// </summary>
    public static string ConfigWtf(string gameRoot) =>
        Path.Combine(RetailDir(gameRoot), "WTF", "Config.wtf");

    /// <summary>
    /// The game cache also lives under _retail_, outside the launcher's own data folder.
    /// </summary>
    public static string CacheDir(string gameRoot) =>
        Path.Combine(RetailDir(gameRoot), "Cache");

    /// <summary>Where the pre-download writes the prepared build (CASC files).</summary>
    public static string DataFolder(string gameRoot) =>
        Path.Combine(gameRoot, "Data", "data");

    /// <summary>Marks a pre-download in progress so a crash is resumable.</summary>
    public static string PredownloadLock(string gameRoot) =>
        Path.Combine(DataDir(gameRoot), "predownload.lock");

    /// <summary>
    /// The build string goes into the file name unchanged: build "1.2" gives
    /// _launcher\predownload_1.2.bin.gz.
    /// </summary>
    public static string DownloadListFile(string gameRoot, string build) =>
        Path.Combine(DataDir(gameRoot), $"predownload_{build}.bin.gz");
}
