/*
 * Mirror the Windows memory-region state and type flag values, matching the native MEM_ constants.
 */
namespace ZenriRio.Launcher.Core.Patching.Constants;

internal enum MemState : int {
    Commit  = 0x1000,
    Reserve = 0x2000,
    Free    = 0x10000
}

internal enum MemType : uint {
    Private = 0x20000,
    Mapped  = 0x40000,
    Image   = 0x1000000
}
