/*
 * Creates an Avalonia user control whose content comes from its XAML markup.
 */
using Avalonia.Controls;

namespace Launcher.Desktop.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
