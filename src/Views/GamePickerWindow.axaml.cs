using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Launcher.Infrastructure;

namespace Launcher.Desktop.Views;

public partial class GamePickerWindow : Window
{
    public event Action<string>? GameSelected;

    public GamePickerWindow()
    {
        InitializeComponent();
        Opened += (_, _) => DayZButton.Focus();
    }

    private void DayZButton_OnClick(object? sender, RoutedEventArgs e) => SelectGame("dayz");
    private void Arma3Button_OnClick(object? sender, RoutedEventArgs e) => SelectGame("arma3");

    private void DiscordButton_OnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            LauncherCommunityLinks.OpenUrl(LauncherCommunityLinks.DiscordInviteUrl);
        }
        catch (Exception ex)
        {
            ErrorText.Text = "Discord could not be opened: " + ex.Message;
            ErrorText.IsVisible = true;
        }
    }

    private void SelectGame(string gameId)
    {
        SetBusy(true);
        ErrorText.IsVisible = false;
        GameSelected?.Invoke(gameId);
    }

    public void ShowError(string message)
    {
        SetBusy(false);
        ErrorText.Text = message;
        ErrorText.IsVisible = true;
    }

    private void SetBusy(bool busy)
    {
        DayZButton.IsEnabled = !busy;
        Arma3Button.IsEnabled = !busy;
    }
}
