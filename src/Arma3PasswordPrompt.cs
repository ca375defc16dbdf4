using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;

namespace Launcher.Desktop;

/// <summary>Asks for an Arma 3 server's password in a small modal window over the main window.</summary>
public static class Arma3PasswordPrompt
{
    /// <summary>
    /// Shows the prompt; Join or Enter returns the typed password (possibly empty), Cancel, Escape
    /// or closing the window returns null. Null also when there is no main window to show it over.
    /// </summary>
    public static async Task<string?> ShowAsync(string serverName)
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } owner })
        {
            return null;
        }

        var password = new TextBox { PasswordChar = '•', PlaceholderText = "Server password", MinWidth = 280 };
        var join = new Button { Content = "Join", IsDefault = true };
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        join.Classes.Add("primary");
        cancel.Classes.Add("secondary");
        var window = new Window
        {
            Title = "Server password",
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = $"{serverName} needs a password to join.", TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 360 },
                    password,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { cancel, join },
                    },
                },
            },
        };
        join.Click += (_, _) => window.Close(password.Text ?? string.Empty);
        cancel.Click += (_, _) => window.Close(null);
        window.Opened += (_, _) => password.Focus();
        return await window.ShowDialog<string?>(owner);
    }
}
