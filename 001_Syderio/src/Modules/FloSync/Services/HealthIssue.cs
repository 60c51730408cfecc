namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// One condition that needs an administrator, with the clock it has been true for.
/// </summary>
/// <remarks>
/// <c>SinceUtc</c> is when the condition was first seen, or null when that is not known.
/// </remarks>
public sealed record HealthIssue(string Code, string Text, DateTime? SinceUtc, HealthSeverity Severity = HealthSeverity.Error);
