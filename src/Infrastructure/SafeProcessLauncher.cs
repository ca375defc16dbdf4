using System.Diagnostics;
using Launcher.Core.Models;

namespace Launcher.Infrastructure;

/// <summary>
/// Starts a game without a shell: the executable is run directly, each argument is passed as
/// its own item (never joined into one string), in the command's working folder.
/// </summary>
public sealed class SafeProcessLauncher(FileDiagnosticLogger logger)
{
    /// <summary>
    /// Throws <see cref="InvalidOperationException"/> when the executable does not exist or does
    /// not start. The log names the executable and process id, not the arguments, which may
    /// carry a server password.
    /// </summary>
    public ProcessLaunchSession Start(GameLaunchCommand command)
    {
        if (!File.Exists(command.ExecutablePath))
            throw new InvalidOperationException($"The game executable was not found: {command.ExecutablePath}");

        var startInfo = new ProcessStartInfo(command.ExecutablePath)
        {
            UseShellExecute = false,
            WorkingDirectory = command.WorkingDirectory,
        };
        foreach (var argument in command.Arguments)
            startInfo.ArgumentList.Add(argument);

        var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException($"{Path.GetFileName(command.ExecutablePath)} did not start.");
        logger.Info($"Started {command.ExecutablePath} (process {process.Id}) with {command.Arguments.Count} argument(s).");
        return new ProcessLaunchSession(process);
    }
}
