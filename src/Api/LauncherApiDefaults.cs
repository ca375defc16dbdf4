namespace Launcher.Api;

/// <summary>Where the launcher finds the platform's web API.</summary>
public static class LauncherApiDefaults
{
    /// <summary>A placeholder for the platform's host, used when LAUNCHER_API_URL is not set.</summary>
    private const string DefaultBaseUrl = "https://api.example.com/";

    /// <summary>
    /// Returns LAUNCHER_API_URL when it is set and not blank, else <see cref="DefaultBaseUrl"/>. The result always
    /// ends with '/', so relative routes resolve below it rather than replacing its last segment.
    /// </summary>
    public static string Resolve()
    {
        var url = Environment.GetEnvironmentVariable("LAUNCHER_API_URL");
        url = string.IsNullOrWhiteSpace(url) ? DefaultBaseUrl : url.Trim();
        return url.EndsWith('/') ? url : url + "/";
    }
}
