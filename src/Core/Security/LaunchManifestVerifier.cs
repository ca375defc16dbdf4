using Launcher.Core.Models;

namespace Launcher.Core.Security;

/// <summary>The outcome of a manifest check; Reason says why when Ok is false.</summary>
public sealed record ManifestVerificationResult(bool Ok, string? Reason);

/// <summary>Checks that a launch manifest is still valid and complete before it is used.</summary>
public sealed class LaunchManifestVerifier
{
    /// <summary>
    /// Not Ok when the manifest has expired (ExpiresAt at or before now), or its game id or
    /// address is blank, or its port is outside 1-65535; otherwise Ok.
    /// </summary>
    public ManifestVerificationResult Verify(LaunchManifest manifest)
    {
        if (manifest.ExpiresAt <= DateTimeOffset.UtcNow)
            return Fail($"The launch manifest expired at {manifest.ExpiresAt:u}.");
        if (string.IsNullOrWhiteSpace(manifest.GameId))
            return Fail("The launch manifest has no game id.");
        if (string.IsNullOrWhiteSpace(manifest.Fields.Address))
            return Fail("The launch manifest has no server address.");
        if (manifest.Fields.Port is < 1 or > 65535)
            return Fail($"The launch manifest has an invalid port ({manifest.Fields.Port}).");
        return new ManifestVerificationResult(true, null);
    }

    private static ManifestVerificationResult Fail(string reason) => new(false, reason);
}
