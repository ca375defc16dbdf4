using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;

namespace Launcher.Infrastructure;

/// <summary>
/// Registers this executable as the handler of a deep-link scheme for the current user. Best
/// effort: failures are ignored, since the launcher works without deep links.
/// </summary>
public static class ProtocolRegistrar
{
    /// <summary>
    /// Windows: HKCU\Software\Classes\&lt;scheme&gt; with "URL Protocol" and a shell\open\command that
    /// passes the link as "%1". macOS: nothing (the app bundle declares its schemes). Elsewhere: an
    /// "&lt;scheme&gt;-handler.desktop" entry in the user's applications folder, rewritten only when
    /// its content differs, made the scheme's default handler with "xdg-mime default".
    /// </summary>
    public static void EnsureRegistered(string scheme, string description)
    {
        var executable = Environment.ProcessPath;
        if (executable is null)
        {
            return;
        }

        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{scheme}");
                key.SetValue("", description);
                key.SetValue("URL Protocol", "");
                using var command = key.CreateSubKey(@"shell\open\command");
                command.SetValue("", $"\"{executable}\" \"%1\"");
            }
            else if (!OperatingSystem.IsMacOS())
            {
                WriteDesktopEntry(scheme, description, executable);
                // Waited for, because two registrations at once would each rewrite the same mimeapps.list.
                using var mime = Process.Start("xdg-mime", ["default", scheme + "-handler.desktop", "x-scheme-handler/" + scheme]);
                mime?.WaitForExit();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException
            or System.ComponentModel.Win32Exception)
        {
        }
    }

    /// <summary>
    /// Exec starts <paramref name="executable"/> with the link; when that is the dotnet host, the entry
    /// assembly's path comes between them.
    /// </summary>
    private static void WriteDesktopEntry(string scheme, string description, string executable)
    {
        // LocalApplicationData is $XDG_DATA_HOME, or ~/.local/share when it is unset.
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "applications");
        var path = Path.Combine(folder, scheme + "-handler.desktop");
        var command = Path.GetFileNameWithoutExtension(executable) == "dotnet"
            ? QuoteExecArgument(executable) + " " + QuoteExecArgument(Assembly.GetEntryAssembly()!.Location)
            : QuoteExecArgument(executable);
        var content = string.Join('\n',
            "[Desktop Entry]",
            "Type=Application",
            "Name=" + LauncherProductProfile.Current.ProductName,
            "Comment=" + description,
            $"Exec={command} %u",
            $"MimeType=x-scheme-handler/{scheme};",
            "NoDisplay=true",
            "Terminal=false",
            "");
        if (File.Exists(path) && File.ReadAllText(path) == content)
        {
            return;
        }

        Directory.CreateDirectory(folder);
        File.WriteAllText(path, content);
    }

    // Desktop Entry quoting, only for an argument with a reserved character (xdg-open splits Exec at
    // spaces and keeps quotes): '"', '`', '$' and '\' are backslash-escaped inside the quotes, and the
    // key's string escaping then doubles every backslash.
    private static string QuoteExecArgument(string value) =>
        value.IndexOfAny(" \t\n\"'\\><~|&;$*?#()`".ToCharArray()) < 0
            ? value
            : "\"" + value
            .Replace("\\", "\\\\\\\\")
            .Replace("\"", "\\\\\"")
            .Replace("`", "\\\\`")
            .Replace("$", "\\\\$") + "\"";
}
