namespace Launcher.Core.Models;

/// <summary>A Workshop item found on disk. UpdatedAt is null when Steam did not record a time.</summary>
public sealed record InstalledWorkshopMod(string WorkshopId, string Name, string Path, long SizeBytes, DateTimeOffset? UpdatedAt);
