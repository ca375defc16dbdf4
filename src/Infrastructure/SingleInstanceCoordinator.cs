using System.Net.Sockets;
using System.Text;

namespace Launcher.Infrastructure;

/// <summary>
/// Keeps one launcher per application id and user. The first instance binds a Unix domain socket in
/// the temp folder (AF_UNIX also works on Windows 10 and later); later instances find it answering
/// and forward their deep link to it instead of starting. A socket file nobody answers on is left
/// over from a crash and is taken over.
/// </summary>
public sealed class SingleInstanceCoordinator : IDisposable
{
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(10);
    private readonly string _socketPath;
    private readonly CancellationTokenSource _stop = new();
    private readonly Socket? _listener;
    // A secondary instance's connection to the primary, kept for TryNotifyPrimary.
    private readonly Socket? _primaryConnection;

    public SingleInstanceCoordinator(string applicationId)
    {
        _socketPath = Path.Combine(Path.GetTempPath(), $"{applicationId}-{Environment.UserName}.sock");
        var endpoint = new UnixDomainSocketEndPoint(_socketPath);

        var probe = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            probe.Connect(endpoint);
            _primaryConnection = probe;
            return;
        }
        catch (SocketException)
        {
            probe.Dispose();
        }

        File.Delete(_socketPath);
        var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            listener.Bind(endpoint);
            listener.Listen();
        }
        catch (SocketException)
        {
            // Another instance bound the socket between the probe and here.
            listener.Dispose();
            return;
        }

        _listener = listener;
        IsPrimaryInstance = true;
    }

    /// <summary>True when this process is the running launcher; false when another one answered.</summary>
    public bool IsPrimaryInstance { get; }

    /// <summary>
    /// Sends the deep link (an empty line for null) to the primary instance and returns whether the
    /// primary confirmed it within <paramref name="timeout"/>. Always false in the primary.
    /// </summary>
    public bool TryNotifyPrimary(string? deepLink, TimeSpan timeout)
    {
        if (_primaryConnection is null)
        {
            return false;
        }

        try
        {
            var milliseconds = (int)timeout.TotalMilliseconds;
            _primaryConnection.SendTimeout = milliseconds;
            _primaryConnection.ReceiveTimeout = milliseconds;
            _primaryConnection.Send(Encoding.UTF8.GetBytes((deepLink ?? "") + "\n"));
            var ack = new byte[1];
            return _primaryConnection.Receive(ack) == 1;
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts forwarded activations on a background task until disposed, calling
    /// <paramref name="onActivation"/> with each received line ("" means: just come to the front).
    /// The callback runs on a thread-pool thread. Does nothing in a secondary instance.
    /// </summary>
    public void StartListening(Action<string> onActivation)
    {
        if (_listener is null)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                Socket client;
                try
                {
                    client = await _listener.AcceptAsync(_stop.Token);
                }
                catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
                {
                    return;
                }

                _ = ReceiveAsync(client, onActivation);
            }
        });
    }

    /// <summary>Stops listening, closes connections and, in the primary, deletes the socket file.</summary>
    public void Dispose()
    {
        _stop.Cancel();
        _listener?.Dispose();
        _primaryConnection?.Dispose();
        if (IsPrimaryInstance)
        {
            try
            {
                File.Delete(_socketPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    private async Task ReceiveAsync(Socket client, Action<string> onActivation)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        timeout.CancelAfter(ReadTimeout);
        try
        {
            await using var stream = new NetworkStream(client, ownsSocket: true);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            // Null means the other side closed without sending (e.g. it only probed), so nothing is activated.
            var line = await reader.ReadLineAsync(timeout.Token);
            if (line is null)
            {
                return;
            }

            await stream.WriteAsync(new byte[] { (byte)'\n' }, timeout.Token);
            onActivation(line);
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or SocketException or ObjectDisposedException)
        {
        }
    }
}
