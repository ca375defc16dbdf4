using Avalonia;
using Avalonia.Headless;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Launcher.Desktop.Tests.TestEnvironment))]
// The tests share one data folder and process-wide settings (environment, the selected game).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Launcher.Desktop.Tests;

/// <summary>
/// Points every persisted file of the launcher at a fresh temporary folder (through
/// XDG_DATA_HOME, which LocalApplicationData follows on Linux) before any test touches it, and
/// builds the headless Avalonia application for tests that need the UI thread.
/// </summary>
public static class TestEnvironment
{
    static TestEnvironment()
    {
        Root = Directory.CreateTempSubdirectory("launcher-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("LAUNCHER_API_URL", "http://127.0.0.1:9/");
        Environment.SetEnvironmentVariable("LAUNCHER_STEAM_MASTER", "127.0.0.1:9");
    }

    public static string Root { get; }

    /// <summary>Runs the static constructor; call it first in every test class.</summary>
    public static void Init()
    {
    }

    /// <summary>The folder of the repository, found by walking up to README.md.</summary>
    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "README.md")))
            {
                dir = dir.Parent;
            }

            return dir?.FullName ?? throw new InvalidOperationException("Repository root not found.");
        }
    }

    /// <summary>Copies stubs/steam to a fresh folder under the test root and returns that folder.</summary>
    public static string CopySteamStandIn()
    {
        var source = Path.Combine(TestEnvironment.RepoRoot, "stubs", "steam");
        var target = Path.Combine(TestEnvironment.Root, "steam-" + Guid.NewGuid().ToString("N"));
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }

        return target;
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        Init();
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}
