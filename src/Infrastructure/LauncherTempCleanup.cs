namespace Launcher.Infrastructure;

/// <summary>Removes temporary folders the launcher left behind in the system temp folder.</summary>
public static class LauncherTempCleanup
{
    /// <summary>
    /// Deletes folders in <see cref="Path.GetTempPath"/> whose name starts with
    /// <paramref name="prefix"/> and that were last written longer than <paramref name="maxAge"/>
    /// ago. Folders that cannot be deleted are logged and left alone.
    /// </summary>
    public static void CleanupStaleDirectories(string prefix, TimeSpan maxAge, FileDiagnosticLogger log)
    {
        var cutoff = DateTime.UtcNow - maxAge;
        string[] directories;
        try
        {
            directories = Directory.GetDirectories(Path.GetTempPath(), prefix + "*");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.Warn("Could not list temporary folders: " + ex.Message);
            return;
        }

        foreach (var directory in directories)
        {
            if (!Path.GetFileName(directory).StartsWith(prefix, StringComparison.Ordinal)
                || Directory.GetLastWriteTimeUtc(directory) >= cutoff)
            {
                continue;
            }

            try
            {
                Directory.Delete(directory, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                log.Warn($"Could not delete temporary folder {directory}: {ex.Message}");
            }
        }
    }
}
