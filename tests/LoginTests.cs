/*
 * Tests the login client against an in-memory HTTP handler, the protection of saved tickets, and
 * the registry launch options. The handler imitates the sign-in service's routes, so no network is
 * used. The registry test writes under its own test key, so the real key stays untouched.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using ZenriRio.Launcher.Core.Game;
using ZenriRio.Launcher.Core.Login;

namespace ZenriRio.Launcher.Tests;

public class LoginTests
{
    /// <summary>A sign-in service with one account, answering the routes LoginClient calls.</summary>
    sealed class SignIn : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The route is chosen by path and by substrings of the JSON body: a password of
            // "right" logs in, and only ticket t1 is accepted for accounts and refresh. Everything
            // else gets 401 with an empty body.
            string body = await request.Content!.ReadAsStringAsync();
            (HttpStatusCode status, string reply) = request.RequestUri!.AbsolutePath switch
            {
                "/api/auth/login" when body.Contains("\"password\":\"right\"") => (HttpStatusCode.OK, """{"ticket":"t1"}"""),
                "/api/auth/login" => (HttpStatusCode.Unauthorized, """{"error":"Wrong email or password."}"""),
                "/api/auth/accounts" when body.Contains("\"t1\"") => (HttpStatusCode.OK, """{"accounts":["WoW1","WoW2"]}"""),
                "/api/auth/refresh" when body.Contains("\"t1\"") => (HttpStatusCode.OK, "{}"),
                _ => (HttpStatusCode.Unauthorized, ""),
            };
            return new HttpResponseMessage(status) { Content = new StringContent(reply, Encoding.UTF8, "application/json") };
        }
    }

    [Fact]
    public async Task LoginGivesTicketAndAccountsOrTheServersRefusal()
    {
        // LoginClient takes the handler in place of a real network stack.
        using var client = new LoginClient(new SignIn());
        var result = await client.LoginAsync("a@b", "right", default);
        Assert.True(result.Success);
        Assert.Equal(["WoW1", "WoW2"], await client.GetGameAccountsAsync(result.Ticket, default));
        Assert.True(await client.RefreshAsync(result.Ticket, default));

        // The refusal is a result with Success false, not an exception, and the server's "error"
        // text becomes ErrorMessage.
        var refused = await client.LoginAsync("a@b", "wrong", default);
        Assert.False(refused.Success);
        Assert.Equal("Wrong email or password.", refused.ErrorMessage);
        // An unknown ticket gets 401 from the handler, which RefreshAsync reports as false.
        Assert.False(await client.RefreshAsync("unknown", default));
    }

    [Fact]
    public void TicketProtectorRoundTripsAndRejectsAlteredBytes()
    {
        byte[] saved = TicketProtector.Protect("ticket-1");
        Assert.Equal("ticket-1", TicketProtector.Unprotect(saved));
        // Flipping one byte in the middle of the protected data must make Unprotect throw some
        // CryptographicException.
        saved[saved.Length / 2] ^= 0x55;
        Assert.ThrowsAny<CryptographicException>(() => TicketProtector.Unprotect(saved));
    }

    [Fact]
    public void LaunchOptionsAreClearedOnLogout()
    {
        const string keyPath = @"Software\ZenriRioTests\Launch Options";
        // The values are written under HKEY_CURRENT_USER; GameAccount holds the session's account
        // name.
        LaunchOptionsRegistry.Write(keyPath, new LoginSession("t1", "WoW1"));
        using (var key = Registry.CurrentUser.OpenSubKey(keyPath))
            Assert.Equal("WoW1", key?.GetValue("GameAccount"));
        LaunchOptionsRegistry.Clear(keyPath);
        // Clear deletes the whole key, not just its values.
        Assert.Null(Registry.CurrentUser.OpenSubKey(keyPath));
    }
}
