/*
 * Exercises PlatformApiClient against the PlatformApi process that StandIn runs for the class. The
 * failure cases run against an HttpListener that answers one request. StandIn finds the newest
 * built PlatformApi.dll, starts it with dotnet on a free port and polls /config until it answers.
 * It kills the process when the class is done.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Launcher.Api;
using Launcher.Core.Security;
using Xunit;

namespace Launcher.Desktop.Tests;

/// <summary>
/// PlatformApiClient against the built PlatformApi stand-in (started once for the class on a free port), and
/// against a one-shot local listener for the failures the callers catch.
/// </summary>
public sealed class PlatformApiClientTests : IClassFixture<PlatformApiClientTests.StandIn>
{
    /// <summary>
    /// xUnit builds a new instance per test, so a PageSize change stays within that test.
    /// </summary>
    private readonly PlatformApiClient _api;

    public PlatformApiClientTests(StandIn standIn)
    {
        TestEnvironment.Init();
        _api = PlatformApiClient.Create(standIn.BaseUrl);
    }

    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    [Fact]
    public async Task Sync_reads_every_page_and_reports_progress_after_each()
    {
        // A small page forces several requests.
        _api.PageSize = 10;
        var reports = new Reports<(int Loaded, int? Total)>();

        var catalogue = await _api.SyncCompactCatalogueAsync(reports, Ct);

        // Trace: if total is 35, reports are (10,35), (20,35), (30,35), (35,35), so the count is
        // (35+9)/10 = 4, and the last Loaded equals the total.
        var total = reports[0].Total!.Value;
        Assert.True(total >= 30);
        Assert.Equal(total, catalogue.Count);
        Assert.Equal((total + 9) / 10, reports.Count);
        Assert.Equal((10, (int?)total), reports[0]);
        Assert.Equal(total, reports[^1].Loaded);
        Assert.Contains(catalogue.Summaries, s => s.GameId == "dayz");
        Assert.Contains(catalogue.Summaries, s => s.GameId == "arma3");
    }

    [Fact]
    public async Task Manifest_is_fresh_and_verifies_until_it_expires()
    {
        // A server with more than one mod makes the load-order comparison meaningful.
        var server = (await _api.SyncCompactCatalogueAsync(new Reports<(int Loaded, int? Total)>(), Ct)).Summaries.First(s => s.ModCount > 1);
        var mods = await _api.GetServerModsAsync(server.Id, Ct);

        var manifest = await _api.GetLaunchManifestAsync(server.Id, Ct);

        Assert.NotNull(manifest);
        Assert.Equal(server.GameId, manifest.GameId);
        Assert.Equal(server.Endpoint!.Port, manifest.Fields.Port);
        // The manifest's mods, sorted by LoadOrder, must match the order GetServerModsAsync
        // returns.
        Assert.Equal(mods.Select(m => m.WorkshopId), manifest.Fields.Mods.OrderBy(m => m.LoadOrder).Select(m => m.WorkshopId));
        Assert.InRange(manifest.ExpiresAt - manifest.IssuedAt, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(10));
        var verifier = new LaunchManifestVerifier();
        Assert.True(verifier.Verify(manifest).Ok);
        // The with-copy keeps every field but expired a second ago, so it must fail with a reason.
        var expired = verifier.Verify(manifest with { ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(-1) });
        Assert.False(expired.Ok);
        Assert.False(string.IsNullOrWhiteSpace(expired.Reason));
    }

    [Fact]
    public async Task An_unknown_server_is_null()
    {
        // The slash-containing id checks that unknown ids come back as null rather than throwing.
        Assert.Null(await _api.GetServerAsync("no such/server", Ct));
        Assert.Null(await _api.GetLaunchManifestAsync("no-such-server", Ct));
        Assert.Null(await _api.GetServerHistoryAsync("no-such-server", hours: 24, Ct));
        Assert.Null(await _api.RefreshServerAsync("no-such-server", Ct));
        // A known id refreshes and returns its server.
        Assert.Equal("dz-eu-001", (await _api.RefreshServerAsync("dz-eu-001", Ct))!.Server.Id);
    }

    [Fact]
    public async Task A_server_error_throws_HttpRequestException() =>
        await AgainstListenerAsync(500, "{}", api => Assert.ThrowsAsync<HttpRequestException>(() => api.SyncCompactCatalogueAsync(new Reports<(int Loaded, int? Total)>(), Ct)));

    [Fact]
    public async Task Invalid_json_throws_JsonException() =>
        await AgainstListenerAsync(200, "{\"total\": [", api => Assert.ThrowsAsync<JsonException>(() => api.SyncCompactCatalogueAsync(new Reports<(int Loaded, int? Total)>(), Ct)));

    /// <summary>Runs <paramref name="call"/> against a local listener that answers one request with the given status and body.</summary>
    private static async Task AgainstListenerAsync(int status, string body, Func<PlatformApiClient, Task> call)
    {
        // The listener serves one request. The serve task is awaited after the call, so serving
        // errors also fail the test.
        var prefix = $"http://127.0.0.1:{TestEnvironment.FreePort()}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
            context.Response.Close();
        });
        await call(PlatformApiClient.Create(prefix));
        await serve;
    }

    /// <summary>The built stand-in (stubs/PlatformApi/bin/…/PlatformApi.dll) running on a free port until the class is done.</summary>
    public sealed class StandIn : IAsyncLifetime
    {
        private Process? _process;

        public string BaseUrl { get; private set; } = "";

        public async ValueTask InitializeAsync()
        {
            TestEnvironment.Init();
            var bin = Path.Combine(TestEnvironment.RepoRoot, "stubs", "PlatformApi", "bin");
            // Searches every build configuration under bin and takes the most recently written
            // DLL. It throws when nothing has been built.
            var dll = (Directory.Exists(bin) ? Directory.GetFiles(bin, "PlatformApi.dll", SearchOption.AllDirectories) : [])
                .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
                ?? throw new InvalidOperationException("Build the stand-in first: dotnet build stubs/PlatformApi");
            BaseUrl = $"http://127.0.0.1:{TestEnvironment.FreePort()}/";
            // Falls back to "dotnet" on PATH when DOTNET_HOST_PATH is unset.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                ArgumentList = { dll, "--urls", BaseUrl.TrimEnd('/') },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            _process = Process.Start(start)!;
            // Output is redirected and read with empty handlers, so the child never blocks on a
            // full pipe.
            _process.OutputDataReceived += (_, _) => { };
            _process.ErrorDataReceived += (_, _) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // Each probe gives up after 2 s.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            // Retries every 200 ms for up to 150 failed probes. The exception filter stops
            // retrying at once when the process has exited, and the last error then propagates.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    (await http.GetAsync(BaseUrl + "config")).EnsureSuccessStatusCode();
                    return;
                }
                catch (Exception) when (attempt < 150 && !_process.HasExited)
                {
                    await Task.Delay(200);
                }
            }
        }

        public ValueTask DisposeAsync()
        {
            // Kills only a still-running process, then waits so it is gone before the next class
            // starts.
            if (_process is { HasExited: false })
            {
                _process.Kill();
                _process.WaitForExit();
            }
            _process?.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
