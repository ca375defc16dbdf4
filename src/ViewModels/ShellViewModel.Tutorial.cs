using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Launcher.Desktop.ViewModels;

/// <summary>
/// The quick guide: six steps across the three pages, each switching <see cref="ShellViewModel.CurrentPage"/> to
/// the page of its target so that the spotlight overlay (which follows <see cref="IsTutorialOpen"/>,
/// <see cref="TutorialProgress"/> and the page) can find it.
/// </summary>
public partial class ShellViewModel
{
    private static readonly TutorialStep[] TutorialSteps =
    [
        new(shell => shell.Servers,
            "Find a server",
            "Find servers lists the community servers for your game. Every other page leads back here.",
            "Use the Find servers tab at the top whenever you want the list.",
            "The list also works offline: it keeps the servers of the last refresh."),
        new(shell => shell.Servers,
            "Search the list",
            "Type part of a server's name or map; the list narrows as you type.",
            "Try a map name or part of a community's name.",
            "Clear the box to see every server again."),
        new(shell => shell.Servers,
            "Pick what to show",
            "The selectors switch between all servers, your favorites and recently played ones, and filter by region, map or mods.",
            "Mark a server as a favorite to find it under Favorites later.",
            "Servers you joined before appear under Recent."),
        new(shell => shell.Servers,
            "Join a server",
            "Select a server and press Join. The launcher checks the game, downloads the server's mods and starts the game.",
            "Missing mods are not a problem: Join prepares them first.",
            "The server details show players, mods and how busy it usually is."),
        new(shell => shell.Workshop,
            "Check a server's mods",
            "Show selected server mods lists what the selected server needs and what is already installed on this PC.",
            "You normally do not need this page: Join downloads required mods automatically.",
            "Unused mods can be cleaned up here to free disk space."),
        new(shell => shell.Settings,
            "Set your player name",
            "DayZ needs a player name before you join a server. It is the name other players see in-game.",
            "Enter your name and press Save settings.",
            "Launch options and Discord presence are on this page too."),
    ];

    private const int JoinStep = 4;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGoBackInTutorial))]
    private bool _isTutorialOpen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(CanGoBackInTutorial), nameof(TutorialStepText), nameof(TutorialTitle), nameof(TutorialDescription),
        nameof(TutorialActionHint), nameof(TutorialTip), nameof(TutorialNextButtonText))]
    private int _tutorialProgress = 1;

    public int TutorialStepCount => TutorialSteps.Length;
    public bool CanGoBackInTutorial => IsTutorialOpen && TutorialProgress > 1;
    public string TutorialStepText => $"Step {TutorialProgress} of {TutorialStepCount}";
    public string TutorialTitle => CurrentStep.Title;
    public string TutorialDescription => CurrentStep.Description;
    public string TutorialActionHint => CurrentStep.ActionHint;
    public string TutorialTip => CurrentStep.Tip;
    public string TutorialNextButtonText => TutorialProgress >= TutorialStepCount ? "Finish" : "Next";

    private TutorialStep CurrentStep => TutorialSteps[Math.Clamp(TutorialProgress, 1, TutorialStepCount) - 1];

    /// <summary>Opens the guide at step 1 on the servers page.</summary>
    [RelayCommand]
    private void StartTutorial()
    {
        TutorialProgress = 1;
        ShowTutorialPage();
        IsTutorialOpen = true;
    }

    /// <summary>Moves to the next step and its page; on the last step it closes the guide.</summary>
    [RelayCommand]
    private void NextTutorialStep()
    {
        if (!IsTutorialOpen)
            return;
        if (TutorialProgress >= TutorialStepCount)
        {
            IsTutorialOpen = false;
            return;
        }

        TutorialProgress++;
        ShowTutorialPage();
    }

    /// <summary>Moves back one step and to its page; does nothing on step 1.</summary>
    [RelayCommand]
    private void PreviousTutorialStep()
    {
        if (!CanGoBackInTutorial)
            return;
        TutorialProgress--;
        ShowTutorialPage();
    }

    /// <summary>Closes the guide and leaves the current page as it is.</summary>
    [RelayCommand]
    private void SkipTutorial() => IsTutorialOpen = false;

    // The Join button exists only for a selected server, so the Join step selects the first listed one when none is.
    private void ShowTutorialPage()
    {
        CurrentPage = CurrentStep.Page(this);
        if (TutorialProgress == JoinStep && Servers.SelectedServer is null)
            Servers.SelectedServer = Servers.Servers.FirstOrDefault();
    }

    private sealed record TutorialStep(
        Func<ShellViewModel, object> Page, string Title, string Description, string ActionHint, string Tip);
}
