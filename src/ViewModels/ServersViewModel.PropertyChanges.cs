/*
 * Keeps the server browser's derived state in step with its bindable properties.
 * CommunityToolkit.Mvvm calls these partial hooks after a generated property's value changes.
 * Search text re-filters at once. Each view, filter, sort and game change goes through
 * FilterValueChanged. Selection and refresh state re-evaluate whether RefreshSelectedCommand can
 * run. Launch options are read from the current saved settings.
 */
using Launcher.Core.Models;
using Launcher.Infrastructure;

namespace Launcher.Desktop.ViewModels;

public partial class ServersViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Static initializers finish before any instance initializer runs, so GameOptions and
    /// _selectedGame can read ProductProfile even though it is declared in another partial file.
    /// </summary>
    private static readonly LauncherProductProfile ProductProfile = LauncherProductProfile.Current;

    partial void OnSearchChanged(string value) => RequestLocalFilter(debounce: false);

    /// <summary>
    /// A null selection leaves HasSelection false and the label at "Favorite", because null
    /// IsFavorite is not true.
    /// </summary>
    partial void OnSelectedServerChanged(ServerRowViewModel? value)
    {
        HasSelection = value is not null;
        FavoriteButtonLabel = value?.IsFavorite == true ? "Unfavorite" : "Favorite";
        // The command re-queries its can-execute state here, since that state changes with the
        // selection.
        RefreshSelectedCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsRefreshingServerChanged(bool value) => RefreshSelectedCommand.NotifyCanExecuteChanged();

    partial void OnSelectedViewChanged(string value)
    {
        // The "Recent" view turns sorting off, and every other view turns it on.
        IsSortEnabled = value != "Recent";
        // The three view flags have no stored field of their own, so their change notices are
        // raised here.
        OnPropertyChanged(nameof(IsAllView));
        OnPropertyChanged(nameof(IsFavoritesView));
        OnPropertyChanged(nameof(IsRecentView));
        FilterValueChanged();
    }

    partial void OnSelectedRegionChanged(string value) => FilterValueChanged();
    partial void OnSelectedMapChanged(string value) => FilterValueChanged();
    partial void OnSelectedServerTypeChanged(string value) => FilterValueChanged();
    partial void OnSelectedListingChanged(string value) => FilterValueChanged();
    partial void OnSelectedSortChanged(string value) => FilterValueChanged();

    partial void OnHasPlayersOnlyChanged(bool value) => FilterValueChanged();
    partial void OnHasAvailableSlotsOnlyChanged(bool value) => FilterValueChanged();
    partial void OnVerifiedOnlyChanged(bool value) => FilterValueChanged();
    partial void OnHidePasswordedChanged(bool value) => FilterValueChanged();
    partial void OnSecureOnlyChanged(bool value) => FilterValueChanged();
    partial void OnBattlEyeOnlyChanged(bool value) => FilterValueChanged();
    partial void OnFirstPersonOnlyChanged(bool value) => FilterValueChanged();
    partial void OnActiveFilterCountChanged(int value) => OnPropertyChanged(nameof(ActiveFilterLabel));

    partial void OnSelectedGameChanged(string value)
    {
        // Filter options are rebuilt before FilterValueChanged runs, so that call sees the new
        // game's options.
        OnPropertyChanged(nameof(SelectedGameId));
        RefreshFilterOptions();
        FilterValueChanged();
    }

    /// <summary>
    /// Settings are read from SettingsStore.Current on each call, so each set of options reflects
    /// the settings saved at that moment.
    /// </summary>
    private DayZUserLaunchOptions CreateDayZUserLaunchOptions()
        => new(
            SettingsStore.Current.PlayerName,
            SettingsStore.Current.ProfilesPath,
            SettingsStore.Current.SkipIntro,
            SettingsStore.Current.NoSplash,
            SettingsStore.Current.NoPause,
            SettingsStore.Current.Windowed,
            SettingsStore.Current.DoLogs);
}
