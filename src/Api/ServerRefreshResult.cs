using Launcher.Core.Models;

namespace Launcher.Api;

/// <summary>
/// The answer of POST servers/{id}/refresh: the server as the platform now sees it (its id may differ from the
/// requested one), whether it answered, the error of its rules query if any, and its Workshop mod count.
/// </summary>
public sealed record ServerRefreshResult(ServerSummary Server, bool Online, string? RulesError, int ModCount);
