using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Threading;
using Launcher.Core.Models;
using Launcher.Desktop.ViewModels;

namespace Launcher.Desktop.Views;

/// <summary>
/// The Find servers page. When the selected server of its <see cref="ServersViewModel"/> changes to
/// another row, it starts the intelligence load and the readiness/history refresh, then the DayZ version
/// check, which adds its row to the readiness result and so runs after it; each reports its own errors
/// through the view model.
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
    // The row whose details were last loaded (or that was selected when the view model was attached).
    private ServerRowViewModel? _shownServer;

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
        _shownServer = viewModel?.SelectedServer;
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

        // Rebuilding the list clears the selection and selects the same row again at once; the loads wait for the
        // dispatcher, so such a pair ends on the row already shown and reloads nothing.
        Dispatcher.UIThread.Post(async () =>
        {
            if (ReferenceEquals(viewModel.SelectedServer, _shownServer))
            {
                return;
            }

            _shownServer = viewModel.SelectedServer;
            _ = viewModel.RefreshServerIntelligenceAsync();
            await viewModel.RefreshSelectionExperienceAsync();
            await viewModel.RefreshDayZUpdateGateAsync();
        });
    }
}
