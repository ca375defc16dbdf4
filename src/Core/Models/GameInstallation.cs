namespace Launcher.Core.Models;

/// <summary>A found game install; ExecutablePath is the BattlEye start executable.</summary>
public sealed record GameInstallation(string GameId, string InstallPath, string ExecutablePath);

/// <summary>A process to start: executable, arguments (one per entry, unquoted) and working directory.</summary>
public sealed record GameLaunchCommand(string ExecutablePath, IReadOnlyList<string> Arguments, string WorkingDirectory);
