using System.Buffers.Binary;

namespace ZenriRio.Launcher.Core.Casc;

/// Client-style CASC storage: data.### archives + bucketed .idx indexes in the target install's own Data folder

/// Entries are referenced by sixteen bucketed .idx index files. Archives are capped at 1 GiB and
/// read straight from the offset the index names, so launchers and the client read each other's files.
public sealed class CascStorage
{
    
    /// <summary>Buffered, crash-safe indexing budget: archive bytes written before committing indexes to disk.</summary>
    public const long BatchBytes = 256L << 20;
    /// <summary>Deletes the <c>shmem</c> lock file at each commit boundary.</summary>
    public const bool DeleteShmemOnCommit = true;

    /// <summary>
    /// 30-byte frame header: byte-reversed 16-byte key, int32 frame size at 16, checksum at 22; the
    /// other bytes stay zero.
    /// </summary>
    private const int HeaderSize = 0x1E;
    private const long ArchiveMax = 1L << 30;
    private const uint ChecksumSeed = 0x3D6BE971;

    private readonly string _dir;
    private readonly Dictionary<CascKey, CascLocation>[] _buckets = new Dictionary<CascKey, CascLocation>[16];
    private readonly int[] _versions = new int[16];
    private readonly bool[] _dirty = new bool[16];
    /// <summary>
    /// Written to an archive but invisible to Contains, Keys and ReadBlte until Commit moves them
    /// into the buckets.
    /// </summary>
    private readonly List<(CascKey Key, CascLocation Location)> _pending = [];
    private readonly object _gate = new();
    private FileStream? _output;
    private int _archive;

    public CascStorage(string dataDir)
    {
        _dir = dataDir;
        Directory.CreateDirectory(_dir);
        for (var b = 0; b < 16; b++) _buckets[b] = [];
        var latest = new Dictionary<int, (int Version, string Path)>();
        // Only the highest version of each bucket's index is loaded; older ones left on disk are
        // ignored.
        foreach (var idx in Directory.EnumerateFiles(_dir, "*.idx"))
            if (CascIdxFile.TryParseName(Path.GetFileName(idx), out var b, out var v)
                && (!latest.TryGetValue(b, out var cur) || v > cur.Version)) latest[b] = (v, idx);
        foreach (var (b, (v, path)) in latest)
        {
            _versions[b] = v;
            foreach (var (key, loc) in CascIdxFile.Read(path).Entries) _buckets[b][key] = loc;
        }

        // Next archive is one past the highest numeric data.* suffix, so data.000 and data.007
        // give 8 and an empty folder gives 0; existing archives are never appended to.
        _archive = Directory.EnumerateFiles(_dir, "data.*")
            .Select(p => int.TryParse(Path.GetExtension(p).TrimStart('.'), out var n) ? n : -1)
            .DefaultIfEmpty(-1).Max() + 1;
    }

    public long PendingBytes { get; private set; }

    /// <summary>Logical objects: entries whose content is actually present (membership receipts count none).</summary>
    public int Count { get { lock (_gate) return _buckets.Sum(b => b.Values.Count(l => l.Size > HeaderSize)); } }
    /// <summary>Keys whose content is actually present in this store.</summary>
    public IReadOnlyCollection<CascKey> Keys
    {
        get { lock (_gate) return _buckets.SelectMany(b => b.Where(e => e.Value.Size > HeaderSize).Select(e => e.Key)).ToList(); }
    }
    /// <summary>Logical membership: content actually present in this store.</summary>
    public bool Contains(CascKey key)
    {
        // Entries no larger than a header hold no content and count as absent.
        lock (_gate) return _buckets[key.Bucket].TryGetValue(key, out var l) && l.Size > HeaderSize;
    }

