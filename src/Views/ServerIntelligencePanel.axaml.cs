/*
 * Avalonia user control whose constructor only loads its paired markup.
 */
using Avalonia.Controls;

namespace Launcher.Desktop.Views;

public partial class ServerIntelligencePanel : UserControl
{
    public ServerIntelligencePanel()
    {
        InitializeComponent();
    }
}
