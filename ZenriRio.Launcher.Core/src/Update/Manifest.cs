using System.Text.Json.Serialization;

namespace ZenriRio.Launcher.Core.Update;

/// <summary>
/// The served patch set: patch_manifest.json. version/cdn/files/removePaths
/// are the core shape, legacyCleanup/predownload ride alongside.
/// </summary>
public sealed class Manifest
{
    [JsonPropertyName("version")]
    public string? Version { get; set; }

    [JsonPropertyName("cdn")]
    public CdnSettings? Cdn { get; set; }

    [JsonPropertyName("legacyCleanup")]
    public bool LegacyCleanup { get; set; }

    [JsonPropertyName("predownload")]
    public PredownloadSettings? Predownload { get; set; }

    /// <summary>
    /// An absent key gives an empty list; an explicit null is rejected by ManifestClient.Parse.
    /// </summary>
    [JsonPropertyName("files")]
    public List<ManifestFile> Files { get; set; } = new();

    /// <summary>Addon folders the retail addon cull removes.</summary>
    [JsonPropertyName("removePaths")]
    public List<string> RemovePaths { get; set; } = new();
}

public sealed class ManifestFile
{
    [JsonPropertyName("path")]
    public string Path { get; set; }

    [JsonPropertyName("hash")]
    public string Hash { get; set; }

    /// <summary>
    /// Size drives the byte totals and the download order; after a download only the hash is
    /// checked.
    /// </summary>
    [JsonPropertyName("size")]
    public long Size { get; set; }
}

/// <summary>Where the game content comes from (CDN details arrive via the manifest).</summary>
public sealed class CdnSettings
{
    [JsonPropertyName("versions")]
    public string? Versions { get; set; }

    [JsonPropertyName("cdns")]
    public string? Cdns { get; set; }
}

/// <summary>
/// The optional <c>predownload</c> block: the download list to pre-fetch and
/// the bandwidth budget to pace it with.
/// </summary>
public sealed class PredownloadSettings
{
    [JsonPropertyName("list")]
    public string? List { get; set; }

    /// <summary>
    /// Both budgets are in kilobits per second.
    /// </summary>
    [JsonPropertyName("startKbps")]
    public int StartKbps { get; set; }

    [JsonPropertyName("restKbps")]
    public int RestKbps { get; set; }
}
