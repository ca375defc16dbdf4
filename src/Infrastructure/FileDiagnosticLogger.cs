using System.Globalization;

namespace Launcher.Infrastructure;

/// <summary>
/// Appends timestamped lines ("yyyy-MM-dd HH:mm:ss.fff LEVEL message", local time) to a log file.
/// Safe to use from any thread; write failures are ignored so logging never breaks the launcher.
/// </summary>
public sealed class FileDiagnosticLogger
{
    // Shared by all instances, since several loggers write the same launcher.log.
    private static readonly object WriteGate = new();
    private readonly string _path;

    /// <param name="path">The log file; defaults to launcher.log in the data directory.</param>
    public FileDiagnosticLogger(string? path = null)
    {
        _path = path ?? Path.Combine(LauncherProductProfile.Current.DataDirectory, "launcher.log");
    }

    public void Info(string message) => Write("INFO", message);

    public void Warn(string message) => Write("WARN", message);

    /// <summary>Logs the message followed by the exception, including its stack trace.</summary>
    public void Error(string message, Exception exception) => Write("ERROR", message + ": " + exception);

    private void Write(string level, string message)
    {
        var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
            + " " + level + " " + message + Environment.NewLine;
        lock (WriteGate)
        {
            try
            {
                File.AppendAllText(_path, line);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
