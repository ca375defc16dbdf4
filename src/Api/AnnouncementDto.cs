namespace Launcher.Api;

/// <summary>
/// A notice from the platform's launcher configuration: the announcement bar (dismissible when
/// <see cref="Dismissible"/> is set, remembered by <see cref="Id"/>) or the status notice (never dismissible).
/// </summary>
public sealed class AnnouncementDto
{
    public string? Id { get; set; }
    public string? Title { get; set; }
    public string? Message { get; set; }

    /// <summary>Optional link opened by the notice's button; no button without it.</summary>
    public string? Url { get; set; }

    /// <summary>The link button's text; "Open" when missing.</summary>
    public string? ActionText { get; set; }

    public bool Dismissible { get; set; }
}
