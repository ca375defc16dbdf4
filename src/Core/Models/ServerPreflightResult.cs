namespace Launcher.Core.Models;

/// <summary>Outcome of one readiness check. Blocked stops the join; Unknown means it could not be measured.</summary>
public enum PreflightCheckState { Passed, Warning, Blocked, Unknown }

/// <summary>One readiness check: a stable Key (e.g. "manifest", "mods", "disk"), its label and detail text.</summary>
public sealed record PreflightCheck(string Key, string Label, PreflightCheckState State, string Detail);

/// <summary>
/// The readiness of one server. CanPrepareAndLaunch is true when no check blocks (Workshop content
/// may still need preparing); IsReadyToLaunch additionally requires nothing to prepare.
/// </summary>
public sealed record ServerPreflightResult(
    string ServerId,
    IReadOnlyList<PreflightCheck> Checks,
    WorkshopModPlan WorkshopPlan,
    bool CanPrepareAndLaunch,
    bool IsReadyToLaunch,
    string Summary);
