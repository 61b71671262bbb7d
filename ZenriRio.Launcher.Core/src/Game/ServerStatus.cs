/*
 * Reports a server online when a TCP connection opens within timeoutMs; the parameterless overload
 * probes a fixed host and port for 3000 ms.
 */
using System.Net.Sockets;

namespace ZenriRio.Launcher.Core.Game
{
    public static class ServerStatus
    {
        public static Task<bool> IsOnlineAsync()
            => IsOnlineAsync("logon.gameservice.example", 1119, 3000);

        public static async Task<bool> IsOnlineAsync(string host, int port, int timeoutMs = 3000)
        {
            try
            {
                using var client = new TcpClient();
                // Cancellation after timeoutMs ends the connect attempt, which the catch turns
                // into false just like a socket error.
                using var timeout = new CancellationTokenSource(timeoutMs);
                await client.ConnectAsync(host, port, timeout.Token);
                return true;
            }
            catch (Exception ex) when (ex is SocketException or OperationCanceledException)
            {
                return false;
            }
        }
    }
}
