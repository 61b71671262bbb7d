using System.IO.Compression;

namespace ZenriRio.Launcher.Core;

/// <summary>
/// The .NET 5+ members the launcher uses that .NET Framework 4.8 lacks, given the same behaviour.
/// </summary>
static class Net48Extensions
{
    extension(uint)
    {
        public static uint RotateLeft(uint value, int offset) => (value << offset) | (value >> (32 - offset));
    }

    extension(CompressionLevel)
    {
        /// <summary>net48's strongest level.</summary>
        public static CompressionLevel SmallestSize => CompressionLevel.Optimal;
    }
}
