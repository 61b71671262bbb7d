using System.Security.Cryptography;
using System.Text.Json;

namespace ZenriRio.Launcher.Core.Update;

/// <summary>
/// SHA-256 per file, remembered across launches and keyed by path + size +
/// mtime, so the per-launch verify only re-reads files that changed. The cache
/// is always re-checked against the disk.
/// </summary>
public sealed class HashCache
{
    private readonly string _path;
    private readonly Dictionary<string, Entry> _entries;

    private HashCache(string path, Dictionary<string, Entry> entries)
    {
        _path = path;
        // Keys compare case-insensitively, so differently cased spellings of one Windows path
        // share an entry.
        _entries = new(entries, StringComparer.OrdinalIgnoreCase);
    }

    public static HashCache Load(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                // A file containing just "null" deserializes to null and becomes an empty cache.
                var entries = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(path))
                              ?? new();
                return new HashCache(path, entries);
            }
        }
        catch (JsonException) { /* corrupt cache: start over, hashing is self-healing */ }
        return new HashCache(path, new());
    }

    /// <summary>Drops every remembered entry: the next verify re-hashes from scratch.</summary>
    public void Clear()
    {
        lock (_entries) _entries.Clear();
        Save();
    }

    /// <summary>Lowercase hex SHA-256 of a file, served from the cache when unchanged.</summary>
    public string? GetHash(string fullPath)
    {
        var info = new FileInfo(fullPath);
        if (!info.Exists)
            return null;

        lock (_entries)
        {
            // A hit needs both size and mtime to match; a change to either forces a re-read.
            if (_entries.TryGetValue(fullPath, out var hit)
                && hit.Size == info.Length
                && hit.LastWriteUtcTicks == info.LastWriteTimeUtc.Ticks)
            {
                return hit.Sha256;
            }
        }

        string hash = ComputeSha256(fullPath);
        Record(fullPath, hash);
        return hash;
    }

    /// <summary>Records a freshly hashed download so the next verify skips re-reading it.</summary>
    public void Record(string fullPath, string sha256)
    {
        var info = new FileInfo(fullPath);
        // Parallel downloads call Record concurrently, so every dictionary access takes this lock.
        lock (_entries)
        {
            _entries[fullPath] = new Entry
            {
                Size = info.Length,
                LastWriteUtcTicks = info.LastWriteTimeUtc.Ticks,
                Sha256 = sha256,
            };
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        string json;
        // The lock covers only serialization; the disk write happens outside it.
        lock (_entries) json = JsonSerializer.Serialize(_entries);
        File.WriteAllText(_path, json);
    }

    public static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        // Always 64 lowercase hex characters; callers still compare case-insensitively against the
        // manifest.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private sealed class Entry
    {
        public long Size { get; set; }
        public long LastWriteUtcTicks { get; set; }
        public string? Sha256 { get; set; }
    }
}
