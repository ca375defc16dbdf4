using CommunityToolkit.Mvvm.ComponentModel;

namespace Launcher.Desktop.ViewModels;

/// <summary>
/// Base of every view model: CommunityToolkit's ObservableObject, so [ObservableProperty] and
/// OnPropertyChanged work in the derived partial classes.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
