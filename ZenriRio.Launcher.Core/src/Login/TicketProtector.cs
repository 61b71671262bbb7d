using System.Security.Cryptography;
using System.Text;

namespace ZenriRio.Launcher.Core.Login;

/// <summary>
/// Keeps the saved ticket readable only by the Windows user who saved it (DPAPI, CurrentUser
/// scope). Bytes that do not unprotect throw CryptographicException.
/// </summary>
public static class TicketProtector
{
    public static byte[] Protect(string ticket)
        => ProtectedData.Protect(Encoding.UTF8.GetBytes(ticket), null, DataProtectionScope.CurrentUser);

    public static string Unprotect(byte[] data)
        => Encoding.UTF8.GetString(ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser));
}
