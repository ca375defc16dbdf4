using Avalonia;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Markup.Xaml;

namespace Launcher.Desktop.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Loads the markup; named controls such as TutorialCoachCard exist only afterwards.
        InitializeComponent();
    }
}
