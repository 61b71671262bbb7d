using System.Text.Json;

namespace ZenriRio.Launcher.Core.Update;

/// <summary>
/// Fetches and parses the served manifest. A test intercept
/// (env var MM_TEST_MANIFEST=&lt;file&gt;) swaps the network for a local file
/// so update-pass scenarios run offline.
/// </summary>
public static class ManifestClient
{
    public static Manifest Parse(string json)
    {
        var manifest = JsonSerializer.Deserialize<Manifest>(json)
            ?? throw new InvalidDataException("The patch manifest is empty.");
        // Every entry is validated up front, so one bad entry fails the manifest before any file
        // is touched.
        if (manifest.Files is null
            || manifest.Files.Any(f => string.IsNullOrEmpty(f.Path) || string.IsNullOrEmpty(f.Hash)))
            throw new InvalidDataException("The patch manifest has an entry without a path or hash.");
        return manifest;
    }

    public static async Task<Manifest> FetchAsync(HttpClient http, CancellationToken ct)
    {
        // The local test file is read without the 15-second cap.
        string? test = Environment.GetEnvironmentVariable("MM_TEST_MANIFEST");
        if (!string.IsNullOrEmpty(test))
            return Parse(await File.ReadAllTextAsync(test, ct));

        // Bounded, so a stalled server cannot hang the launcher in front of the
        // user. The caller decides what an unreachable manifest means.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The cap covers the whole request, body included, not just the connect.
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        return Parse(await http.GetStringAsync(LauncherPaths.PatchBaseUrl + "patch_manifest.json", timeout.Token));
    }

    /// <summary>
    /// The served file for a manifest path, each segment escaped on its own so
    /// the separators between them survive.
    /// </summary>
    public static string FileUrl(string baseUrl, string relativePath) =>
        baseUrl + string.Join("/", relativePath.Split('/').Select(Uri.EscapeDataString));
}
