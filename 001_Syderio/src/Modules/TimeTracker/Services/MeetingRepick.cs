using System.Globalization;

using Syderio.Models;

namespace Syderio.Modules.TimeTracker.Services;

/// <summary>
/// Re-matches stored meeting blocks against the calendar after the fact. The service owns
/// the lookup; this owns the decision: which blocks qualify and what they should be called.
/// </summary>
public static class MeetingRepick
{
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);

    /// <summary>Pure candidate filter: not the live block, an automatic meeting description
    /// that is not a calendar fill, dated today, already ended, and within the name-pick
    /// gate.</summary>
    public static bool IsCandidate(TimeBlock b, DateTime now, long liveBlockId, DateTime? gateFrom = default)
        => b.Id != liveBlockId
            && MeetingLaneRecorder.HasAutoDescription(b)
            && !MeetingDescription.IsCalendarFill(b.Description)
            && b.Date == now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            && b.EndTime <= now
            && Syderio.Services.TimeBlockPolicy.MeetingNamePickApplies(b.StartTime, gateFrom);

    /// <summary>
    /// The re-match: best event over the block's [start, end] window with the online rules
    /// on. Null when the block is not a candidate, no event fits, or the new text would be
    /// unchanged — writes only ever change text.
    /// </summary>
    public static MeetingRecheck? Recheck(
        TimeBlock block,
        IReadOnlyList<MeetingCalendarEvent> items,
        string? app,
        string? title,
        DateTime now,
        DateTime? gateFrom = default)
    {
        // A live id of 0 is passed here, so the live-block exclusion cannot reject this block; the
        // caller has to keep the live block out.
        if (!IsCandidate(block, now, 0, gateFrom)) return null;
        var matches = MeetingCalendarMatch.Pick(items, block.StartTime, block.EndTime, 3, onlineRules: true);

        if (matches.Count == 0) return null;

        // An app that is missing or blank is treated as Teams, which decides both the
        // generic-title check and the fallback name inside Build.
        var desc = MeetingDescription.Build(title, string.IsNullOrWhiteSpace(app) ? "Teams" : app, matches[0]);
        // When the text is unchanged, null is returned, so a recheck never causes a write that
        // changes nothing.
        if (desc == block.Description) return null;

        // Only an unconfirmed block without a project and with unknown confidence has its
        // project decided again.
        var redecide = !block.IsConfirmed
            && string.IsNullOrWhiteSpace(block.ProjectName)
            && string.Equals((block.Confidence ?? "").Trim(), "Unknown", StringComparison.OrdinalIgnoreCase);
        return new MeetingRecheck(desc, matches, redecide);
    }

    /// <summary>
    /// Whether an earlier description names the same call: it contains the matched event's
    /// subject (first 60 chars), or the run's own title when that title is specific.
    /// </summary>
    public static bool IsSameCall(string? earlierDescription, MeetingCalendarEvent? best, string? specificTitle)
    {
        var said = MeetingDescription.OneLine(earlierDescription);
        if (best is not null)
        {
            var subject = MeetingDescription.OneLine(best.Subject);
            // Only the first 60 characters are compared, which still matches a description in
            // which Build clipped the subject.
            if (subject.Length > 60) subject = subject[..60];
            if (subject.Length > 0 && said.Contains(subject, StringComparison.OrdinalIgnoreCase)) return true;
        }

        var specific = MeetingDescription.OneLine(specificTitle);
        return MeetingProjectDecider.IsSpecificTitle(specific)
            && said.Contains(specific, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// The recheck's verdict: the new description, the matched events, and whether the block's
/// project should be decided again.
/// </summary>
public sealed record MeetingRecheck(
    string NewDescription,
    IReadOnlyList<MeetingCalendarEvent> Matches,
    bool ReDecideProject);
