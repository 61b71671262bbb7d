using System.Diagnostics;
using ZenriRio.Launcher.Core.Casc;
using ZenriRio.Launcher.Core.Login;

namespace ZenriRio.Launcher.Core.Game;

/// <summary>Starts the game client from the game folder, handing it the CDN and the login.</summary>
public static class GameStarter
{
    /// <summary>Where the client reads the launch options; logging out clears the same key.</summary>
    public const string LaunchOptionsKey = @"Software\Custom Game Server Dev\Battle.net\Launch Options\WoW";

    /// <summary>Each step is logged; a missing client throws with a readable message.</summary>
    public static Task StartAsync(string gameRoot, bool clearCache, CdnEndpoint? cdn, LoginSession? session)
        => Task.Run(() =>
        {
            string retail = LauncherPaths.RetailDir(gameRoot);
            string exe = Path.Combine(retail, "Wow.exe");
            if (!File.Exists(exe))
                throw new FileNotFoundException($"The game was not found: {exe} is missing.", exe);

            string cache = LauncherPaths.CacheDir(gameRoot);
            if (clearCache && Directory.Exists(cache))
            {
                Log.Info($"Clearing the game cache {cache}");
                Directory.Delete(cache, recursive: true);
            }

            if (cdn is not null)
            {
                // The same kind of pipe table as the CDN's own: a typed header, then one row.
                Log.Info($"Writing .build.info for build {cdn.BuildConfig}");
                File.WriteAllText(Path.Combine(gameRoot, ".build.info"),
                    "Build Key!HEX:16|CDN Key!HEX:16|CDN Path!STRING:0\n"
                    + $"{cdn.BuildConfig}|{cdn.CdnConfig}|{cdn.BaseUrl}\n");
            }

            var start = new ProcessStartInfo(exe) { WorkingDirectory = retail, UseShellExecute = false };
            if (session is not null)
            {
                Log.Info($"Handing the login of game account {session.GameAccount} to the game");
                LaunchOptionsRegistry.Write(LaunchOptionsKey, session);
                start.Arguments = "-launcherlogin";
            }

            Log.Info($"Starting {exe}");
            Process.Start(start)?.Dispose();
        });
}
