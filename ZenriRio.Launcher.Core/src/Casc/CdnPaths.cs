using ZenriRio.Launcher.Core.Update;

namespace ZenriRio.Launcher.Core.Casc;

/// <summary>
/// Production build and CDN config keys, with the base URL objects are fetched from.
/// </summary>
public sealed record CdnEndpoint(string BuildConfig, string CdnConfig, string BaseUrl);

/// <summary>Resolves production CDN names and URLs from the configured version/CDN tables.</summary>
public static class CdnPaths
{
    private const string OurHost = "zenririo.example";

    /// <summary>
    /// Production endpoint from the configured tables. Null unless both tables are configured and the CDN table
    /// lists our host.
    /// </summary>
    public static async Task<CdnEndpoint?> ResolveAsync(HttpClient http, CdnSettings? cdn, CancellationToken ct)
    {
        if (cdn is null || string.IsNullOrEmpty(cdn.Versions) || string.IsNullOrEmpty(cdn.Cdns)) return null;
        var versions = Row(await http.GetStringAsync(cdn.Versions, ct));
        var hosts = Row(await http.GetStringAsync(cdn.Cdns, ct));
        // Both tables need at least three columns, and the third host column is a space-separated
        // list that must name our host.
        if (versions is null || hosts is null || versions.Length < 3 || hosts.Length < 3
            || !hosts[2].Split(' ').Contains(OurHost)) return null;
        // Versions columns 1 and 2 are the build and CDN config keys; hosts column 1 is the path
        // under the host.
        return new CdnEndpoint(versions[1], versions[2], "https://zenririo.example/" + hosts[1]);
    }

    /// <summary>
    /// Skips blank lines, lines starting with '#' and any line containing '!'; the first remaining
    /// line is split on '|', or null if none is left.
    /// </summary>
    private static string[]? Row(string table) => table.Split('\n')
        .Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#') && !l.Contains('!'))
        .Select(l => l.Split('|')).FirstOrDefault();

    /// <summary>
    /// Archive or loose data blob path under the production host.
    /// </summary>
    public static string DataUrl(CdnEndpoint cdn, string key)
        => $"{cdn.BaseUrl}/data/{key[..2]}/{key.Substring(2, 2)}/{key}";

    /// <summary>Config path under the production host.</summary>
    public static string ConfigUrl(CdnEndpoint cdn, string key)
        => $"{cdn.BaseUrl}/config/{key[..2]}/{key.Substring(2, 2)}/{key}";
}
