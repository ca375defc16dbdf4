using System.Globalization;
using System.Text.RegularExpressions;
using Launcher.Core.Abstractions;
using Launcher.Core.Models;
using Steamworks;

namespace Launcher.GameAdapters;

/// <summary>
/// Steam Workshop content of one game, kept where Steam keeps it: the Workshop content folder of the Steam library
/// that holds the game (the Steam folder when the game is not installed). Installed items and their timeupdated
/// come from that library's appworkshop_&lt;appid&gt;.acf; remote details and downloads come from Steamworks.
/// Preparation and removal run one at a time per service.
/// </summary>
public abstract partial class SteamWorkshopContentService : IWorkshopContentService
{
    private readonly uint _appId;
    private readonly string _gameName;
    private readonly Func<bool>? _currentOwnerSwitch;
    private readonly string? _requiredStarter;
    private readonly SemaphoreSlim _operation = new(1, 1);

    /// <param name="gameId">The launcher's game id.</param>
    /// <param name="gameName">The game's display name, used in messages.</param>
    /// <param name="appId">The game's Steam AppId.</param>
    /// <param name="currentOwnerSwitch">
    /// Whether the current user may use the game's Workshop content, asked in addition to Steam's ownership
    /// answer before a download: it can only withhold access, never grant it. Null means Steam's answer alone.
    /// </param>
    /// <param name="requiredStarter">
    /// An executable of the game folder that must exist before content is prepared; null requires none.
    /// </param>
    protected SteamWorkshopContentService(string gameId, string gameName, uint appId, Func<bool>? currentOwnerSwitch,
        string? requiredStarter)
    {
        GameId = gameId;
        _gameName = gameName;
        _appId = appId;
        _currentOwnerSwitch = currentOwnerSwitch;
        _requiredStarter = requiredStarter;
    }

    /// <inheritdoc />
    public string GameId { get; }

    /// <summary>
    /// Each mod's state: Unsupported when its provider is not "steam" or its id is not a positive number;
    /// RequiresDownload when its folder is missing; RequiresUpdate when the recorded timeupdated is older than
    /// Steam's; Installed otherwise (also when Steam does not know the item). Sizes are the local folder's and
    /// Steam's (null when unknown); the free space is that of the Workshop folder's drive.
    /// </summary>
    public Task<WorkshopModPlan> BuildPlanAsync(IReadOnlyList<ModReference> mods, CancellationToken ct) =>
        Task.Run(() => BuildPlan(mods, ResolveLibrary(), ct), ct);

    /// <summary>
    /// Downloads the mods that are missing or outdated through Steamworks in load order, reporting the percentage
    /// over all of them (with a message only as each download starts), and returns every mod's folder in load order. Throws
    /// <see cref="InvalidOperationException"/> when a mod is unsupported, when a mod to download is unknown to
    /// Steam, when Steam does not confirm ownership of the game (only checked when something must be downloaded),
    /// or when the required game executable is missing.
    /// </summary>
    public async Task<IReadOnlyList<string>> PrepareAsync(IReadOnlyList<ModReference> mods,
        IProgress<WorkshopDownloadProgress>? progress, CancellationToken ct)
    {
        await _operation.WaitAsync(ct);
        try
        {
            var manifest = SteamLibrary.FindAppManifest(_appId);
            if (_requiredStarter is not null
                && (manifest is null || !File.Exists(Path.Combine(manifest.InstallPath, _requiredStarter))))
            {
                throw new InvalidOperationException(
                    $"{_gameName} was not found in a Steam library ({_requiredStarter} is missing), so DZC cannot prepare its Workshop content.");
            }

            var library = manifest?.LibraryPath ?? SteamLibrary.SteamPath;
            var plan = await Task.Run(() => BuildPlan(mods, library, ct), ct);
            if (plan.Items.FirstOrDefault(i => i.State == WorkshopModPlanState.Unsupported) is { } unsupported)
            {
                throw new InvalidOperationException(
                    $"{unsupported.Name} uses an unsupported provider or an invalid Workshop ID, so DZC cannot prepare it.");
            }

            var pending = plan.Items
                .Where(i => i.State is WorkshopModPlanState.RequiresDownload or WorkshopModPlanState.RequiresUpdate)
                .OrderBy(i => i.LoadOrder)
                .ToList();
            if (pending.FirstOrDefault(i => i.RemoteSizeBytes is null) is { } unavailable)
            {
                throw new InvalidOperationException(
                    $"{unavailable.Name} ({unavailable.WorkshopId}) is not available on the Steam Workshop.");
            }

            if (pending.Count > 0 && !OwnsGame())
            {
                throw new InvalidOperationException(
                    $"Steam did not confirm that this account owns {_gameName}, so DZC cannot download its Workshop content.");
            }

            for (var i = 0; i < pending.Count; i++)
            {
                var done = i;
                var message = $"Downloading {pending[i].Name} ({i + 1}/{pending.Count})…";
                progress?.Report(new WorkshopDownloadProgress(done * 100.0 / pending.Count, message));
                await SteamUGC.DownloadAsync(SteamLibrary.SteamPath, _appId, ulong.Parse(pending[i].WorkshopId), library,
                    fraction => progress?.Report(new WorkshopDownloadProgress((done + fraction) * 100 / pending.Count, "")),
                    ct);
            }

            var content = SteamLibrary.GetWorkshopContentFolder(library, _appId);
            return plan.Items.OrderBy(i => i.LoadOrder).Select(i => Path.Combine(content, i.WorkshopId)).ToList();
        }
        finally
        {
            _operation.Release();
        }
    }

