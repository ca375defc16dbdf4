using CommunityToolkit.Mvvm.ComponentModel;
using Launcher.Core.Models;
using Launcher.Infrastructure;

namespace Launcher.Desktop.ViewModels;

/// <summary>One Workshop mod found on this PC, with its size and the last join that used it.</summary>
public partial class InstalledWorkshopModRowViewModel : ViewModelBase
{
    /// <summary>Ticked rows are the ones Prepare cleanup would remove.</summary>
    [ObservableProperty] private bool _isSelected;

    /// <param name="usage">The last recorded join that used the mod; null when none did.</param>
    /// <param name="now">The time the "used … ago" text counts from.</param>
    public InstalledWorkshopModRowViewModel(InstalledWorkshopMod mod, WorkshopUsageEntry? usage, DateTimeOffset now)
    {
        WorkshopId = mod.WorkshopId;
        SizeBytes = mod.SizeBytes;
        LastUsedAt = usage?.LastUsedAt;
        Name = mod.Name;
        Meta = mod.UpdatedAt is { } updated
            ? $"{mod.WorkshopId} · updated {updated.ToLocalTime():yyyy-MM-dd}"
            : mod.WorkshopId;
        Hint = mod.Path;
        SizeText = ServersViewModel.FormatBytes(mod.SizeBytes);
        LastUsedText = usage is null
            ? "Never used by a join"
            : $"Last used {FormatAge(now - usage.LastUsedAt)} by {usage.ServerName}";
    }

    public string WorkshopId { get; }

    public long SizeBytes { get; }

    /// <summary>When a join last used the mod; null when none did.</summary>
    public DateTimeOffset? LastUsedAt { get; }

    public string Name { get; }

    public string Meta { get; }

    /// <summary>The mod's folder on disk.</summary>
    public string Hint { get; }

    public string SizeText { get; }

    public string LastUsedText { get; }

    /// <summary>"3d ago", "5h ago", or "just now" under an hour.</summary>
    private static string FormatAge(TimeSpan age) =>
        age.TotalDays >= 1 ? $"{(int)age.TotalDays}d ago"
        : age.TotalHours >= 1 ? $"{(int)age.TotalHours}h ago"
        : "just now";
}
