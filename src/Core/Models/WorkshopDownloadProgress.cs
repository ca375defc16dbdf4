namespace Launcher.Core.Models;

/// <summary>
/// A Workshop progress report; Percent (0-100) is null when the step has no measurable progress, Message is empty when
/// the report only moves the percentage.
/// </summary>
public sealed record WorkshopDownloadProgress(double? Percent, string Message);
