/*
 * Handles files dropped onto the window by passing the first local .html file to the shell view
 * model's ImportReBanToolsHtmlAsync; all other files are ignored.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Launcher.Desktop.ViewModels;

namespace Launcher.Desktop.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        AddHandler(DragDrop.DropEvent, OnDrop);
    }

    private void OnDrop(object? sender, DragEventArgs eventArgs)
    {
        var files = eventArgs.DataTransfer.TryGetFiles();
        if (files == null) return;

        foreach (var file in files)
        {
            var path = file.TryGetLocalPath();
            // Skips files without a local path, names not ending in .html in any letter case, and
            // any file when DataContext is not a shell. The break after the first import means at
            // most one file per drop.
            if (path == null
                || !path.EndsWith(".html", StringComparison.OrdinalIgnoreCase)
                || DataContext is not ShellViewModel shell)
            {
                continue;
            }

            _ = shell.ImportReBanToolsHtmlAsync(path);
            break;
        }
    }
}
