using System.Text.Json;
using System.Text.Json.Serialization;
using ZenriRio.Launcher.Core.Update;

namespace ZenriRio.Launcher.Core.News;

/// <summary>The served news.json: the items the news cards show, newest first.</summary>
public sealed class NewsFeed
{
    [JsonPropertyName("items")]
    public List<NewsItem> Items { get; set; } = new();
}

public sealed class NewsItem
{
    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("text")]
    public string Text { get; set; } = "";

    /// <summary>The image's path under the news base URL; absent for an item without one.</summary>
    [JsonPropertyName("image")]
    public string? Image { get; set; }

    [JsonPropertyName("link")]
    public string Link { get; set; } = "";
}

/// <summary>Fetches the news feed and its images; fetch failures propagate to the caller.</summary>
public static class NewsClient
{
    public static async Task<NewsFeed> FetchAsync(HttpClient http, string baseUrl, CancellationToken ct)
        => JsonSerializer.Deserialize<NewsFeed>(await http.GetStringAsync(baseUrl + "news.json", ct))
           ?? new NewsFeed();

    /// <summary>
    /// The local copy of an item's image: downloaded once into cacheDir, named after the image's
    /// file name, and taken from there afterwards. Null when the item names no image.
    /// </summary>
    public static async Task<string?> GetImageAsync(HttpClient http, string baseUrl, string? image,
        string cacheDir, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(image))
            return null;
        string path = Path.Combine(cacheDir, Path.GetFileName(image));
        if (File.Exists(path))
            return path;

        byte[] data = await http.GetByteArrayAsync(ManifestClient.FileUrl(baseUrl, image!), ct);
        Directory.CreateDirectory(cacheDir);
        File.WriteAllBytes(path, data);
        return path;
    }
}
