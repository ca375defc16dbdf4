using System.Globalization;
using Launcher.Core.Models;

namespace Launcher.Infrastructure;

/// <summary>Logs managed memory use at named stages of the launcher's life.</summary>
public static class MemoryDiagnostics
{
    /// <summary>Bytes allocated by this process so far; pass it to <see cref="Log"/> as the start of a stage.</summary>
    public static long AllocatedBytes => GC.GetTotalAllocatedBytes();

    /// <summary>
    /// Writes one Info line with the stage, the managed heap size, the bytes allocated since
    /// <paramref name="allocatedBytesAtStart"/> (since process start when null) and, when given,
    /// the number of servers in the catalogue.
    /// </summary>
    public static void Log(
        FileDiagnosticLogger log,
        string stage,
        long? allocatedBytesAtStart = null,
        CompactServerCatalogue? catalogue = null)
    {
        var allocated = AllocatedBytes - (allocatedBytesAtStart ?? 0);
        var line = string.Create(
            CultureInfo.InvariantCulture,
            $"Memory {stage}: managed heap {ToMegabytes(GC.GetTotalMemory(false))} MB, allocated {ToMegabytes(allocated)} MB");
        if (catalogue is not null)
        {
            line += string.Create(CultureInfo.InvariantCulture, $", catalogue {catalogue.Count} servers");
        }

        log.Info(line + ".");
    }

    private static string ToMegabytes(long bytes) =>
        (bytes / (1024d * 1024d)).ToString("0.0", CultureInfo.InvariantCulture);
}
