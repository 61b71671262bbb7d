// Stand-in for the game's web services and realm logon server (patch server, news, sign-in, CDN),
// for running the launcher on this machine. It answers on 127.0.0.1 for every stand-in host name;
// stubs/trust makes its certificate and maps the names. Nothing here is the real service.
//
// Usage: dotnet run --project stubs/server [patch folder]
// Env: ZENRIRIO_PATCH_DIR (default ../patch), ZENRIRIO_STUB_CERTS (default /etc/zenririo-stub; tickets.json is kept there).
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using ZenriRio.Launcher.Core.Casc;

var patchDir = Path.GetFullPath(args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("ZENRIRIO_PATCH_DIR") ?? "../patch");
var newsDir = Path.GetFullPath("../news");
var certDir = Environment.GetEnvironmentVariable("ZENRIRIO_STUB_CERTS") ?? "/etc/zenririo-stub";
var accounts = JsonNode.Parse(File.ReadAllText("../accounts.json")).AsArray();
// Tickets kept as ticket -> email beside the certificates, so a saved login outlives a restart.
var ticketsFile = Path.Combine(certDir, "tickets.json");
var tickets = new ConcurrentDictionary<string, JsonNode>(!File.Exists(ticketsFile) ? [] :
    JsonNode.Parse(File.ReadAllText(ticketsFile)).AsObject()
        .Select(t => KeyValuePair.Create(t.Key, accounts.FirstOrDefault(a => (string)a["email"] == (string)t.Value)))
        .Where(t => t.Value is not null));
var cdn = BuildCdn();

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(
    X509Certificate2.CreateFromPemFile(Path.Combine(certDir, "server.pem"), Path.Combine(certDir, "server.key")))));
var app = builder.Build();

// One console line per request.
app.Use(async (ctx, next) =>
{
    await next();
    var range = ctx.Request.Headers.Range.ToString();
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {ctx.Request.Method} https://{ctx.Request.Host}{ctx.Request.Path}"
        + (range.Length > 0 ? $" [{range}]" : "") + $" -> {ctx.Response.StatusCode}");
});

// Patch files and news under /wow_patcher/ on every host name; news first so its images stay out of the manifest.
var types = new FileExtensionContentTypeProvider();
foreach (var dir in new[] { newsDir, patchDir })
    app.UseStaticFiles(new StaticFileOptions
    {
        RequestPath = "/wow_patcher", FileProvider = new PhysicalFileProvider(dir), ContentTypeProvider = types,
        ServeUnknownFileTypes = true, DefaultContentType = "application/octet-stream",
    });

// Built per request, so a ZenriRio.exe dropped into the folder shows up without a restart.
app.MapGet("/wow_patcher/patch_manifest.json", () =>
{
    var manifest = JsonNode.Parse(File.ReadAllText("manifest.template.json")).AsObject();
    manifest["files"] = new JsonArray(Directory.EnumerateFiles(patchDir, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal)
        .Select(f =>
        {
            using var s = File.OpenRead(f);
            return (JsonNode)new JsonObject
            {
                ["path"] = Path.GetRelativePath(patchDir, f).Replace('\\', '/'),
                ["hash"] = Convert.ToHexStringLower(SHA256.HashData(s)),
                ["size"] = s.Length,
            };
        }).ToArray());
    return Results.Text(manifest.ToJsonString(), "application/json");
});

// Sign-in: accounts from stubs/accounts.json, tickets random and written to the tickets file.
app.MapPost("/api/auth/login", (JsonObject body) =>
{
    var account = accounts.FirstOrDefault(a =>
        string.Equals((string)a["email"], (string)body["email"], StringComparison.OrdinalIgnoreCase)
        && (string)a["password"] == (string)body["password"]);
    if (account is null) return Results.Json(new { error = "Wrong email or password." }, statusCode: 401);
    var ticket = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    tickets[ticket] = account;
    lock (tickets)
        File.WriteAllText(ticketsFile, new JsonObject(tickets.Select(t =>
            KeyValuePair.Create(t.Key, t.Value["email"].DeepClone()))).ToJsonString());
    return Results.Ok(new { ticket });
});
app.MapPost("/api/auth/accounts", (JsonObject body) => tickets.TryGetValue((string)body["ticket"] ?? "", out var account)
    ? Results.Ok(new { accounts = account["gameAccounts"].DeepClone() })
    : Unknown());
