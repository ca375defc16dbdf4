using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia;
using Avalonia.Headless;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Launcher.Desktop.Tests.TestEnvironment))]
// The tests share one data folder and process-wide settings (environment, the selected game).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Launcher.Desktop.Tests;

/// <summary>
/// Points every persisted file of the launcher at a fresh temporary folder (through
/// XDG_DATA_HOME, which LocalApplicationData follows on Linux) before any test touches it, puts an
/// xdg-open on the PATH that only records the links it is given, and builds the headless Avalonia
/// application for tests that need the UI thread.
/// </summary>
public static class TestEnvironment
{
    static TestEnvironment()
    {
        Root = Directory.CreateTempSubdirectory("launcher-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", Root);
        Environment.SetEnvironmentVariable("TMPDIR", Root);
        Environment.SetEnvironmentVariable("LAUNCHER_API_URL", "http://127.0.0.1:9/");
        Environment.SetEnvironmentVariable("LAUNCHER_STEAM_MASTER", "127.0.0.1:9");
        var bin = Directory.CreateDirectory(Path.Combine(Root, "bin")).FullName;
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{Path.Combine(Root, "opened.txt")}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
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

    /// <summary>Whether the link was handed to xdg-open (the launcher opens links and Steam URLs with it) within five seconds.</summary>
    public static bool Opened(string link)
    {
        var file = Path.Combine(Root, "opened.txt");
        for (var i = 0; i < 100 && !(File.Exists(file) && File.ReadAllLines(file).Contains(link)); i++) Thread.Sleep(50);
        return File.Exists(file) && File.ReadAllLines(file).Contains(link);
    }

    /// <summary>A loopback TCP port that nothing listens on.</summary>
    public static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>Waits (letting the dispatcher run) until the condition holds; fails after ten seconds.</summary>
    public static async Task Until(Func<bool> condition, Func<string> describe)
    {
        for (var i = 0; i < 500 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition(), describe());
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        Init();
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}

/// <summary>Collects progress reports as they are made (Progress&lt;T&gt; would post them later).</summary>
public sealed class Reports<T> : List<T>, IProgress<T>
{
    public void Report(T value) => Add(value);
}

/// <summary>
/// A copy of stubs/steam that LAUNCHER_STEAM_PATH points at until it is disposed; then the setting is restored and
/// the copy deleted.
/// </summary>
public sealed class SteamCopy : IDisposable
{
    private readonly string? _previous = Environment.GetEnvironmentVariable("LAUNCHER_STEAM_PATH");

    public SteamCopy()
    {
        TestEnvironment.Init();
        var source = Path.Combine(TestEnvironment.RepoRoot, "stubs", "steam");
        Root = Path.Combine(TestEnvironment.Root, "steam-" + Guid.NewGuid().ToString("N"));
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(Root, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }

        Environment.SetEnvironmentVariable("LAUNCHER_STEAM_PATH", Root);
    }

    public string Root { get; }

    /// <summary>A game's folder under steamapps/common.</summary>
    public string Game(string folder) => Path.Combine(Root, "steamapps", "common", folder);

    /// <summary>A DayZ Workshop item's folder.</summary>
    public string Content(string id = "") => Path.Combine(Root, "steamapps", "workshop", "content", "221100", id);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("LAUNCHER_STEAM_PATH", _previous);
        Directory.Delete(Root, recursive: true);
    }
}

/// <summary>
/// One UDP port that answers the master query with itself, and A2S_INFO / A2S_RULES once the caller repeats the
/// challenge it was sent; the rules carry CF and DayZ-Expansion: Core.
/// </summary>
public sealed class A2sResponder : IDisposable
{
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly CancellationTokenSource _stop = new();
    private const int Challenge = 0x1234ABCD;

    public A2sResponder() => _ = ServeAsync();

    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
    public int ChallengesSent;

