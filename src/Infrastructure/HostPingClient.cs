using System.Net.NetworkInformation;

namespace Launcher.Infrastructure;

/// <summary>Measures the ICMP round trip to a server host.</summary>
public static class HostPingClient
{
    /// <summary>
    /// Pings the host once and returns the round trip in milliseconds, or null when the host did not
    /// answer within <paramref name="timeoutMs"/> or the ping failed in any way. Only cancellation of
    /// <paramref name="ct"/> throws (OperationCanceledException).
    /// </summary>
    public static async Task<int?> PingAsync(string host, int timeoutMs, CancellationToken ct = default)
    {
        using var ping = new Ping();
        try
        {
            var reply = await ping.SendPingAsync(host, TimeSpan.FromMilliseconds(timeoutMs), cancellationToken: ct);
            return reply.Status == IPStatus.Success ? (int)reply.RoundtripTime : null;
        }
        catch (Exception)
        {
            ct.ThrowIfCancellationRequested();
            return null;
        }
    }
}
