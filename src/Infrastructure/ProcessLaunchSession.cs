using System.Diagnostics;

namespace Launcher.Infrastructure;

/// <summary>A started game process; <see cref="Exited"/> completes when it ends.</summary>
public sealed class ProcessLaunchSession
{
    public ProcessLaunchSession(Process process)
    {
        ProcessId = process.Id;
        Exited = WaitForExitAsync(process);
    }

    public int ProcessId { get; }

    public Task Exited { get; }

    private static async Task WaitForExitAsync(Process process)
    {
        using (process)
            await process.WaitForExitAsync();
    }
}
