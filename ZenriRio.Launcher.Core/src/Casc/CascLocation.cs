namespace ZenriRio.Launcher.Core.Casc;

/// <summary>Where an entry's bytes live: an archive number, an offset into it and the size.</summary>
public readonly record struct CascLocation(int Archive, int Offset, int Size);
