namespace Launcher.Core.Models;

/// <summary>
/// A mod a server requires. WorkshopId is the Steam Workshop id (digits); "steam" is the only
/// supported Provider. LoadOrder orders the mods on the game's command line.
/// </summary>
public sealed record ModReference(string WorkshopId, string Name, int LoadOrder = 0, string Provider = "steam");
