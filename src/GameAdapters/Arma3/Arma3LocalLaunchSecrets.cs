using System.Collections.Concurrent;

namespace Launcher.GameAdapters.Arma3;

/// <summary>
/// Holds the password of an Arma 3 server for the one join that needs it. Passwords stay in
/// memory only, never in a file or log; the join clears them when it ends.
/// </summary>
public static class Arma3LocalLaunchSecrets
{
    private static readonly ConcurrentDictionary<string, string> _passwords = new(StringComparer.Ordinal);

    /// <summary>
    /// Stores <paramref name="password"/> for the server. Throws <see cref="ArgumentException"/>
    /// with a sentence for the user for an empty one, one longer than 128 characters, or one with
    /// control characters or a double quote, which the game's command line cannot carry.
    /// </summary>
    public static void SetServerPassword(string serverId, string password)
    {
        if (string.IsNullOrWhiteSpace(password))
            throw new ArgumentException("Enter the server password.");
        if (password.Length > 128)
            throw new ArgumentException("The server password is too long (at most 128 characters).");
        if (password.Any(c => char.IsControl(c) || c == '"'))
            throw new ArgumentException("The server password cannot contain quotes or control characters.");
        _passwords[serverId] = password;
    }

    /// <summary>The stored password, or null when none is held for the server.</summary>
    public static string? GetServerPassword(string serverId) =>
        _passwords.TryGetValue(serverId, out var password) ? password : null;

    /// <summary>Forgets the server's password.</summary>
    public static void Clear(string serverId) => _passwords.TryRemove(serverId, out _);
}
