namespace Launcher.Core.Models;

/// <summary>A Workshop progress report; Percent (0-100) is null when the step has no measurable progress.</summary>
public sealed record WorkshopDownloadProgress(double? Percent, string Message);