    /// <summary>
    /// The item folders in the Workshop content folder: name from meta.cpp or mod.cpp (else the id), total size,
    /// and the update time Steam recorded (null when none); sorted by name.
    /// </summary>
    public Task<IReadOnlyList<InstalledWorkshopMod>> ListInstalledAsync(CancellationToken ct) => Task.Run(() =>
    {
        var library = ResolveLibrary();
        var content = new DirectoryInfo(SteamLibrary.GetWorkshopContentFolder(library, _appId));
        if (!content.Exists)
        {
            return (IReadOnlyList<InstalledWorkshopMod>)[];
        }

        var recorded = SteamLibrary.ReadInstalledWorkshopItems(library, _appId);
        return content.EnumerateDirectories()
            .Select(folder => new InstalledWorkshopMod(
                folder.Name,
                ReadModName(folder.FullName) ?? folder.Name,
                folder.FullName,
                FolderSize(folder.FullName),
                recorded.TryGetValue(folder.Name, out var updated) ? DateTimeOffset.FromUnixTimeSeconds(updated) : null))
            .OrderBy(mod => mod.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }, ct);

    /// <summary>Deletes the folders of the given Workshop ids; ids that are not Workshop ids or not installed are skipped.</summary>
    public async Task RemoveAsync(IReadOnlyList<string> workshopIds, CancellationToken ct)
    {
        await _operation.WaitAsync(ct);
        try
        {
            var content = SteamLibrary.GetWorkshopContentFolder(ResolveLibrary(), _appId);
            foreach (var id in workshopIds.Where(id => TryParseId(id, out _)))
            {
                ct.ThrowIfCancellationRequested();
                var folder = Path.Combine(content, id);
                if (Directory.Exists(folder))
                {
                    await Task.Run(() => Directory.Delete(folder, recursive: true), ct);
                }
            }
        }
        finally
        {
            _operation.Release();
        }
    }

    /// <summary>Releases the lock that serialises preparation and removal.</summary>
    public void Dispose() => _operation.Dispose();

    private WorkshopModPlan BuildPlan(IReadOnlyList<ModReference> mods, string library, CancellationToken ct)
    {
        var content = SteamLibrary.GetWorkshopContentFolder(library, _appId);
        var recorded = SteamLibrary.ReadInstalledWorkshopItems(library, _appId);
        var items = new List<WorkshopModPlanItem>(mods.Count);
        foreach (var mod in mods)
        {
            ct.ThrowIfCancellationRequested();
            if (!string.Equals(mod.Provider, "steam", StringComparison.OrdinalIgnoreCase) || !TryParseId(mod.WorkshopId, out var id))
            {
                items.Add(new WorkshopModPlanItem(mod.WorkshopId, mod.Name, mod.LoadOrder, WorkshopModPlanState.Unsupported, 0, null, null));
                continue;
            }

            var remote = SteamUGC.GetItem(SteamLibrary.SteamPath, _appId, id);
            var folder = Path.Combine(content, mod.WorkshopId);
            var installed = Directory.Exists(folder);
            var state = !installed
                ? WorkshopModPlanState.RequiresDownload
                : remote is not null && recorded.GetValueOrDefault(mod.WorkshopId) < remote.TimeUpdated
                    ? WorkshopModPlanState.RequiresUpdate
                    : WorkshopModPlanState.Installed;
            var name = string.IsNullOrWhiteSpace(mod.Name) ? remote?.Title ?? mod.WorkshopId : mod.Name;
            items.Add(new WorkshopModPlanItem(mod.WorkshopId, name, mod.LoadOrder, state,
                installed ? FolderSize(folder) : 0, remote?.SizeBytes, installed ? folder : null));
        }

        return new WorkshopModPlan(items, AvailableBytes(content));
    }

    private bool OwnsGame() =>
        SteamClient.IsValid && SteamApps.IsSubscribedToApp(_appId) && (_currentOwnerSwitch?.Invoke() ?? true);

    private string ResolveLibrary() => SteamLibrary.FindAppManifest(_appId)?.LibraryPath ?? SteamLibrary.SteamPath;

    private static bool TryParseId(string? workshopId, out ulong id) =>
        ulong.TryParse(workshopId, NumberStyles.None, CultureInfo.InvariantCulture, out id) && id > 0;

    private static long FolderSize(string folder) =>
        new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);

    private static long AvailableBytes(string folder)
    {
        var existing = new DirectoryInfo(Path.GetFullPath(folder));
        while (!existing.Exists && existing.Parent is not null)
        {
            existing = existing.Parent;
        }

        return new DriveInfo(existing.FullName).AvailableFreeSpace;
    }

    private static string? ReadModName(string folder)
    {
        foreach (var file in new[] { "meta.cpp", "mod.cpp" })
        {
            var path = Path.Combine(folder, file);
            if (File.Exists(path) && NamePattern().Match(File.ReadAllText(path)) is { Success: true } match)
            {
                return match.Groups[1].Value;
            }
        }

        return null;
    }

    [GeneratedRegex("""^\s*name\s*=\s*"([^"]*)"\s*;""", RegexOptions.Multiline | RegexOptions.IgnoreCase)]
    private static partial Regex NamePattern();
}
