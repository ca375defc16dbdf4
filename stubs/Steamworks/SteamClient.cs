// Stand-in for the Steamworks SDK (the Steam client API), used for local runs and tests. It offers only the calls
// the launcher's Steamworks sessions and Workshop services make. Every ownership question is answered "not owned";
// only test code can change that (SteamApps.OwnedApps, internal). Workshop items come from the stand-in depot
// <Steam folder>/depot/workshop/<appid>/<id>/, whose item.json holds the title and timeupdated.
namespace Steamworks;

/// <summary>The Steam client connection, process-wide like the SDK's.</summary>
public static class SteamClient
{
    /// <summary>True between a successful <see cref="Init"/> and <see cref="Shutdown"/>.</summary>
    public static bool IsValid { get; private set; }

    /// <summary>
    /// Connects to the Steam client in <paramref name="steamPath"/> for <paramref name="appId"/> (taken as the SDK
    /// takes it; the stand-in's answers do not depend on it). Throws <see cref="InvalidOperationException"/> when
    /// that Steam folder does not exist (Steam is not installed).
    /// </summary>
    public static void Init(uint appId, string steamPath)
    {
        if (!Directory.Exists(steamPath))
        {
            throw new InvalidOperationException($"Steam is not installed or not running (no Steam folder at {steamPath}).");
        }

        IsValid = true;
    }

    /// <summary>Disconnects from the Steam client.</summary>
    public static void Shutdown() => IsValid = false;
}
