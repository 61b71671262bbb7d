namespace ZenriRio.Launcher.Core.Login;

/// <summary>A signed-in account: its ticket and the game account the game starts under.</summary>
public sealed record LoginSession(string Ticket, string GameAccount);
