namespace ZenriRio.Launcher.Core;

/// <summary>
/// The launcher log: one file under the data folder, plus a live line stream
/// the UI subscribes to. Lines are pre-redaction by the caller: never log
/// tickets, tokens, or other credentials.
/// </summary>
public static class Log
{
    private static readonly object Sync = new();
    private static StreamWriter? _writer;

    public static event Action<string>? Line;

    public static void Open(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        lock (Sync)
        {
            // Opening again disposes the earlier writer first, so the earlier file's handle is not
            // held open.
            _writer?.Dispose();
            _writer = null;
            try
            {
                // append: false starts a fresh log on every Open; AutoFlush puts each line on disk
                // even if the process dies.
                _writer = new StreamWriter(path, append: false) { AutoFlush = true };
            }
            catch (IOException)
            {
                // Another launcher instance owns the log: take a pid-suffixed one.
                _writer = new StreamWriter(Path.ChangeExtension(path, $".{Environment.ProcessId}.log"),
                    append: false) { AutoFlush = true };
            }
        }
    }

    public static void Info(string message)
    {
        lock (Sync)
        {
            _writer?.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {message}");
        }
        // Subscribers run outside the lock, so a slow UI handler cannot block other writers. They
        // still get lines before Open and after Close.
        Line?.Invoke(message);
    }

    public static void Close()
    {
        lock (Sync)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }
}
