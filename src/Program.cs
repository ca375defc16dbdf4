using Avalonia;
using Launcher.Infrastructure;

namespace Launcher.Desktop;

internal static class Program
{
    /// <summary>
    /// "--game dayz|arma3" chooses the game up front, which skips the picker of the combined build;
    /// every other argument is kept for App, which takes the first one that is a deep link. Without
    /// "--game", that link's scheme chooses the game (arma3platform: arma3, dayzplatform: dayz).
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        var startupArguments = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--game" && i + 1 < args.Length)
            {
                App.RequestedGame = args[++i].ToLowerInvariant();
            }
            else
            {
                startupArguments.Add(args[i]);
            }
        }

        var deepLink = startupArguments
            .Select(arg => DeepLinkParser.TryNormalizeLaunchUri(arg, out var uri) ? uri : null)
            .FirstOrDefault(uri => uri != null);
        if (App.RequestedGame is null && deepLink is not null)
        {
            App.RequestedGame = deepLink.StartsWith("arma3platform:", StringComparison.Ordinal) ? "arma3" : "dayz";
        }

        if (App.RequestedGame is not null)
        {
            if (App.RequestedGame is not ("dayz" or "arma3"))
            {
                Console.Error.WriteLine("Usage: --game dayz|arma3 [deep link]");
                return 2;
            }

            LauncherProductProfile.SelectRuntimeGame(App.RequestedGame);
        }

        App.StartupArguments = startupArguments.ToArray();
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
