namespace ZenriRio.Launcher.Core.Update;

/// <summary>
/// Manifest paths arrive from the served manifest, so a path is never trusted
/// until it resolves inside the game root: no <c>..</c> escapes, no absolute and
/// no drive-qualified forms.
/// </summary>
public static class PathGuard
{
    /// <summary>The normalized full path for a root-relative manifest path; throws when it escapes the root.</summary>
    public static string Resolve(string root, string relative)
    {
        // The ':' check rejects drive and stream forms such as "a.txt:s".
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(':'))
            throw new InvalidDataException($"Rejected manifest path '{relative}'.");

        // The trailing separator stops root C:\G from accepting the sibling C:\Games.
        string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(rootFull, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Rejected manifest path '{relative}'.");
        return full;
    }
}
