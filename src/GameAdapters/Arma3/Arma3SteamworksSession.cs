using Steamworks;

namespace Launcher.GameAdapters.Arma3;

/// <summary>
/// The Steam client connection for Arma 3 (AppId 107410). The ownership answer comes from Steam only; the
/// Steamworks stand-in answers "not owned" unless test code says otherwise.
/// </summary>
public sealed class Arma3SteamworksSession : IDisposable
{
    /// <summary>Arma 3's Steam AppId.</summary>
    public const uint AppId = 107410;

    private bool _initialized;

    /// <summary>Connects to the Steam client in <see cref="SteamLibrary.SteamPath"/>; false with the reason when it fails.</summary>
    public bool TryInitialize(out string? error)
    {
        try
        {
            SteamClient.Init(AppId, SteamLibrary.SteamPath);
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
    /// Asks Steam whether the signed-in user owns Arma 3. False with an error when Steam is not initialised or
    /// could not answer; otherwise true with the answer in <paramref name="ownsGame"/>.
    /// </summary>
    public bool TryCheckArma3Ownership(out bool ownsGame, out string? error)
    {
        ownsGame = false;
        if (!_initialized)
        {
            error = "Steam is not initialised, so Arma 3 ownership could not be checked.";
            return false;
        }

        try
        {
            ownsGame = SteamApps.IsSubscribedToApp(AppId);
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
