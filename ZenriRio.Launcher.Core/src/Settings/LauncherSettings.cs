using System.Text.Json;

namespace ZenriRio.Launcher.Core.Settings;

/// <summary>
/// The launcher's own settings, persisted under the game folder tree
/// (_launcher\settings.json) so they survive self-update and shortcut changes.
/// </summary>
public sealed class LauncherSettings
{
    // The saved login ticket and e-mail, as stored by the caller.
    public string? SavedTicket { get; set; }
    public string? SavedEmail { get; set; }

    // The account the game was last launched under: remembered as the next
    // run's selection.
    public string? LastGameAccount { get; set; }

    // The manifest version the launcher last finished updating to.
    public string? LastCompletedManifestVersion { get; set; }

    // The pre-download build the cache was warmed for.
    public string? PreparedBuild { get; set; }

    // Window geometry, restored on launch: the last normal-state bounds as
    // [left, top, width, height] -- absent on a fresh install.
    public int[]? WindowBounds { get; set; }
    /// <summary>
    /// Restored together with WindowBounds, so a maximized window still returns to its last normal
    /// size.
    /// </summary>
    public bool WindowMaximized { get; set; }
    /// <summary>
    /// Defaults to true, and a settings file without this key keeps that default.
    /// </summary>
    public bool ClearCacheOnLaunch { get; set; } = true;

    public static LauncherSettings Load(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(path)) ?? new();
        }
        catch (JsonException) { /* corrupt settings: start fresh rather than block launch */ }
        return new();
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written indented, and the file holds the saved ticket in whatever form the caller stored
        // it.
        File.WriteAllText(path, JsonSerializer.Serialize(this, WriteOptions));
    }

    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
}
