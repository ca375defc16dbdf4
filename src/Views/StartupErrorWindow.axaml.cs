/*
 * Shows a startup error with a title and message. Exit or Escape just closes the window, while
 * Browse raises BrowseRequested and then closes, so subscribers can act on the choice.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace Launcher.Desktop.Views;

public partial class StartupErrorWindow : Window
{
    public StartupErrorWindow()
    {
        InitializeComponent();
        // Focus is set once the window has opened, so Enter activates Browse by default.
        Opened += (_, _) => BrowseButton.Focus();
    }

    public StartupErrorWindow(string title, string message) : this()
    {
        Title = title;
        HeadingText.Text = title;
        MessageText.Text = message;
    }

    public event EventHandler? BrowseRequested;

    private void OnExitClick(object? sender, RoutedEventArgs e) => Close();

    private void OnBrowseClick(object? sender, RoutedEventArgs e)
    {
        // Raised before Close so handlers run while the window is still open.
        BrowseRequested?.Invoke(this, EventArgs.Empty);
        Close();
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Marked handled so the Escape press goes no further.
        e.Handled = true;
        Close();
    }
}
