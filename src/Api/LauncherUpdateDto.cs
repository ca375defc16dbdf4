namespace Launcher.Api;

/// <summary>The newest launcher release named by the platform's configuration.</summary>
public sealed class LauncherUpdateDto
{
    /// <summary>The release's version ("1.2.0"); an update is offered only when it parses and is newer than the running one.</summary>
    public string? Version { get; set; }

    /// <summary>URL of the installer or package that is downloaded and started; a relative one is taken relative to the platform API's address.</summary>
    public string? PackageUrl { get; set; }

    /// <summary>Short release notes shown in the update notice.</summary>
    public string? Notes { get; set; }
}
