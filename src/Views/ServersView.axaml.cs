using System.ComponentModel;
using Avalonia.Controls;
using Launcher.Desktop.ViewModels;

namespace Launcher.Desktop.Views;

/// <summary>
/// The Find servers page. When the selected server of its <see cref="ServersViewModel"/> changes,
/// it starts the readiness/history refresh, the DayZ version check and the intelligence load; the
/// tasks are not awaited because each reports its own errors through the view model.
/// </summary>
public partial class ServersView : UserControl
{
    private ServersViewModel? _viewModel;

    public ServersView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Attach(DataContext as ServersViewModel);
    }

    private void Attach(ServersViewModel? viewModel)
    {
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _viewModel = viewModel;
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ServersViewModel.SelectedServer) || sender is not ServersViewModel viewModel)
        {
            return;
        }

        _ = viewModel.RefreshSelectionExperienceAsync();
        _ = viewModel.RefreshDayZUpdateGateAsync();
        _ = viewModel.RefreshServerIntelligenceAsync();
    }
}
