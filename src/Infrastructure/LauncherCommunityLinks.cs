using System.Diagnostics;

namespace Launcher.Infrastructure;

/// <summary>The community and help links of the launcher, and opening them in the browser.</summary>
public static class LauncherCommunityLinks
{
    public const string DiscordInviteUrl = "https://discord.gg/exampleinvite";
    public const string PrivacyPolicyUrl = "https://example.com/privacy";
    public const string HelpWebsiteUrl = "https://example.com/help";

    /// <summary>
    /// Opens an http or https link in the default browser: shell execute on Windows, "open" on macOS,
    /// "xdg-open" elsewhere (no shell involved).
    /// </summary>
    /// <exception cref="ArgumentException">The url is not an absolute http or https link.</exception>
    public static void OpenUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException("Only http and https links can be opened.", nameof(url));
        }

        var startInfo = OperatingSystem.IsWindows()
            ? new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }
            : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open") { ArgumentList = { uri.AbsoluteUri } };
        using var process = Process.Start(startInfo);
    }
}