    private async Task ServeAsync()
    {
        try
        {
            while (true)
            {
                var request = await _udp.ReceiveAsync(_stop.Token);
                if (Answer(request.Buffer) is { } reply)
                    await _udp.SendAsync(reply, request.RemoteEndPoint, _stop.Token);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private byte[]? Answer(byte[] r)
    {
        if (r[0] == 0x31)
            return [0xFF, 0xFF, 0xFF, 0xFF, 0x66, 0x0A, 127, 0, 0, 1, (byte)(Port >> 8), (byte)Port, 0, 0, 0, 0, 0, 0];
        var challengeAt = r[4] == 0x54 ? 25 : 5;
        if (r.Length < challengeAt + 4 || BinaryPrimitives.ReadInt32LittleEndian(r.AsSpan(challengeAt)) != Challenge)
        {
            Interlocked.Increment(ref ChallengesSent);
            return [0xFF, 0xFF, 0xFF, 0xFF, 0x41, .. BitConverter.GetBytes(Challenge)];
        }
        return r[4] == 0x54
            ? [0xFF, 0xFF, 0xFF, 0xFF, 0x49, 17, .. Strings("Test Hive", "chernarusplus", "dayz", "DayZ"), 0, 0, 12, 60, 0, (byte)'d', (byte)'l', 0, 1,
                .. Strings("1.28"), 0x80 | 0x20, .. BitConverter.GetBytes((ushort)2302), .. Strings("battleye,no3rd,privHive,mod")]
            : Rules((1559212036, "CF"), (2116151222, "DayZ-Expansion: Core"));
    }

    /// <summary>
    /// A2S_RULES as DayZ servers answer: a plain rule and the mod block (one DLC hash, mod hashes that need
    /// escaping), escaped and cut into 16-byte chunks, sent last chunk first.
    /// </summary>
    private static byte[] Rules(params (uint Id, string Name)[] mods)
    {
        byte[] message = [2, 0, 1, 0, 9, 9, 9, 9, (byte)mods.Length, .. mods.SelectMany(m => (byte[])[0, 1, 0xFF, 7, 4, .. BitConverter.GetBytes(m.Id), (byte)m.Name.Length, .. Encoding.UTF8.GetBytes(m.Name)]), 0];
        var chunks = message.SelectMany(b => b switch { 0 => new byte[] { 1, 2 }, 1 => [1, 1], 0xFF => [1, 3], _ => [b] }).Chunk(16).ToList();
        return [0xFF, 0xFF, 0xFF, 0xFF, 0x45, (byte)(chunks.Count + 1), 0, .. Strings("island", "chernarusplus"),
            .. chunks.Select((chunk, i) => (byte[])[(byte)(i + 1), (byte)chunks.Count, 0, .. chunk, 0]).Reverse().SelectMany(b => b)];
    }

    private static byte[] Strings(params string[] values) => Encoding.UTF8.GetBytes(string.Concat(values.Select(v => v + "\0")));

    public void Dispose()
    {
        _stop.Cancel();
        _udp.Dispose();
    }
}

/// <summary>
/// The launcher as its own process (the build beside the tests, under the dotnet host) on a private Xvfb display
/// (Debian's xvfb), with this run's data and config folders, its own temp folder and a copy of the Steam stand-in;
/// xdotool (Debian's xdotool) finds its windows and types into them.
/// </summary>
public sealed class LauncherProcess : IDisposable
{
    private static readonly Lazy<string> Display = new(() =>
    {
        var xvfb = Process.Start(new ProcessStartInfo("Xvfb") { ArgumentList = { "-displayfd", "1", "-screen", "0", "1280x800x24" }, RedirectStandardOutput = true })!;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => xvfb.Kill();
        return ":" + xvfb.StandardOutput.ReadLine();
    });
    private readonly SteamCopy _steam = new();
    private readonly Process _process;

    public LauncherProcess(params string[] args)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            Environment = { ["DISPLAY"] = Display.Value, ["TMPDIR"] = Directory.CreateTempSubdirectory().FullName },
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Launcher.Desktop.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
    }

    /// <summary>The id of the visible window with this title; fails after 30 seconds.</summary>
    public string Window(string title)
    {
        for (var i = 0; i < 150; i++)
        {
            if (Xdotool("search", "--onlyvisible", "--name", $"^{title}$") is { Length: > 0 } id) return id.Split('\n')[0];
            Thread.Sleep(200);
        }

        throw new TimeoutException($"No window \"{title}\": {_process.StandardError.ReadToEnd()}");
    }

    /// <summary>Focuses the window and types the keys (xdotool key names) into it.</summary>
    public void Keys(string window, params string[] keys) => Xdotool(["windowfocus", "--sync", window, "key", .. keys]);

    /// <summary>The exit code once the process has ended (within 20 seconds).</summary>
    public int ExitCode => _process.WaitForExit(20_000) ? _process.ExitCode : throw new TimeoutException("The launcher did not exit.");

    public string StandardError => _process.StandardError.ReadToEnd();

    private static string Xdotool(params string[] args)
    {
        var start = new ProcessStartInfo("xdotool") { RedirectStandardOutput = true, Environment = { ["DISPLAY"] = Display.Value } };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var xdotool = Process.Start(start)!;
        var output = xdotool.StandardOutput.ReadToEnd().Trim();
        xdotool.WaitForExit();
        return output;
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill();
        _process.Dispose();
        _steam.Dispose();
    }
}
