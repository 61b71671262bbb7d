using System.ComponentModel;
using System.Diagnostics;

namespace ZenriRio.Launcher.Core;

/// <summary>Opens links in the user's browser, through the shell.</summary>
public static class Browser
{
    /// <summary>
    /// A link that cannot be opened is logged, never thrown into the click handler that asked.
    /// </summary>
    public static void Open(string url)
    {
        try
        {
            // Mono's shell execute never reaches xdg-open, so outside Windows the opener is started
            // directly.
            var start = Environment.OSVersion.Platform == PlatformID.Unix
                ? new ProcessStartInfo("xdg-open", url) { UseShellExecute = false }
                : new ProcessStartInfo(url) { UseShellExecute = true };
            Process.Start(start)?.Dispose();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            Log.Info($"Could not open {url}: {ex.Message}");
        }
    }
}
