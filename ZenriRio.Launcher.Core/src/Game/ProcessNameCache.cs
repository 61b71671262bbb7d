/*
 * Deletes an executable's cached friendly name and company values under a current-user registry
 * key, but only when a cached name exists and differs from the given description.
 */
using System.Linq;
using Microsoft.Win32;

namespace ZenriRio.Launcher.Core.Game
{
    public static class ProcessNameCache
    {
        public const string DefaultKeyPath = @"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache";

        private const string FriendlyName = ".FriendlyAppName";
        private const string Company = ".ApplicationCompany";

        /// <summary>
        /// Removes the cached display name and company of an exe when the cached name differs from
        /// <paramref name="description"/>. Returns true when they were removed.
        /// </summary>
        public static bool Refresh(string exePath, string description, string keyPath = DefaultKeyPath)
        {
            // Opened writable because values may be deleted; a missing key means nothing is
            // cached, so nothing is removed.
            using var key = Registry.CurrentUser.OpenSubKey(keyPath, writable: true);
            if (key is null)
                return false;

            // Value names are the exe path plus a suffix, matched ignoring case, so path casing
            // does not matter.
            string? name = key.GetValueNames()
                .FirstOrDefault(n => n.Equals(exePath + FriendlyName, StringComparison.OrdinalIgnoreCase));
            // A non-string value never equals the description, so it counts as stale.
            if (name is null || key.GetValue(name) as string == description)
                return false;

            foreach (var value in key.GetValueNames()
                .Where(n => n.Equals(exePath + FriendlyName, StringComparison.OrdinalIgnoreCase)
                         || n.Equals(exePath + Company, StringComparison.OrdinalIgnoreCase)))
                key.DeleteValue(value, throwOnMissingValue: false);

            return true;
        }
    }
}
