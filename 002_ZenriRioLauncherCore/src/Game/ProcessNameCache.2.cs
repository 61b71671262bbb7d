using Microsoft.Win32;

namespace ZenriRio.Launcher.Core.Game;

public static class ProcessNameCache {
    public const string DefaultKeyPath = @"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache";
    const string FriendlyName = ".FriendlyAppName";
    const string Company      = ".ApplicationCompany";

    /// <summary>
    /// Removes the cached display name entries for <paramref name="exePath"/> when the cached name
    /// differs from <paramref name="description"/>. Returns true if entries were removed.
    /// </summary>
    public static bool Refresh(string exePath, string description, string keyPath = DefaultKeyPath) {
        using var key = Registry.CurrentUser.OpenSubKey(keyPath, writable: true);
        if (key == null) return false;

        // Names are the full executable path plus a suffix, matched ignoring case.
        var nameValue = key.GetValueNames()
                        .FirstOrDefault(n => n.Equals(exePath + FriendlyName, StringComparison.OrdinalIgnoreCase));
        // Without a cached name nothing is removed, not even a leftover Company entry.
        if (nameValue == null) return false;
        // A value that is not a string reads as null, so it counts as differing and gets removed.
        if (key.GetValue(nameValue) as string == description) return false;

        // Drop the Company entry too.
        foreach (var v in key.GetValueNames().Where(n =>
                     n.Equals(exePath + FriendlyName, StringComparison.OrdinalIgnoreCase) ||
                     n.Equals(exePath + Company, StringComparison.OrdinalIgnoreCase)))
            key.DeleteValue(v, throwOnMissingValue: false);
        return true;
    }
}
