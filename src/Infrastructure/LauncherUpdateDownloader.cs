using System.Diagnostics;

namespace Launcher.Infrastructure;

/// <summary>
/// Downloads a launcher update package into <see cref="LauncherUpdateApplier.UpdateDirectory"/> and starts it.
/// </summary>
public static class LauncherUpdateDownloader
{
    private const string FallbackFileName = "launcher-update";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// Downloads <paramref name="packageUrl"/> (http or https) to a file named after the URL's last path segment in
    /// the update folder, reporting 0–100 when the server sends a length. The data goes to a ".part" file first and
    /// is renamed only when complete, so a broken download never looks installable. Returns the package's path.
    /// Throws <see cref="HttpRequestException"/> on a failed status, <see cref="InvalidDataException"/> when the
    /// body is empty or shorter than announced, and <see cref="ArgumentException"/> for another URL scheme.
    /// </summary>
    public static async Task<string> DownloadAsync(Uri packageUrl, IProgress<double>? progress, CancellationToken ct)
    {
        if (packageUrl.Scheme != Uri.UriSchemeHttps && packageUrl.Scheme != Uri.UriSchemeHttp)
            throw new ArgumentException("The update package must be an http or https address.", nameof(packageUrl));

        Directory.CreateDirectory(LauncherUpdateApplier.UpdateDirectory);
        var path = Path.Combine(LauncherUpdateApplier.UpdateDirectory, FileNameOf(packageUrl));
        var partPath = path + ".part";

        using var response = await Http.GetAsync(packageUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;
        long copied = 0;
        await using (var source = await response.Content.ReadAsStreamAsync(ct))
        await using (var target = File.Create(partPath))
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), ct);
                copied += read;
                if (total > 0)
                    progress?.Report(Math.Min(100, copied * 100.0 / total.Value));
            }
        }

        if (copied == 0 || (total is { } expected && copied != expected))
        {
            File.Delete(partPath);
            throw new InvalidDataException($"The update download is incomplete ({copied} of {total?.ToString() ?? "?"} bytes).");
        }

        File.Move(partPath, path, overwrite: true);
        progress?.Report(100);
        return path;
    }

    /// <summary>
    /// Starts a downloaded package with the operating system: Windows opens it through the shell (installer or
    /// package), macOS through "open"; elsewhere the file is made executable and run directly, without a shell.
    /// </summary>
    public static void Start(string packagePath)
    {
        ProcessStartInfo startInfo;
        if (OperatingSystem.IsWindows())
        {
            startInfo = new ProcessStartInfo(packagePath) { UseShellExecute = true };
        }
        else if (OperatingSystem.IsMacOS())
        {
            startInfo = new ProcessStartInfo("open") { UseShellExecute = false };
            startInfo.ArgumentList.Add(packagePath);
        }
        else
        {
            File.SetUnixFileMode(packagePath, File.GetUnixFileMode(packagePath)
                | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            startInfo = new ProcessStartInfo(packagePath)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(packagePath) ?? LauncherUpdateApplier.UpdateDirectory,
            };
        }

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("The update package could not be started.");
    }

    private static string FileNameOf(Uri packageUrl)
    {
        var name = Path.GetFileName(Uri.UnescapeDataString(packageUrl.AbsolutePath));
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name is "." or "..")
            return FallbackFileName;
        return name;
    }
}
