namespace Launcher.Infrastructure;

/// <summary>Manages the temp folder that launcher updates are downloaded to.</summary>
public static class LauncherUpdateApplier
{
    /// <summary>The launcher's own update folder inside the system temp folder.</summary>
    public static string UpdateDirectory { get; } =
        Path.Combine(Path.GetTempPath(), LauncherProductProfile.Current.ProductName + " updates");

    /// <summary>
    /// Deletes files and folders in <see cref="UpdateDirectory"/> last written longer than
    /// <paramref name="maxAge"/> ago; failures are logged and the entry is left alone.
    /// </summary>
    public static void CleanupStaleUpdates(TimeSpan maxAge, FileDiagnosticLogger log)
    {
        var cutoff = DateTime.UtcNow - maxAge;
        try
        {
            if (!Directory.Exists(UpdateDirectory))
            {
                return;
            }

            foreach (var entry in Directory.GetFileSystemEntries(UpdateDirectory))
            {
                try
                {
                    if (Directory.Exists(entry))
                    {
                        if (Directory.GetLastWriteTimeUtc(entry) < cutoff)
                        {
                            Directory.Delete(entry, recursive: true);
                        }
                    }
                    else if (File.GetLastWriteTimeUtc(entry) < cutoff)
                    {
                        File.Delete(entry);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    log.Warn($"Could not delete stale update {entry}: {ex.Message}");
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.Warn("Could not clean up stale updates: " + ex.Message);
        }
    }
}
