/*
 * Test helpers: a loopback HTTP server that serves a dictionary of bodies and logs every requested
 * path, and a temp folder that removes itself. The server answers on a background task until it is
 * disposed. Requests is shared between that task and the test, so both sides touch it under its
 * lock.
 */
using System.Net;
using System.Net.Sockets;

// Tests set process-wide state (MM_TEST_MANIFEST, PATH, the registry), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenriRio.Launcher.Tests;

/// <summary>An HTTP server on 127.0.0.1 serving fixed bodies by path, byte ranges included.</summary>
sealed class LocalServer : IDisposable
{
    readonly HttpListener _listener = new();

    public Dictionary<string, byte[]> Files { get; } = new();
    public List<string> Requests { get; } = new();
    public string BaseUrl { get; }

    public LocalServer()
    {
        // Binding to port 0 lets the OS pick a free port; the probe is stopped right away so
        // HttpListener can claim that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        // The serving loop runs unawaited for the server's lifetime.
        _ = Task.Run(ServeAsync);
    }

    /// <summary>
    /// Counts exact path matches, so "/a" and "/a/" are counted separately.
    /// </summary>
    public int Count(string path) { lock (Requests) return Requests.Count(r => r == path); }

    async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener, which ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            string path = context.Request.Url!.AbsolutePath;
            lock (Requests) Requests.Add(path);
            var response = context.Response;
            if (Files.TryGetValue(path, out var body))
            {
                // "bytes=first-last", inclusive.
                if (context.Request.Headers["Range"] is { } range)
                {
                    // Substring(6) skips "bytes=". For example, "bytes=2-4" on a 10-byte body
                    // gives bounds [2,4] and returns Take(3), bytes 2 to 4, with status 206.
                    var bounds = range.Substring(6).Split('-').Select(int.Parse).ToArray();
                    body = body.Skip(bounds[0]).Take(bounds[1] - bounds[0] + 1).ToArray();
                    response.StatusCode = 206;
                }
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
            else
                response.StatusCode = 404;
            // Close sends the response, including a 404 with an empty body.
            response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>A fresh folder under the temp folder, deleted afterwards.</summary>
sealed class TempDir : IDisposable
{
    /// <summary>
    /// A GUID-named folder, so parallel or repeated runs never share a folder.
    /// </summary>
    public string Path { get; } = Directory.CreateDirectory(
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zr-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// The parent folders are always created. When text is null, no file is written and only the
    /// path is returned.
    /// </summary>
    public string File(string relative, string? text = null)
    {
        string full = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        if (text is not null)
            System.IO.File.WriteAllText(full, text);
        return full;
    }

    public void Dispose()
    {
        // Files that are still locked make the delete fail with IOException; that is ignored,
        // leaving the folder behind.
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}
