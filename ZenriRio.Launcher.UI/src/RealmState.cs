namespace ZenriRio.Launcher.UI;

/// <summary>Whether the game realm is reachable.</summary>
enum RealmState
{
    /// <summary>
    /// First member, so a default-initialized state reads as Checking.
    /// </summary>
    Checking,
    Online,
    Offline,
}
