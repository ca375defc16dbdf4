using Avalonia.Controls;

namespace Launcher.Desktop.Views;

public partial class WorkshopView : UserControl
{
    public WorkshopView()
    {
        // Loads the markup; bindings resolve against the WorkshopViewModel assigned from outside.
        InitializeComponent();
    }
}
