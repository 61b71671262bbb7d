using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenriRio.Launcher.Core.Login;

/// <summary>The outcome of a login: the ticket, or the server's reason for refusing it.</summary>
public sealed record LoginResult(bool Success, string Ticket, string ErrorMessage);

/// <summary>
/// The portal's sign-in service: JSON over HTTPS. A refusal (401) is an answer; an unreachable
/// server or a bad body surfaces as HttpRequestException, TaskCanceledException or JsonException.
/// </summary>
public sealed class LoginClient : IDisposable
{
    /// <summary>The sign-in service.</summary>
    public const string BaseUrl = "https://game-portal.example/api/auth/";

    private readonly HttpClient _http;

    public LoginClient() : this(new HttpClientHandler()) { }

    public LoginClient(HttpMessageHandler handler)
    {
        // Bounded like the manifest fetch, so a stalled server cannot hang the login form.
        _http = new HttpClient(handler) { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromSeconds(15) };
    }

    public async Task<LoginResult> LoginAsync(string email, string password, CancellationToken ct)
    {
        var (refused, reply) = await PostAsync("login", new { email, password }, ct);
        if (refused)
            return new LoginResult(false, "", reply.Error ?? "Wrong email or password.");
        return string.IsNullOrEmpty(reply.Ticket)
            ? throw new JsonException("The login server sent no ticket.")
            : new LoginResult(true, reply.Ticket!, "");
    }

    /// <summary>The names of the game accounts the ticket's account owns.</summary>
    public async Task<List<string>> GetGameAccountsAsync(string ticket, CancellationToken ct)
    {
        var (refused, reply) = await PostAsync("accounts", new { ticket }, ct);
        if (refused)
            throw new HttpRequestException("The login server refused the ticket.");
        return reply.Accounts ?? throw new JsonException("The login server sent no account list.");
    }

    /// <summary>False when the ticket has expired.</summary>
    public async Task<bool> RefreshAsync(string ticket, CancellationToken ct)
        => !(await PostAsync("refresh", new { ticket }, ct)).Refused;

    private async Task<(bool Refused, Reply Reply)> PostAsync(string route, object request, CancellationToken ct)
    {
        using var content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
        using var response = await _http.PostAsync(route, content, ct);
        bool refused = response.StatusCode == HttpStatusCode.Unauthorized;
        if (!refused)
            response.EnsureSuccessStatusCode();
        string body = await response.Content.ReadAsStringAsync();
        // A refusal may come without a body; an accepted request always has one.
        if (refused && body.Length == 0)
            return (true, new Reply());
        return (refused, JsonSerializer.Deserialize<Reply>(body) ?? throw new JsonException("Empty reply."));
    }

    public void Dispose() => _http.Dispose();

    private sealed class Reply
    {
        [JsonPropertyName("ticket")]
        public string? Ticket { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }

        [JsonPropertyName("accounts")]
        public List<string>? Accounts { get; set; }
    }
}
