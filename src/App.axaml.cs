/*
 * Starts the desktop launcher and runs one-time setup for a single game. The game comes from a
 * picker window, or from the requested or default profile, and setup ends by opening either the
 * main shell or a startup error window. Setup runs housekeeping, a single-instance check, protocol
 * registration and a Steam ownership check, and the result is stored in StartupGate, which decides
 * between full and browse-only access. A secondary process forwards its deep link to the primary
 * and shuts down. In the primary, forwarded links wait in a static queue under a lock until
 * RegisterActivationHandler installs a handler that posts them to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Launcher.Desktop.ViewModels;
using Launcher.Desktop.Views;
using Launcher.GameAdapters.Arma3;
using Launcher.GameAdapters.DayZ;
using Launcher.Core.Models;
using Launcher.Infrastructure;

namespace Launcher.Desktop;

public class App : Application
{
    /// <summary>
    /// Set only by RegisterActivationHandler; while it is null, forwarded links are queued in
    /// PendingActivations instead. ActivationGate guards both, because forwarded activations can
    /// arrive before the handler exists.
    /// </summary>
    private static Action<string>? _activationHandler;
    private static readonly object ActivationGate = new();
    private static readonly Queue<string> PendingActivations = new();
    internal static string? InitialDeepLink { get; set; }
    internal static string? RequestedGame { get; set; }
    /// <summary>
    /// Defaults to a failed verification, so reading the gate before the ownership check has
    /// assigned it yields an error dialog rather than full access.
    /// </summary>
    internal static StartupGateResult StartupGate { get; set; } =
        StartupGateResult.VerificationFailed("TALDANO Launcher", "The startup ownership check did not run.");
    internal static string[] StartupArguments { get; set; } = Array.Empty<string>();
    private SingleInstanceCoordinator? _singleInstance;
    private IDisposable? _steamworks;
    /// <summary>
    /// Set on both the secondary-instance path and the success path. It stops
    /// TryInitializeSelectedGame from running setup twice and tells the picker's Closed handler not
    /// to shut the app down.
    /// </summary>
    private bool _gameInitialized;

    public App()
    {
        Name = LauncherProductProfile.ProcessTitle;
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        ApplyProcessTitle();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Explicit shutdown keeps the app alive while the picker closes or windows are
            // swapped; StartMainWindow switches to OnMainWindowClose once the shell exists.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            desktop.Exit += (_, _) =>
            {
                _steamworks?.Dispose();
                _singleInstance?.Dispose();
            };

            // A combined build without a runtime game selection shows the picker; otherwise the
            // requested game, falling back to the profile's game, is set up straight away.
            var multiGameBuild = LauncherProductProfile.IsCombinedRuntime
                && !LauncherProductProfile.HasRuntimeGameSelection;
            if (multiGameBuild)
            {
                ShowGamePicker(desktop);
            }
            else
            {
                var gameId = RequestedGame ?? LauncherProductProfile.Current.GameId;
                if (!TryInitializeSelectedGame(desktop, gameId, out var error))
                {
                    desktop.MainWindow = new StartupErrorWindow(
                        "TALDANO Launcher could not start",
                        error ?? "The selected game could not be initialized.");
                    // Exit code 1 marks a failed startup when the user closes the error window.
                    desktop.MainWindow.Closed += (_, _) => desktop.Shutdown(exitCode: 1);
                }
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void ShowGamePicker(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var picker = new GamePickerWindow();
        // On success the picker closes, and because _gameInitialized is already true the Closed
        // handler below does not shut down. On failure the picker stays open with the message so
        // the user can choose again.
        picker.GameSelected += gameId =>
        {
            if (TryInitializeSelectedGame(desktop, gameId, out var error))
            {
                picker.Close();
                return;
            }

            picker.ShowError(error ?? "The selected game could not be initialized.");
        };
        picker.Closed += (_, _) =>
        {
            if (!_gameInitialized)
            {
                desktop.Shutdown();
            }
        };
        desktop.MainWindow = picker;
    }

    /// <summary>
    /// Returns true when setup finished, or when this process is a secondary instance that is about
    /// to shut down. Returns false with the exception message after disposing and clearing the
    /// Steam session and coordinator fields.
    /// </summary>
    private bool TryInitializeSelectedGame(
        IClassicDesktopStyleApplicationLifetime desktop,
        string gameId,
        out string? error)
    {
        error = null;
        if (_gameInitialized)
        {
            return true;
        }

        try
        {
            // Only combined builds switch the active profile, and this must happen before
            // ApplyProcessTitle and the read of Current so both reflect the chosen game.
            if (LauncherProductProfile.IsCombinedRuntime)
            {
                LauncherProductProfile.SelectRuntimeGame(gameId);
            }

            ApplyProcessTitle();
            var profile = LauncherProductProfile.Current;
            var log = new FileDiagnosticLogger(
                Path.Combine(profile.DataDirectory, "launcher.log"));
            log.Info(string.Concat(
                "Launcher profile: ", profile.GameId,
                " (", profile.ProductName,
                ") isolated=", profile.IsIsolatedGameBuild,
                " combined=", LauncherProductProfile.IsCombinedRuntime, "."));
            MemoryDiagnostics.Log(log, "process-start");
            // The update and temp-directory cleanups remove leftovers older than 24 hours, and the
            // catalogue cache removes its own leftover files.
            LauncherUpdateApplier.CleanupStaleUpdates(TimeSpan.FromHours(24), log);
            LauncherTempCleanup.CleanupStaleDirectories(
                "taldano-diagnostics-",
                TimeSpan.FromHours(24),
                log);
            new ServerCatalogueCache().CleanupLeftoverFiles();
            // The provider builds a new LauncherSettingsStore on each call instead of capturing
            // settings now, so launch options follow settings changed after startup.
            Arma3LaunchAdapter.DefaultUserOptionsProvider = () =>
            {
                var settings = new LauncherSettingsStore().Current;
                return new Arma3UserLaunchOptions(
                    settings.SkipIntro,
                    settings.NoSplash,
                    settings.NoPause,
                    settings.Windowed);
            };

            // Each argument is first normalized by the profile, then kept only if DeepLinkParser
            // accepts it. The first accepted URI wins, or the result is null when none is
            // accepted.
            var externalDeepLink = StartupArguments
                .Select(profile.NormalizeExternalLaunchUri)
                .Select(arg =>
                    DeepLinkParser.TryNormalizeLaunchUri(arg, out var uri) ? uri : null)
                .FirstOrDefault(uri => uri != null);

            var singleInstance = new SingleInstanceCoordinator(profile.ApplicationId);
            // A secondary instance forwards its link, which may be null, with a 5-second limit and
            // logs a warning if that fails. It still returns true so the caller shows no error,
            // and it posts a shutdown.
            if (!singleInstance.IsPrimaryInstance)
            {
                if (!singleInstance.TryNotifyPrimary(
                    externalDeepLink,
                    TimeSpan.FromSeconds(5)))
                {
                    log.Warn("Could not forward activation to the running launcher instance.");
                }

                singleInstance.Dispose();
                _gameInitialized = true;
                // Posted, because this can run before the lifetime has started its dispatcher loop.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => desktop.Shutdown());
                return true;
            }

            // Only the primary keeps the coordinator. InitialDeepLink is set before the shell is
            // built so StartMainWindow can open it.
            _singleInstance = singleInstance;
            InitialDeepLink = externalDeepLink;
            // Listening starts before the handler is registered; links arriving in between are
            // queued by ReceiveForwardedActivation.
            _singleInstance.StartListening(ReceiveForwardedActivation);

            // Registration is skipped for store distribution. Combined builds register both game
            // schemes; single-game builds register only the profile's scheme.
            if (!LauncherDistributionContext.IsMicrosoftStore)
            {
                if (LauncherProductProfile.IsCombinedRuntime)
                {
                    ProtocolRegistrar.EnsureRegistered(
                        scheme: "dayzplatform",
                        description: "URL:TALDANO Launcher DayZ Protocol");
                    ProtocolRegistrar.EnsureRegistered(
                        scheme: "arma3platform",
                        description: "URL:TALDANO Launcher Arma 3 Protocol");
                }
                else
                {
                    ProtocolRegistrar.EnsureRegistered(
                        scheme: profile.ProtocolScheme,
                        description: "URL:" + profile.ProductName + " Protocol");
                }
            }

            // Both branches follow the same ladder. A failed Steamworks initialization or a failed
            // ownership query gives VerificationFailed with its error text, a user without the
            // game gives GameNotOwned, and otherwise the gate is Allowed. The session goes into
            // steam whatever the result, so it is disposed at exit.
            IDisposable? steam;
            StartupGateResult gate;
            if (profile.IsArma3)
            {
                var arma3Steamworks = new Arma3SteamworksSession();
                steam = arma3Steamworks;
                if (!arma3Steamworks.TryInitialize(out var steamError))
                {
                    log.Warn("Arma 3 Steamworks startup initialization failed: " + steamError);
                    gate = StartupGateResult.VerificationFailed(
                        profile.GameDisplayName,
                        steamError);
                }
                else if (!arma3Steamworks.TryCheckArma3Ownership(
                    out var ownsGame,
                    out var ownershipError))
                {
                    log.Warn("Arma 3 ownership verification failed: " + ownershipError);
                    gate = StartupGateResult.VerificationFailed(
                        profile.GameDisplayName,
                        ownershipError);
                }
                else if (!ownsGame)
                {
                    log.Warn(
                        "The active Steam user is not subscribed to Arma 3 (AppId 107410).");
                    gate = StartupGateResult.GameNotOwned(profile.GameDisplayName);
                }
                else
                {
                    log.Info(
                        "Steam ownership or local Steam installation verified for Arma 3 (AppId 107410).");
                    gate = StartupGateResult.Allowed();
                }
            }
            else
            {
                var steamworks = new DayZSteamworksSession();
                steam = steamworks;
                if (!steamworks.TryInitialize(out var steamError))
                {
                    log.Warn("DayZ Steamworks startup initialization failed: " + steamError);
                    gate = StartupGateResult.VerificationFailed(
                        profile.GameDisplayName,
                        steamError);
                }
                else if (!steamworks.TryCheckDayZOwnership(
                    out var ownsGame,
                    out var ownershipError))
                {
                    log.Warn("DayZ ownership verification failed: " + ownershipError);
                    gate = StartupGateResult.VerificationFailed(
                        profile.GameDisplayName,
                        ownershipError);
                }
                else if (!ownsGame)
                {
                    log.Warn(
                        "The active Steam user is not subscribed to DayZ (AppId 221100).");
                    gate = StartupGateResult.GameNotOwned(profile.GameDisplayName);
                }
                else
                {
                    log.Info(
                        "Steam ownership verified for DayZ (AppId 221100).");
                    gate = StartupGateResult.Allowed();
                    // The variable is only logged here; it does not change the gate.
                    if (string.Equals(
                        Environment.GetEnvironmentVariable("DAYZ_DISABLE_STEAMWORKS"),
                        "1",
                        StringComparison.Ordinal))
                    {
                        log.Info(
                            "Facepunch Workshop operations disabled by DAYZ_DISABLE_STEAMWORKS=1.");
                    }
                }
            }

            // Stored before StartLauncherExperience, which reads StartupGate to pick the window.
            _steamworks = steam;
            StartupGate = gate;
            // Combined builds have the window shown explicitly; otherwise showing the assigned
            // MainWindow is left to the desktop lifetime.
            StartLauncherExperience(
                desktop,
                LauncherProductProfile.IsCombinedRuntime);

            // Registered after the window exists so that queued and later links can activate it.
            RegisterActivationHandler(desktop);
            _gameInitialized = true;
            return true;
        }
        catch (Exception initializationFailure)
        {
            _steamworks?.Dispose();
            _steamworks = null;
            _singleInstance?.Dispose();
            _singleInstance = null;
            error = initializationFailure.Message;
            return false;
        }
    }

    /// <summary>
    /// Without verified ownership this shows an error window that offers browse-only access;
    /// otherwise it opens the main window with full access.
    /// </summary>
    private static void StartLauncherExperience(
        IClassicDesktopStyleApplicationLifetime desktop,
        bool showImmediately)
    {
        if (!StartupGate.OwnershipVerified)
        {
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var errorWindow = new StartupErrorWindow(
                StartupGate.DialogTitle ?? "TALDANO Launcher could not start",
                StartupGate.DialogMessage ?? "A startup requirement was not met.");
            // Closing the error window exits with code 1 unless browsing was chosen. Choosing
            // browse replaces MainWindow and switches the shutdown mode, so the browse-only shell
            // then decides when the app exits.
            var browsing = false;
            errorWindow.BrowseRequested += (_, _) =>
            {
                browsing = true;
                StartMainWindow(
                    desktop,
                    LauncherAccessPolicy.BrowseOnlyFor(
                        LauncherProductProfile.Current.GameId),
                    showImmediately: true);
            };
            errorWindow.Closed += (_, _) =>
            {
                if (!browsing)
                {
                    desktop.Shutdown(exitCode: 1);
                }
            };

            desktop.MainWindow = errorWindow;

            if (showImmediately)
            {
                errorWindow.Show();
            }

            return;
        }

        StartMainWindow(
            desktop,
            LauncherAccessPolicy.Full,
            showImmediately);
    }

    private static void StartMainWindow(
        IClassicDesktopStyleApplicationLifetime desktop,
        LauncherAccessPolicy accessPolicy,
        bool showImmediately)
    {
        // Memory logging is posted at Background priority so it runs after the window's own
        // opening work.
        var viewModel = new ShellViewModel(accessPolicy);
        var mainWindow = new MainWindow { DataContext = viewModel };
        mainWindow.Opened += (_, _) =>
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => MemoryDiagnostics.Log(
                    new FileDiagnosticLogger(
                        Path.Combine(
                            LauncherProductProfile.Current.DataDirectory,
                            "launcher.log")),
                    "window-opened"),
                Avalonia.Threading.DispatcherPriority.Background);

        desktop.MainWindow = mainWindow;
        // From here, closing the shell ends the app, and the view model is disposed on Exit.
        desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
        desktop.Exit += (_, _) => viewModel.Dispose();

        if (showImmediately)
        {
            mainWindow.Show();
        }

        if (!string.IsNullOrWhiteSpace(InitialDeepLink))
        {
            // The deep-link task is started without awaiting it.
            _ = viewModel.OpenDeepLinkAsync(InitialDeepLink);
        }
    }

    /// <summary>
    /// Called by the coordinator's listener. The handler is read under the lock but invoked outside
    /// it, so handler work never holds ActivationGate; with no handler yet, the link is queued.
    /// </summary>
    internal static void ReceiveForwardedActivation(string uri)
    {
        Action<string>? handler;
        lock (ActivationGate)
        {
            handler = _activationHandler;
            if (handler == null)
            {
                PendingActivations.Enqueue(uri);
                return;
            }
        }

        handler(uri);
    }

    private static void ApplyProcessTitle()
    {
        if (Current is App app)
        {
            app.Name = LauncherProductProfile.ProcessTitle;
        }
    }

    private static void RegisterActivationHandler(
        IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Window calls are posted to the UI thread because callers of the handler may be on other
        // threads.
        Action<string> handler = uri => Avalonia.Threading.Dispatcher.UIThread.Post(
            () => ActivateExistingWindow(desktop, uri));

        string[] queuedActivations;
        // Setting the handler and draining the queue in one lock means a concurrent link either
        // lands in the queue before the drain or reaches the new handler, so none is dropped.
        // Queued links are replayed in arrival order.
        lock (ActivationGate)
        {
            _activationHandler = handler;
            queuedActivations = PendingActivations.ToArray();
            PendingActivations.Clear();
        }

        foreach (var queuedUri in queuedActivations)
        {
            handler(queuedUri);
        }
    }

    /// <summary>
    /// Restores a minimized window, shows a hidden one and activates it, then opens the link in the
    /// shell. A null or blank uri, from a secondary launched without a link, only brings the window
    /// forward.
    /// </summary>
    private static void ActivateExistingWindow(
        IClassicDesktopStyleApplicationLifetime desktop,
        string? uri)
    {
        // MainWindow can be null if nothing has been assigned yet, and the activation is then
        // dropped.
        var window = desktop.MainWindow;
        if (window == null)
        {
            return;
        }

        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        if (!window.IsVisible)
        {
            window.Show();
        }

        window.Activate();
        if (!string.IsNullOrWhiteSpace(uri) && window.DataContext is ShellViewModel shell)
        {
            _ = shell.OpenDeepLinkAsync(uri);
        }
    }
}
