using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Launcher.Core.Models;
using Launcher.Desktop.ViewModels;

namespace Launcher.Desktop.Views;

/// <summary>
/// The Find servers page. When the selected server of its <see cref="ServersViewModel"/> changes,
/// it starts the readiness/history refresh, the DayZ version check and the intelligence load; the
/// tasks are not awaited because each reports its own errors through the view model.
/// </summary>
public partial class ServersView : UserControl
{
    /// <summary>
    /// Turns the view model's comma-separated sparkline ("3,5,8") into chart points, one per bucket
    /// in order, so ServerPopulationChart draws it.
    /// </summary>
    public static readonly FuncValueConverter<string?, IReadOnlyList<ServerHistoryPoint>> SparklinePoints =
        new(text => (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select((value, index) => new ServerHistoryPoint(DateTimeOffset.UnixEpoch.AddHours(index), int.Parse(value)))
            .ToList());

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
