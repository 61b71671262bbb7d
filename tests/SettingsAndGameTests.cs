/*
 * Tests cover three things: loading launcher settings from JSON, probing whether a realm's TCP
 * port accepts connections, and refreshing the cached process name in the registry. Each test
 * creates its own temp directory, socket listener or registry key and removes it when done, so the
 * tests do not depend on one another.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using ZenriRio.Launcher.Core.Game;
using ZenriRio.Launcher.Core.Settings;

namespace ZenriRio.Launcher.Tests;

public class SettingsAndGameTests
{
    [Fact]
    public void SettingsKeepDefaultsForMissingKeysAndCorruptFiles()
    {
        using var dir = new TempDir();
        // A file that holds only SavedEmail must still load ClearCacheOnLaunch as true, so keys
        // that are absent keep their default values.
        Assert.True(LauncherSettings.Load(dir.File("a.json", """{"SavedEmail":"a@b"}""")).ClearCacheOnLaunch);
        // Invalid JSON must not throw; Load falls back to a default instance with no saved email.
        var corrupt = LauncherSettings.Load(dir.File("b.json", "{oops"));
        Assert.True(corrupt.ClearCacheOnLaunch);
        Assert.Null(corrupt.SavedEmail);
    }

    [Fact]
    public async Task RealmIsOnlineOnlyWhenItsPortAccepts()
    {
        // Port 0 lets the OS pick a free port, which is only known from LocalEndpoint after Start.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Assert.True(await ServerStatus.IsOnlineAsync("127.0.0.1", port));
        listener.Stop();
        // Once the listener is stopped, nothing accepts on that port, so the same probe must
        // report the realm offline.
        Assert.False(await ServerStatus.IsOnlineAsync("127.0.0.1", port));
    }

    [Fact]
    public void ProcessNameCacheDropsOnlyADifferingName()
    {
        const string keyPath = @"Software\ZenriRioTests\MuiCache";
        const string exe = @"C:\Games\ZenriRio.exe";
        using (var key = Registry.CurrentUser.CreateSubKey(keyPath))
        {
            key.SetValue(exe + ".FriendlyAppName", "Old name");
            key.SetValue(exe + ".ApplicationCompany", "Old company");
        }
        try
        {
            // The stored FriendlyAppName differs from "ZenriRio", so Refresh returns true and, as
            // the next check shows, removes every value for that exe, including the company.
            Assert.True(ProcessNameCache.Refresh(exe, "ZenriRio", keyPath));
            using (var key = Registry.CurrentUser.OpenSubKey(keyPath, writable: true)!)
            {
                Assert.Empty(key.GetValueNames());
                key.SetValue(exe + ".FriendlyAppName", "ZenriRio");
            }
            // When the stored name already matches, Refresh returns false and leaves the value in
            // place.
            Assert.False(ProcessNameCache.Refresh(exe, "ZenriRio", keyPath));
            using (var key = Registry.CurrentUser.OpenSubKey(keyPath)!)
                Assert.Equal("ZenriRio", key.GetValue(exe + ".FriendlyAppName"));
        }
        finally
        {
            Registry.CurrentUser.DeleteSubKeyTree(keyPath, throwOnMissingSubKey: false);
        }
    }
}
