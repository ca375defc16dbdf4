using Steamworks;

namespace Launcher.GameAdapters.DayZ;

/// <summary>
/// The Steam client connection for DayZ (AppId 221100). The ownership answer comes from Steam only; the
/// Steamworks stand-in answers "not owned" unless test code says otherwise.
/// </summary>
public sealed class DayZSteamworksSession : IDisposable
{
    /// <summary>DayZ's Steam AppId.</summary>
    public const uint AppId = 221100;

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
    /// Asks Steam whether the signed-in user owns DayZ. False with an error when Steam is not initialised or
    /// could not answer; otherwise true with the answer in <paramref name="ownsGame"/>.
    /// </summary>
    public bool TryCheckDayZOwnership(out bool ownsGame, out string? error)
    {
        ownsGame = false;
        if (!_initialized)
        {
            error = "Steam is not initialised, so DayZ ownership could not be checked.";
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
