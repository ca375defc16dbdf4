using Steamworks;

namespace Launcher.GameAdapters;

/// <summary>
/// The Steam client connection for one game. The ownership answer comes from Steam only; the
/// game's installation in the Steam folder does not count as ownership.
/// </summary>
public abstract class SteamworksSession(uint appId, string gameName) : IDisposable
{
    private bool _initialized;

    /// <summary>Connects to the Steam client in <see cref="SteamLibrary.SteamPath"/>; false with the reason when it fails.</summary>
    public bool TryInitialize(out string? error)
    {
        try
        {
            SteamClient.Init(appId, SteamLibrary.SteamPath);
            _initialized = true;
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Asks Steam whether the signed-in user owns the game. False with an error when Steam is not initialised or
    /// could not answer; otherwise true with the answer in <paramref name="ownsGame"/>.
    /// </summary>
    protected bool TryCheckOwnership(out bool ownsGame, out string? error)
    {
        ownsGame = false;
        if (!_initialized)
        {
            error = $"Steam is not initialised, so {gameName} ownership could not be checked.";
            return false;
        }

        try
        {
            ownsGame = SteamApps.IsSubscribedToApp(appId);
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>Shuts the Steam client down when this session started it.</summary>
    public void Dispose()
    {
        if (_initialized)
        {
            SteamClient.Shutdown();
            _initialized = false;
        }
    }
}