    public void Add(ReadOnlySpan<byte> ekey16, ReadOnlySpan<byte> blte)
    {
        lock (_gate)
        {
            var framed = HeaderSize + blte.Length;
            // Starts a new archive when the frame would push past 1 GiB: at 1,073,741,000 bytes, a
            // 1,000-byte frame moves to the next file.
            if (_output is null || _output.Position + framed > ArchiveMax) OpenNext();
            var header = new byte[HeaderSize];
            ekey16.CopyTo(header);
            header.AsSpan(0, 16).Reverse();
            // The size counts the header too, so a 100-byte payload records 130.
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(16), framed);
            var a = ChecksumSeed;
            uint b = 0;
            // The checksum covers bytes 0..21 with a fixed seed; only the first hash result is
            // stored.
            CascJenkins.HashLittle2(header.AsSpan(0, 22), ref a, ref b);
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(22), a);
            // Position is 0 on a fresh file or else at most 1 GiB minus the frame, so the int cast
            // fits.
            var offset = (int)_output!.Position;
            _output.Write(header);
            _output.Write(blte);
            _pending.Add((CascKey.FromBytes(ekey16), new CascLocation(_archive, offset, framed)));
            PendingBytes += framed;
        }
    }

    private void OpenNext()
    {
        // Data is forced to disk before the number advances; the first open after construction
        // uses the number found at startup.
        if (_output is not null) { _output.Flush(true); _output.Dispose(); _archive++; }
        _output = new FileStream(Path.Combine(_dir, $"data.{_archive:000}"), FileMode.CreateNew, FileAccess.Write, FileShare.Read);
    }

    public void Remove(IEnumerable<CascKey> keys)
    {
        lock (_gate)
            foreach (var key in keys)
                if (_buckets[key.Bucket].Remove(key)) _dirty[key.Bucket] = true;
    }

    /// <summary>Updates buckets from deferred entries and writes dirty ones; replaces the older index versions.</summary>
    public void Commit()
    {
        lock (_gate)
        {
            // Archive bytes reach disk before any index points at them.
            _output?.Flush(true);
            foreach (var (key, location) in _pending) { _buckets[key.Bucket][key] = location; _dirty[key.Bucket] = true; }
            _pending.Clear();
            PendingBytes = 0;
            // A store with no index yet gets all sixteen written, empty ones included.
            var firstWrite = _versions.All(v => v == 0);
            for (var b = 0; b < 16; b++)
            {
                if (!_dirty[b] && !firstWrite) continue;
                var version = _versions[b] + 1;
                // The new version is written before older ones are deleted, so a crash still
                // leaves at least one index per bucket.
                CascIdxFile.Write(Path.Combine(_dir, CascIdxFile.Name(b, version)), b, _buckets[b]);
                foreach (var old in Directory.EnumerateFiles(_dir, $"{b:x2}*.idx").ToList())
                {
                    if (!CascIdxFile.TryParseName(Path.GetFileName(old), out var ob, out var ov) || ob != b || ov == version) continue;
                    File.Delete(old);
                }
                _versions[b] = version;
                _dirty[b] = false;
            }
            // File.Delete does nothing when shmem is absent.
            File.Delete(Path.Combine(_dir, "shmem"));
        }
    }

    /// <summary>Content bytes of one object, BLTE-dispatch only (content always has a leading byte).</summary>
    public byte[] ReadBlte(CascKey key)
    {
        CascLocation location;
        lock (_gate) if (!_buckets[key.Bucket].TryGetValue(key, out location) || location.Size <= HeaderSize) return [];
        if (!File.Exists(Path.Combine(_dir, $"data.{location.Archive:000}"))) return [];
        using var file = OpenArchive(location.Archive);
        // A location past the end of a truncated archive yields empty content rather than an
        // exception; the long sum avoids int overflow.
        if ((long)location.Offset + location.Size > file.Length) return [];
        var blte = new byte[location.Size - HeaderSize];
        file.Position = location.Offset + HeaderSize;
        file.ReadExactly(blte);
        return blte;
    }

    /// <summary>Archive file in the shared-read mode CASC uses, so a downloading client can hold it.</summary>
    private FileStream OpenArchive(int archive)
        => new(Path.Combine(_dir, $"data.{archive:000}"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

    public void Close()
    {
        lock (_gate)
        {
            if (_output is null) return;
            _output.Flush(true);
            // Advancing the number keeps a later Add from reopening this file, which CreateNew
            // would reject.
            _output.Dispose(); _output = null; _archive++;
        }
    }
}
