namespace ZenriRio.Launcher.Core.Casc;

/// <summary>Progress of a pre-download, either hydrating the warm store or driving a retail client.</summary>
public sealed record PredownloadProgress(byte Tier, long BytesDone, long BytesTotal, double BytesPerSecond, string? Note = null);

/// <summary>The volume could not hold the requested store.</summary>
public sealed class DiskFullException : Exception;
