using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Launcher.Infrastructure;

namespace Launcher.Desktop.Views;

public class GamePickerWindow : Window
{
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
    internal Button DayZButton;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
    internal Button Arma3Button;
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
    internal TextBlock ErrorText;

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
            LauncherCommunityLinks.OpenUrl("https://discord.gg/exampleinvite");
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

    [ExcludeFromCodeCoverage]
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.1.0")]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml) 
        {
            global::Avalonia.Markup.Xaml.XamlLoader.Load(this);
        }
        
        var scope = this.FindNameScope();
        DayZButton = scope?.Find<global::Avalonia.Controls.Button>("DayZButton");
        Arma3Button = scope?.Find<global::Avalonia.Controls.Button>("Arma3Button");
        ErrorText = scope?.Find<global::Avalonia.Controls.TextBlock>("ErrorText");
    }
}
