using Launcher.Core.Models;
using ValveKeyValue;

namespace Launcher.GameAdapters;

/// <summary>
/// The local Steam installation: its folder, its library folders (steamapps/libraryfolders.vdf) and the app and
/// Workshop manifests in them, read with ValveKeyValue. A relative library path (such as ".") is resolved against
/// <see cref="SteamPath"/>; Steam itself writes absolute paths.
/// </summary>
public static class SteamLibrary
{
    /// <summary>
    /// LAUNCHER_STEAM_PATH when set; otherwise "Program Files (x86)\Steam" on Windows, ~/Library/Application
    /// Support/Steam on macOS, and ~/.steam/steam (or ~/.local/share/Steam when that is missing) elsewhere.
    /// Read on every call, so a changed setting takes effect at once.
    /// </summary>
    public static string SteamPath =>
        Environment.GetEnvironmentVariable("LAUNCHER_STEAM_PATH") is { Length: > 0 } path ? path : DefaultSteamPath();

    /// <summary>
    /// The library folders listed in libraryfolders.vdf, as full paths; only the Steam folder itself when the
    /// file is missing or unreadable. Plain values beside the library entries (such as "contentstatsid") are
    /// skipped.
    /// </summary>
    public static IReadOnlyList<string> GetLibraryFolders()
    {
        var steam = Path.GetFullPath(SteamPath);
        var folders = ReadKeyValues(Path.Combine(steam, "steamapps", "libraryfolders.vdf"))?.Children
            .Where(library => library.Value.ValueType == KVValueType.Collection)
            .Select(library => (string?)library["path"])
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path!, steam)))
            .Distinct()
            .ToList();
        return folders is { Count: > 0 } ? folders : [steam];
    }

    /// <summary>The manifest of <paramref name="appId"/> from the first library that holds one, or null.</summary>
    public static SteamAppManifest? FindAppManifest(uint appId) =>
        GetLibraryFolders().Select(library => ReadAppManifest(library, appId)).FirstOrDefault(m => m is not null);

    /// <summary>
    /// Reads steamapps/appmanifest_&lt;appid&gt;.acf of <paramref name="library"/>; null when it is missing,
    /// unreadable or names no installdir.
    /// </summary>
    public static SteamAppManifest? ReadAppManifest(string library, uint appId)
    {
        var manifest = ReadKeyValues(Path.Combine(library, "steamapps", $"appmanifest_{appId}.acf"));
        if (manifest?["installdir"] is not { } installDir || string.IsNullOrWhiteSpace((string)installDir))
        {
            return null;
        }

        return new SteamAppManifest(
            library,
            Path.Combine(library, "steamapps", "common", (string)installDir),
            ToLong(manifest["buildid"]),
            ToLong(manifest["TargetBuildID"]),
            ToLong(manifest["StateFlags"]) ?? 0);
    }

    /// <summary>
    /// The installation of <paramref name="appId"/> in the first library whose game folder holds
    /// <paramref name="battlEyeExecutable"/>; null when no library has one.
    /// </summary>
    public static GameInstallation? FindGameInstallation(string gameId, uint appId, string battlEyeExecutable) =>
        GetLibraryFolders()
            .Select(library => ReadAppManifest(library, appId))
            .Where(manifest => manifest is not null && File.Exists(Path.Combine(manifest.InstallPath, battlEyeExecutable)))
            .Select(manifest => new GameInstallation(gameId, manifest!.InstallPath, Path.Combine(manifest.InstallPath, battlEyeExecutable)))
            .FirstOrDefault();

    /// <summary>The folder Steam downloads the app's Workshop items into: steamapps/workshop/content/&lt;appid&gt;.</summary>
    public static string GetWorkshopContentFolder(string library, uint appId) =>
        Path.Combine(library, "steamapps", "workshop", "content", appId.ToString());

    /// <summary>
    /// The timeupdated (Unix seconds) of each Workshop item that steamapps/workshop/appworkshop_&lt;appid&gt;.acf
    /// records as installed, keyed by Workshop id; empty when the file is missing or unreadable.
    /// </summary>
    public static IReadOnlyDictionary<string, long> ReadInstalledWorkshopItems(string library, uint appId)
    {
        var workshop = ReadKeyValues(Path.Combine(library, "steamapps", "workshop", $"appworkshop_{appId}.acf"));
        return workshop?.Children.FirstOrDefault(c => c.Name == "WorkshopItemsInstalled")?.Children
            .Select(item => (item.Name, Updated: ToLong(item["timeupdated"])))
            .Where(item => item.Updated is not null)
            .ToDictionary(item => item.Name, item => item.Updated!.Value) ?? [];
    }

    private static string DefaultSteamPath()
    {
        if (OperatingSystem.IsWindows())
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam");
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsMacOS())
        {
            return Path.Combine(home, "Library", "Application Support", "Steam");
        }

        var steam = Path.Combine(home, ".steam", "steam");
        return Directory.Exists(steam) ? steam : Path.Combine(home, ".local", "share", "Steam");
    }

    private static KVObject? ReadKeyValues(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            using var stream = File.OpenRead(path);
            return KVSerializer.Create(KVSerializationFormat.KeyValues1Text).Deserialize(stream);
        }
        catch (Exception)
        {
            // A damaged or locked file reads as missing; callers report what they could not determine.
            return null;
        }
    }

    private static long? ToLong(KVValue? value) =>
        value is not null && long.TryParse((string)value, out var number) ? number : null;
}

/// <summary>
/// What an appmanifest_&lt;appid&gt;.acf says: the library holding the app, its game folder, the installed build,
/// the build Steam wants to install (TargetBuildID, null when absent) and the StateFlags bits.
/// </summary>
public sealed record SteamAppManifest(string LibraryPath, string InstallPath, long? BuildId, long? TargetBuildId, long StateFlags);
