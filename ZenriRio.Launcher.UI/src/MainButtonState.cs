namespace ZenriRio.Launcher.UI;

/// <summary>The launch states the primary call-to-action can show.</summary>
enum MainButtonState
{
    /// <summary>
    /// First member, so a default-initialized state reads as Checking.
    /// </summary>
    Checking,
    Updating,
    Preparing,
    Play,
    Launching,
    Retry,
}
