namespace Launcher.Core.Models;

/// <summary>
/// The outcome of the startup Steam ownership check. When OwnershipVerified is false the dialog
/// texts explain why, and the launcher offers browse-only mode.
/// </summary>
public sealed class StartupGateResult
{
    private StartupGateResult(bool ownershipVerified, string? dialogTitle, string? dialogMessage)
    {
        OwnershipVerified = ownershipVerified;
        DialogTitle = dialogTitle;
        DialogMessage = dialogMessage;
    }

    public bool OwnershipVerified { get; }

    /// <summary>Null when verified.</summary>
    public string? DialogTitle { get; }

    /// <summary>Null when verified.</summary>
    public string? DialogMessage { get; }

    /// <summary>Steam could not answer; the message asks for a running, signed-in Steam and adds the error when given.</summary>
    public static StartupGateResult VerificationFailed(string gameDisplayName, string? error) =>
        new(
            false,
            $"{gameDisplayName} ownership could not be verified",
            $"The launcher could not confirm that the signed-in Steam account owns {gameDisplayName}. "
                + "Make sure Steam is running and you are signed in, then restart the launcher. You can still browse servers."
                + (string.IsNullOrWhiteSpace(error) ? "" : $"\n\nDetails: {error.Trim()}"));

    /// <summary>Steam answered that the signed-in account does not own the game.</summary>
    public static StartupGateResult GameNotOwned(string gameDisplayName) =>
        new(
            false,
            $"{gameDisplayName} is not owned",
            $"The signed-in Steam account does not own {gameDisplayName}. You can still browse servers.");

    /// <summary>Ownership confirmed; no dialog.</summary>
    public static StartupGateResult Allowed() => new(true, null, null);
}
