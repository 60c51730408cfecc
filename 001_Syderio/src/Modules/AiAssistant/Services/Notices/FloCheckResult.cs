namespace Syderio.Modules.AiAssistant.Services.Notices;

/// <summary>
/// A single Flo notice finding: a title, the project it is attributed to and
/// the note shown to the user.
/// </summary>
public sealed record FloCheckResult(
    string Title,
    string ProjectName,
    string Note);

/// <summary>
/// Three states: success with no finding (Clear), success with a finding (Found), or failure with a
/// reason. A failure never carries a finding.
/// </summary>
public sealed class FloCheckOutcome
{
    private FloCheckOutcome(bool succeeded, FloCheckResult? finding, string failureReason)
    {
        Succeeded = succeeded;
        Finding = finding;
        FailureReason = failureReason;
    }

    public bool Succeeded { get; }
    public FloCheckResult? Finding { get; }
    public string FailureReason { get; }

    public static FloCheckOutcome Clear()
        => new(true, null, "");

    /// <summary>
    /// A null finding throws, so Found always means Finding is set.
    /// </summary>
    public static FloCheckOutcome Found(FloCheckResult finding)
        => new(true, finding ?? throw new ArgumentNullException(nameof(finding)), "");

    /// <summary>
    /// Blank or whitespace reasons become a generic message; others are trimmed, so FailureReason
    /// is never empty on failure.
    /// </summary>
    public static FloCheckOutcome Failed(string reason)
        => new(
            false,
            null,
            string.IsNullOrWhiteSpace(reason) ? "The source could not be checked." : reason.Trim());
}

public interface IFloCheck
{
    /// <summary>Stable key identifying the check.</summary>
    string Key { get; }

    /// <summary>Short human-readable name.</summary>
    string Label { get; }

    /// <summary>One-line description of what the check looks for.</summary>
    string Description { get; }

    /// <summary>
    /// Runs the check. Returns a clear outcome when no notice should be
    /// created, a finding (title + project + note) when a notice should be
    /// surfaced, or a failure when the source could not be checked.
    /// </summary>
    Task<FloCheckOutcome> CheckAsync();
}

/// <summary>
/// Stable check keys and shared notice settings.
/// </summary>
public static class FloNoticeKeys
{
    /// <summary>
    /// These keys are used as stable identifiers, so renaming one breaks any stored state keyed on
    /// it.
    /// </summary>
    public const string MissingDays = "missing_days";
    public const string OverdueInvoices = "overdue_invoices";
    public const string OpenNcrs = "open_ncrs";
    public const string HoursBelowTarget = "hours_below_target";

    // Project that personal timesheet notices are attributed to.
    public const string AdminProject = "Admin";

    /// <summary>
    /// One week: a notice the person acted on (or manually dismissed) will not
    /// reappear for at least this long.
    /// </summary>
    public static readonly TimeSpan CooldownAfterCompletion = TimeSpan.FromDays(7);
}
