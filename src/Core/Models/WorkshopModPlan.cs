namespace Launcher.Core.Models;

/// <summary>
/// What a required mod needs: nothing (Installed), a download, an update, or it cannot be handled
/// (Unsupported: another provider or an invalid Workshop id).
/// </summary>
public enum WorkshopModPlanState { Installed, RequiresDownload, RequiresUpdate, Unsupported }

/// <summary>One required mod in a plan. RemoteSizeBytes is null when Steam did not report a size.</summary>
public sealed record WorkshopModPlanItem(
    string WorkshopId,
    string Name,
    int LoadOrder,
    WorkshopModPlanState State,
    long LocalSizeBytes,
    long? RemoteSizeBytes,
    string? LocalPath);

/// <summary>
/// The Workshop work a server's mod list needs. AvailableDiskBytes is the free space on the
/// Workshop drive, or null when it could not be read.
/// </summary>
public sealed record WorkshopModPlan(IReadOnlyList<WorkshopModPlanItem> Items, long? AvailableDiskBytes)
{
    /// <summary>No mods and unknown disk space.</summary>
    public static WorkshopModPlan Empty { get; } = new([], null);

    public int RequiredCount => Items.Count;

    public int InstalledCount => Count(WorkshopModPlanState.Installed);

    /// <summary>Items that must be downloaded.</summary>
    public int MissingCount => Count(WorkshopModPlanState.RequiresDownload);

    /// <summary>Items that must be updated.</summary>
    public int UpdateCount => Count(WorkshopModPlanState.RequiresUpdate);

    public int UnsupportedCount => Count(WorkshopModPlanState.Unsupported);

    /// <summary>Items needing download or update whose remote size is unknown.</summary>
    public int UnknownDownloadSizeCount => Items.Count(item => NeedsWork(item) && item.RemoteSizeBytes is null);

    /// <summary>True when anything must be downloaded or updated.</summary>
    public bool NeedsPreparation => MissingCount + UpdateCount > 0;

    /// <summary>Sum of the known remote sizes of the items needing download or update.</summary>
    public long KnownDownloadBytes => Items.Where(NeedsWork).Sum(item => item.RemoteSizeBytes ?? 0);

    /// <summary>True when free space is unknown or covers the known download size.</summary>
    public bool HasEnoughKnownDiskSpace => AvailableDiskBytes is not { } available || available >= KnownDownloadBytes;

    private int Count(WorkshopModPlanState state) => Items.Count(item => item.State == state);

    private static bool NeedsWork(WorkshopModPlanItem item) =>
        item.State is WorkshopModPlanState.RequiresDownload or WorkshopModPlanState.RequiresUpdate;
}
