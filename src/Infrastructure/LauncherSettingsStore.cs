namespace Launcher.Infrastructure;

/// <summary>
/// Loads and saves <see cref="LauncherSettings"/> as settings.json in the data directory. A missing
/// or invalid file gives the defaults.
/// </summary>
public sealed class LauncherSettingsStore
{
    private readonly string _path = JsonFile.InDataDirectory("settings.json");

    public LauncherSettingsStore()
    {
        Current = Read();
    }

    /// <summary>The settings last loaded or saved by this store.</summary>
    public LauncherSettings Current { get; private set; }

    /// <summary>Raised after <see cref="Save"/> or <see cref="Reload"/>.</summary>
    public event Action? Changed;

    /// <summary>Writes the settings atomically, makes them <see cref="Current"/> and raises <see cref="Changed"/>.</summary>
    public void Save(LauncherSettings settings)
    {
        JsonFile.Write(_path, settings);
        Current = settings;
        Changed?.Invoke();
    }

    /// <summary>Re-reads the file (for changes saved by another store) and raises <see cref="Changed"/>.</summary>
    public void Reload()
    {
        Current = Read();
        Changed?.Invoke();
    }

    private LauncherSettings Read()
    {
        var settings = JsonFile.Read<LauncherSettings>(_path) ?? new LauncherSettings();
        // An explicit null in the file would otherwise break the non-null PlayerName.
        return settings.PlayerName is null ? settings with { PlayerName = "" } : settings;
    }
}
