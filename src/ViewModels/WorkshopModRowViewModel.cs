/*
 * Builds every display string once, in the constructor, from one WorkshopModPlanItem: the name, a
 * Workshop id and load order line, and a status with a hint picked by the item's state, with sizes
 * formatted by ServersViewModel.FormatBytes.
 */
using Launcher.Core.Models;

namespace Launcher.Desktop.ViewModels;

/// <summary>One mod that the selected server requires, with what this PC still needs for it.</summary>
public sealed class WorkshopModRowViewModel
{
    /// <summary>
    /// Any state other than Installed, RequiresDownload or RequiresUpdate falls to "Unsupported".
    /// </summary>
    public WorkshopModRowViewModel(WorkshopModPlanItem item)
    {
        Name = item.Name;
        Meta = $"{item.WorkshopId} · load order {item.LoadOrder}";
        (StatusText, Hint) = item.State switch
        {
            WorkshopModPlanState.Installed => ("Installed", ServersViewModel.FormatBytes(item.LocalSizeBytes) + " on disk"),
            WorkshopModPlanState.RequiresDownload => ("Download", DownloadHint(item)),
            WorkshopModPlanState.RequiresUpdate => ("Update", DownloadHint(item)),
            _ => ("Unsupported", "Not a Steam Workshop item DZC can download"),
        };
    }

    public string Name { get; }

    public string Meta { get; }

    /// <summary>"Installed", "Download", "Update" or "Unsupported".</summary>
    public string StatusText { get; }

    public string Hint { get; }

    /// <summary>
    /// A null RemoteSizeBytes gives "Size unknown" rather than a byte count.
    /// </summary>
    private static string DownloadHint(WorkshopModPlanItem item) =>
        item.RemoteSizeBytes is { } size ? ServersViewModel.FormatBytes(size) + " to download" : "Size unknown";
}
