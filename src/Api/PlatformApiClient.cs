using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Launcher.Core.Models;

namespace Launcher.Api;

/// <summary>
/// Client of the platform's web API (JSON over HTTP, camelCase). Routes, relative to the base URL: GET config,
/// GET servers?offset=&amp;limit= (a page: {total, items}), GET servers/{id}, GET servers/{id}/mods,
/// GET servers/{id}/manifest, GET servers/{id}/history?hours=, GET servers/{id}/intelligence and
/// POST servers/{id}/refresh. Server ids are URL-escaped. A non-success status throws
/// <see cref="HttpRequestException"/>, except 404 on the calls that return null for an unknown server; a body
/// that is not the expected JSON throws <see cref="JsonException"/>; a request that outlasts the client's own
/// 30-second timeout throws <see cref="OperationCanceledException"/> while the caller's token is not cancelled.
/// </summary>
public sealed class PlatformApiClient
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    private PlatformApiClient(HttpClient http) => _http = http;

    /// <summary>Servers requested per catalogue page.</summary>
    internal int PageSize { get; set; } = 500;

    /// <summary>Creates a client for <paramref name="baseUrl"/> (a missing trailing '/' is added).</summary>
    public static PlatformApiClient Create(string baseUrl) => new(new HttpClient
    {
        BaseAddress = new Uri(baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/"),
        Timeout = TimeSpan.FromSeconds(30),
    });

    /// <summary>Reads the launcher configuration (featured communities, Discord, notices, launcher update).</summary>
    public Task<LauncherConfigDto?> GetConfigAsync(CancellationToken ct) =>
        GetAsync<LauncherConfigDto>("config", nullWhenMissing: false, ct);

    /// <summary>
    /// Reads the whole catalogue page by page (<see cref="PageSize"/> servers each) until the reported total is
    /// reached or a page comes back empty, reporting (loaded, total) after each page.
    /// </summary>
    public async Task<CompactServerCatalogue> SyncCompactCatalogueAsync(IProgress<(int Loaded, int? Total)> progress, CancellationToken ct)
    {
        CompactServerCatalogue? catalogue = null;
        var loaded = 0;
        while (true)
        {
            var page = await GetAsync<ServerPage>($"servers?offset={loaded}&limit={PageSize}", nullWhenMissing: false, ct)
                ?? throw new JsonException("The server list page was empty.");
            catalogue ??= new CompactServerCatalogue(Math.Max(page.Total, 0));
            foreach (var server in page.Items ?? [])
                catalogue.AddOrUpdate(server);
            loaded += page.Items?.Count ?? 0;
            progress.Report((loaded, page.Total));
            if (page.Items is not { Count: > 0 } || loaded >= page.Total)
                return catalogue;
        }
    }

    /// <summary>Reads a server's Workshop mods in load order; an answer of null gives an empty list.</summary>
    public async Task<IReadOnlyList<ModReference>> GetServerModsAsync(string serverId, CancellationToken ct) =>
        await GetAsync<List<ModReference>>(ServerPath(serverId, "/mods"), nullWhenMissing: false, ct) ?? [];

    /// <summary>Fetches a freshly issued launch manifest; null when the server is unknown.</summary>
    public Task<LaunchManifest?> GetLaunchManifestAsync(string serverId, CancellationToken ct) =>
        GetAsync<LaunchManifest>(ServerPath(serverId, "/manifest"), nullWhenMissing: true, ct);

    /// <summary>Reads the population history with the points of the last <paramref name="hours"/>; null when the server is unknown.</summary>
    public Task<ServerHistory?> GetServerHistoryAsync(string serverId, int hours, CancellationToken ct) =>
        GetAsync<ServerHistory>(ServerPath(serverId, $"/history?hours={hours}"), nullWhenMissing: true, ct);

    /// <summary>Reads the 24-hour, 7-day and 30-day population figures; null when the server is unknown.</summary>
    public Task<ServerIntelligence?> GetServerIntelligenceAsync(string serverId, CancellationToken ct) =>
        GetAsync<ServerIntelligence>(ServerPath(serverId, "/intelligence"), nullWhenMissing: true, ct);

    /// <summary>Reads one server; null when the server is unknown.</summary>
    public Task<ServerSummary?> GetServerAsync(string serverId, CancellationToken ct = default) =>
        GetAsync<ServerSummary>(ServerPath(serverId, ""), nullWhenMissing: true, ct);

    /// <summary>Asks the platform to query the server again now; null when the server is unknown.</summary>
    public async Task<ServerRefreshResult?> RefreshServerAsync(string serverId, CancellationToken ct)
    {
        using var response = await _http.PostAsync(ServerPath(serverId, "/refresh"), content: null, ct);
        return await ReadAsync<ServerRefreshResult>(response, nullWhenMissing: true, ct);
    }

    private static string ServerPath(string serverId, string suffix) => "servers/" + Uri.EscapeDataString(serverId) + suffix;

    private async Task<T?> GetAsync<T>(string path, bool nullWhenMissing, CancellationToken ct) where T : class
    {
        using var response = await _http.GetAsync(path, ct);
        return await ReadAsync<T>(response, nullWhenMissing, ct);
    }

    private static async Task<T?> ReadAsync<T>(HttpResponseMessage response, bool nullWhenMissing, CancellationToken ct) where T : class
    {
        if (nullWhenMissing && response.StatusCode == HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct);
    }

    private sealed record ServerPage(int Total, List<ServerSummary>? Items);
}
