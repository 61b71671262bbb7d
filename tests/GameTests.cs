/*
 * Tests starting the game and opening links. Each uses small shell scripts that stand in for the
 * client and the browser and record how they were called. The tests poll for the file a script
 * writes, because the launched processes run on their own. State changed outside the temp folders,
 * such as the registry key and PATH, is restored in finally blocks.
 */
using System.Diagnostics;
using Microsoft.Win32;
using ZenriRio.Launcher.Core;
using ZenriRio.Launcher.Core.Casc;
using ZenriRio.Launcher.Core.Game;
using ZenriRio.Launcher.Core.Login;

namespace ZenriRio.Launcher.Tests;

public class GameTests
{
    [Fact]
    public async Task PlayClearsTheCacheHandsOverTheLoginAndStartsTheClient()
    {
        using var game = new TempDir();
        game.File("_retail_/Cache/old.wdb", "x");
        // The client: records its arguments and working folder.
        string wow = game.File("_retail_/Wow.exe", "#!/bin/sh\necho \"$@\" > \"$PWD/started.txt\"\n");
        // The fake client is a shell script, so it must be marked executable; this needs a system
        // with chmod.
        Process.Start("chmod", $"+x \"{wow}\"")!.WaitForExit();

        try
        {
            // With clearCache set, StartAsync deletes the cache folder, writes .build.info, stores
            // the login in the registry and launches the client.
            await GameStarter.StartAsync(game.Path, clearCache: true,
                new CdnEndpoint("b0b0", "c0c0", "https://zenririo.example/tpr/wow"), new LoginSession("t1", "WoW2"));

            // The whole cache folder is gone, not just the old file inside it.
            Assert.False(Directory.Exists(LauncherPaths.CacheDir(game.Path)));
            Assert.Contains("b0b0|c0c0|https://zenririo.example/tpr/wow", File.ReadAllText(Path.Combine(game.Path, ".build.info")));
            using (var key = Registry.CurrentUser.OpenSubKey(GameStarter.LaunchOptionsKey))
                Assert.Equal(("t1", "WoW2"), (key?.GetValue("Ticket"), key?.GetValue("GameAccount")));
            string started = Path.Combine(game.Path, "_retail_", "started.txt");
            // Waits up to 50 × 100 ms, which is 5 seconds, for the script to write its output.
            for (int i = 0; i < 50 && !File.Exists(started); i++)
                await Task.Delay(100);
            // The script writes $PWD/started.txt, so finding the file under _retail_ proves the
            // client started with _retail_ as its working folder.
            Assert.Equal("-launcherlogin", File.ReadAllText(started).Trim());
        }
        finally
        {
            // Removes the ticket from the shared registry key, even when an assertion failed.
            LaunchOptionsRegistry.Clear(GameStarter.LaunchOptionsKey);
        }
    }

    [Fact]
    public async Task PlayWithoutTheClientThrowsAReadableMessage()
    {
        using var game = new TempDir();
        // A null endpoint and a null session are enough, because the missing client is reported
        // first.
        var error = await Assert.ThrowsAsync<FileNotFoundException>(() => GameStarter.StartAsync(game.Path, false, null, null));
        Assert.Contains("Wow.exe", error.Message);
    }

    [Fact]
    public async Task LinksGoToTheBrowserAndWithoutOneAreOnlyLogged()
    {
        using var bin = new TempDir();
        string opener = bin.File("xdg-open", "#!/bin/sh\necho \"$1\" > \"${0%/*}/opened.txt\"\n");
        Process.Start("chmod", $"+x \"{opener}\"")!.WaitForExit();
        string path = Environment.GetEnvironmentVariable("PATH")!;
        try
        {
            // With PATH reduced to the temp folder, the fake xdg-open is the only opener that can
            // be found.
            Environment.SetEnvironmentVariable("PATH", bin.Path);
            Browser.Open("https://www.game-portal.example/");
            string opened = Path.Combine(bin.Path, "opened.txt");
            for (int i = 0; i < 50 && !File.Exists(opened); i++)
                await Task.Delay(100);
            Assert.Equal("https://www.game-portal.example/", File.ReadAllText(opened).Trim());

            // With no opener left, Open must return without throwing.
            File.Delete(opener);
            Browser.Open("https://www.game-portal.example/");
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
