// Stand-in for the Steamworks SDK's app ownership calls, used for local runs and tests.
namespace Steamworks;

/// <summary>Ownership of apps by the signed-in Steam user.</summary>
public static class SteamApps
{
    /// <summary>
    /// Apps the stand-in reports as owned. Empty, so every answer is "not owned"; only test code (through
    /// InternalsVisibleTo) may add to it.
    /// </summary>
    internal static HashSet<uint> OwnedApps { get; } = [];

    /// <summary>
    /// Whether the signed-in user owns <paramref name="appId"/>. Throws when the client is not initialised.
    /// </summary>
    public static bool IsSubscribedToApp(uint appId)
    {
        if (!SteamClient.IsValid)
        {
            throw new InvalidOperationException("The Steam client is not initialised.");
        }

        lock (OwnedApps)
        {
            return OwnedApps.Contains(appId);
        }
    }
}
