/*
 * Tests the news client against the local server: items are parsed from news.json, and their
 * images are downloaded into a cache folder once and then served from disk. An item without an
 * image yields no file.
 */
using System.Text;
using ZenriRio.Launcher.Core.News;

namespace ZenriRio.Launcher.Tests;

public class NewsTests
{
    [Fact]
    public async Task FeedItemsAndImagesCachedOnce()
    {
        using var server = new LocalServer();
        using var cache = new TempDir();
        using var http = new HttpClient();
        server.Files["/news.json"] = Encoding.UTF8.GetBytes(
            """{"items":[{"title":"Rifts","text":"Open now","image":"news/rift.png","link":"https://x.example/rift"},{"title":"Plain","text":"","link":""}]}""");
        // The image path in the feed is relative and resolves against the server's base URL.
        server.Files["/news/rift.png"] = [1, 2, 3];

        var feed = await NewsClient.FetchAsync(http, server.BaseUrl, default);
        Assert.Equal(("Rifts", "Open now", "https://x.example/rift"), (feed.Items[0].Title, feed.Items[0].Text, feed.Items[0].Link));

        string? first = await NewsClient.GetImageAsync(http, server.BaseUrl, feed.Items[0].Image, cache.Path, default);
        string? second = await NewsClient.GetImageAsync(http, server.BaseUrl, feed.Items[0].Image, cache.Path, default);
        // The second call returns the same cached file path.
        Assert.Equal(first, second);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(first!));
        // Exactly one request reached the server, which shows the second call was served from the
        // cache.
        Assert.Equal(1, server.Count("/news/rift.png"));
        // The second item has no "image" field, so no file is produced.
        Assert.Null(await NewsClient.GetImageAsync(http, server.BaseUrl, feed.Items[1].Image, cache.Path, default));
    }
}