app.MapPost("/api/auth/refresh", (JsonObject body) => tickets.ContainsKey((string)body["ticket"] ?? "")
    ? Results.Ok(new { })
    : Unknown());

// CDN tables, configs, archives (range requests) and the download list.
app.MapGet("/tables/{name}", (string name) => FromCdn("tables/" + name, "text/plain"));
app.MapGet("/tpr/wow/{**path}", (string path) => FromCdn("tpr/wow/" + path, "application/octet-stream"));
IResult FromCdn(string key, string type) => cdn.TryGetValue(key, out var bytes)
    ? Results.Bytes(bytes, type, enableRangeProcessing: true)
    : Results.NotFound();

// Realm check: the launcher counts the realm online when a connect to :1119 succeeds.
var realm = new TcpListener(IPAddress.Loopback, 1119);
realm.Start();
_ = Task.Run(async () =>
{
    while (true)
    {
        using var client = await realm.AcceptTcpClientAsync();
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} realm connect from {client.Client.RemoteEndPoint} -> closed");
    }
});

Console.WriteLine($"Stand-in servers on 127.0.0.1:443 and :1119; patch folder {patchDir}");
app.Run();

static IResult Unknown() => Results.Json(new { error = "Unknown or expired ticket." }, statusCode: 401);

// A fixed seed, so a build prepared by the launcher stays valid across restarts.
static Dictionary<string, byte[]> BuildCdn()
{
    const string Base = "tpr/wow/";
    var rng = new Random(1119);
    var archives = new[] { new MemoryStream(), new MemoryStream(), new MemoryStream() };
    var blobs = new List<(byte[] EKey, int Archive, uint Offset, int Size, byte Tier)>();
    // Tier 0 (the part needed before PLAY) about 1 MB, tier 1 (the background rest) about 2.5 MB.
    foreach (var (tier, total) in new[] { ((byte)0, 1 << 20), ((byte)1, 5 << 19) })
        for (var done = 0; done < total;)
        {
            var payload = new byte[rng.Next(16 << 10, 128 << 10)];
            rng.NextBytes(payload);
            var blob = "BLTE"u8.ToArray().Concat(new byte[4]).Concat(payload).ToArray(); // header size 0, big-endian
            var a = blobs.Count % archives.Length;
            blobs.Add((MD5.HashData(blob), a, (uint)archives[a].Length, blob.Length, tier));
            archives[a].Write(blob);
            done += blob.Length;
        }

    var files = new Dictionary<string, byte[]>();
    string Put(string kind, byte[] bytes)
    {
        var key = Convert.ToHexStringLower(MD5.HashData(bytes));
        files[$"{Base}{kind}/{key[..2]}/{key[2..4]}/{key}"] = bytes;
        return key;
    }

    var archiveKeys = archives.Select(a => Put("data", a.ToArray())).ToList();
    var buildConfig = Put("config", Encoding.UTF8.GetBytes(
        $"# Build Configuration\n\nroot = {Convert.ToHexStringLower(RandomBytes(rng))}\nbuild-name = ZenriRio-stub-1\n"));
    var cdnConfig = Put("config", Encoding.UTF8.GetBytes($"# CDN Configuration\n\narchives = {string.Join(' ', archiveKeys)}\n"));

    var list = new DownloadList { BuildConfig = buildConfig, CdnConfig = cdnConfig };
    list.Archives.AddRange(archiveKeys);
    list.Entries.AddRange(blobs.Select(b => new DownloadEntry(b.EKey, b.Archive, b.Offset, b.Size, b.Tier)));
    using var gz = new MemoryStream();
    list.Write(gz);
    files[Base + "predownload.bin.gz"] = gz.ToArray();

    files["tables/versions"] = Encoding.UTF8.GetBytes(
        $"Region!STRING:0|BuildConfig!HEX:16|CDNConfig!HEX:16\nus|{buildConfig}|{cdnConfig}\n");
    files["tables/cdns"] = Encoding.UTF8.GetBytes(
        "Name!STRING:0|Path!STRING:0|Hosts!STRING:0\nus|tpr/wow|zenririo.example cdn.other.example\n");
    Console.WriteLine($"CDN: {blobs.Count} blobs in {archives.Length} archives; tier 0 {list.TierBytes(0)} bytes, tier 1 {list.TierBytes(1)} bytes");
    return files;
}

static byte[] RandomBytes(Random rng)
{
    var bytes = new byte[16];
    rng.NextBytes(bytes);
    return bytes;
}
