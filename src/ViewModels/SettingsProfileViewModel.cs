using CommunityToolkit.Mvvm.ComponentModel;
using Launcher.Infrastructure;

namespace Launcher.Desktop.ViewModels;

/// <summary>
/// The editable profile shown on the Settings page. Each value stands for one field of
/// <see cref="LauncherSettings"/>; nothing is saved until the page's Save settings runs.
/// </summary>
public partial class SettingsProfileViewModel : ViewModelBase
{
    /// <summary>The name DayZ uses in-game; required before joining a DayZ server.</summary>
    [ObservableProperty] private string _playerName = string.Empty;

    /// <summary>
    /// The DayZ profile folder (settings ProfilesPath). Null ("Use default") and empty ("Clear")
    /// both mean the default folder.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActiveProfilePath))]
    private string? _profilePath;

    [ObservableProperty] private bool _skipMissingModChecks;

    [ObservableProperty] private bool _skipExternalLanguageModChecks;

    [ObservableProperty] private bool _requestServerSideAmmoPenetration;

    /// <summary>Extra logs for troubleshooting (settings DoLogs).</summary>
    [ObservableProperty] private bool _doLogs;

    public string SkipMissingModChecksLabel => "Skip missing mod checks";

    public string SkipExternalLanguageModChecksLabel => "Skip external language mod checks";

    public string ServerSideAmmoPenetrationLabel => "Request server-side ammo penetration";

    public bool IsDayZLauncherSelected => !LauncherProductProfile.Current.IsArma3;

    public bool IsArmaLauncherSelected => LauncherProductProfile.Current.IsArma3;

    public string Status => $"Settings for {LauncherProductProfile.Current.GameDisplayName}";

    /// <summary>
    /// The folder in use: ProfilePath when it is set, else the default DayZ profiles folder,
    /// "DayZ" inside the user's documents folder as .NET names it
    /// (<see cref="Environment.SpecialFolder.MyDocuments"/>, even before it exists): Documents on
    /// Windows, the XDG documents folder (usually ~/Documents) on Linux.
    /// </summary>
    public string ActiveProfilePath => string.IsNullOrWhiteSpace(ProfilePath)
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify), "DayZ")
        : ProfilePath;

    /// <summary>Shows the values of <paramref name="settings"/>.</summary>
    internal void Load(LauncherSettings settings)
    {
        PlayerName = settings.PlayerName;
        ProfilePath = settings.ProfilesPath;
        SkipMissingModChecks = settings.SkipMissingModChecks;
        SkipExternalLanguageModChecks = settings.SkipExternalLanguageModChecks;
        RequestServerSideAmmoPenetration = settings.RequestServerSideAmmoPenetration;
        DoLogs = settings.DoLogs;
    }

    /// <summary>Returns <paramref name="settings"/> with the values shown here.</summary>
    internal LauncherSettings ApplyTo(LauncherSettings settings) => settings with
    {
        PlayerName = PlayerName.Trim(),
        ProfilesPath = ProfilePath,
        SkipMissingModChecks = SkipMissingModChecks,
        SkipExternalLanguageModChecks = SkipExternalLanguageModChecks,
        RequestServerSideAmmoPenetration = RequestServerSideAmmoPenetration,
        DoLogs = DoLogs,
    };
}
