using Microsoft.Win32;
using ZenriRio.Launcher.Core.Login;

namespace ZenriRio.Launcher.Core.Game;

/// <summary>
/// The launch options that hand a login to the game client: values under HKCU\&lt;keyPath&gt;.
/// </summary>
public static class LaunchOptionsRegistry
{
    public static void Write(string keyPath, LoginSession session)
    {
        using var key = Registry.CurrentUser.CreateSubKey(keyPath);
        key.SetValue("Ticket", session.Ticket);
        key.SetValue("GameAccount", session.GameAccount);
    }

    /// <summary>Removes the stored launch options; nothing stored is not an error.</summary>
    public static void Clear(string keyPath)
        => Registry.CurrentUser.DeleteSubKeyTree(keyPath, throwOnMissingSubKey: false);
}
