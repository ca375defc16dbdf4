namespace Launcher.GameAdapters.DayZ;

/// <summary>Tells from DayZ's Steam app manifest whether the installed build is current.</summary>
public sealed class DayZUpdateChecker
{
    /// <summary>The StateFlags bit Steam sets while an app needs an update.</summary>
    private const long UpdateRequiredFlag = 2;

    /// <summary>
    /// Reads appmanifest_221100.acf of the Steam library whose DayZ folder is <paramref name="installPath"/>.
    /// UpdateRequired when Steam's TargetBuildID is newer than the installed buildid (RequiredBuildId is then
    /// TargetBuildID) or StateFlags has the update-required bit (2); UnableToDetermine when no readable manifest
    /// with a buildid exists; UpToDate otherwise.
    /// </summary>
    public Task<DayZUpdateStatus> CheckAsync(string installPath, CancellationToken ct) =>
        Task.Run(() => Check(installPath), ct);

    private static DayZUpdateStatus Check(string installPath)
    {
        var target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installPath));
        var comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var manifest = SteamLibrary.GetLibraryFolders()
            .Select(library => SteamLibrary.ReadAppManifest(library, DayZSteamworksSession.AppId))
            .FirstOrDefault(m => m is not null && string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(m.InstallPath)), target, comparison));
        if (manifest?.BuildId is not { } installed)
        {
            return new DayZUpdateStatus(DayZUpdateState.UnableToDetermine, null, null,
                "DZC could not read DayZ's Steam version information.");
        }

        var newer = manifest.TargetBuildId > installed ? manifest.TargetBuildId : null;
        if (newer is not null || (manifest.StateFlags & UpdateRequiredFlag) != 0)
        {
            return new DayZUpdateStatus(DayZUpdateState.UpdateRequired, installed, newer,
                "A DayZ update is waiting in Steam. Update DayZ in Steam, then join again.");
        }

        return new DayZUpdateStatus(DayZUpdateState.UpToDate, installed, null, $"DayZ build {installed} is current.");
    }
}

/// <summary>Whether the installed DayZ build can join servers.</summary>
public enum DayZUpdateState
{
    UpToDate,
    UpdateRequired,
    UnableToDetermine
}

/// <summary>
/// The result of a DayZ version check: the installed build, the build Steam is waiting to install (null when
/// none or unknown) and a sentence for the user.
/// </summary>
public sealed record DayZUpdateStatus(DayZUpdateState State, long? InstalledBuildId, long? RequiredBuildId, string Detail)
{
    /// <summary>True when DayZ must be updated in Steam before joining.</summary>
    public bool BlocksLaunch => State == DayZUpdateState.UpdateRequired;
}
