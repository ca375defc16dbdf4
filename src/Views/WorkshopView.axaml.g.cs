using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Launcher.Desktop.Views
{
    public class WorkshopView : UserControl
    {
        public WorkshopView()
        {
            InitializeComponent(true);
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml) {
                AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
