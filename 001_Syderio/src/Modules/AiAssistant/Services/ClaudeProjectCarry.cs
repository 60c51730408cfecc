using System;
using System.Collections.Generic;
using System.Linq;
using Syderio.Models;
using Syderio.Services;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Carries the Claude desktop client's named Project to a timesheet project when earlier
/// booked slots of the same Claude project consistently went to one timesheet project.
/// </summary>
/// <remarks>
/// Claude records name a chat, not a timesheet project. The carry only repeats a booking
/// when the history of slots overlapping that Claude project shows one dominant timesheet
/// project, the person never booked it elsewhere, and that project is still active.
/// </remarks>
public static class ClaudeProjectCarry
{
    public const string ReasonCode = "AI_CLAUDE_PROJECT_CARRIED";

    /// <summary>How far back the evidence looks, in days.</summary>
    public const int LookbackDays = 14;

    /// <summary>How many earlier booked slots of the Claude project are required.</summary>
    public const int MinSlots = 3;

    /// <summary>Share of the matching minutes the leading timesheet project must hold.</summary>
    public const double MinShare = 0.8;

    /// <summary>Share above which a project counts as dominant.</summary>
    public const double DominantShare = 0.5;

    /// <summary>
    /// The Project of a Claude record: its <c>Detail</c>, or its window title when the
    /// detail is blank, provided that text is a Claude synthetic record.
    /// </summary>
    public static string? ClaudeProjectOf(ActivityRecord row)
    {
        // Detail takes precedence. The window title is used only when Detail is null or
        // whitespace.
        var text = !string.IsNullOrWhiteSpace(row.Detail)
            ? row.Detail!
            : row.WindowTitle ?? "";
        // Only text that starts with the Claude marker yields a project. Every other record
        // returns null.
        if (!text.TrimStart().StartsWith("[Claude]", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return ClaudeProjectOf(text);
    }

    /// <summary>
    /// The earliest time from which carried projects are applied.
    /// </summary>
    public static readonly DateTime CarryFrom = new(2026, 11, 30, 0, 0, 0, DateTimeKind.Local);

    /// <summary>
    /// The Project named by a Claude record's text: the part before the first separator,
    /// or null when there is none that names a project.
    /// </summary>
    public static string? ClaudeProjectOf(string? text)
    {
        var t = (text ?? "").Trim();
        if (t.StartsWith("[Claude]", StringComparison.OrdinalIgnoreCase))
        {
            // The marker is stripped so that the separator search starts at the project name.
            t = t["[Claude]".Length..].Trim();
        }
        else if (t.StartsWith('['))
        {
            // Another app's synthetic record ("[Claude Cowork]") is not a Claude project.
            return null;
        }

        var sep = IndexOfSeparator(t);
        if (sep >= 0)
        {
            t = t[..sep].Trim();
        }

        // An empty remainder, or one that starts with '(', names no project.
        if (t.Length == 0 || t.StartsWith('('))
        {
            return null;
        }

        // The Claude process title is not a project.
        return t.Equals("Claude", StringComparison.OrdinalIgnoreCase) ? null : t;
    }

    /// <summary>
    /// The first space-hyphen-space or space-em-dash-space, whichever comes first. A
    /// hyphen without surrounding spaces is a hyphenated word and does not count.
    /// </summary>
    private static int IndexOfSeparator(string s)
    {
        var hyphen = s.IndexOf(" - ", StringComparison.Ordinal);
        var emDash = s.IndexOf(" — ", StringComparison.Ordinal);
        // With no hyphen separator, the em dash result is returned directly, which is -1 when
        // neither separator is found.
        if (hyphen < 0)
        {
            return emDash;
        }

        // When both separators occur, the earlier one ends the project name. For example, in "A —
        // B - C" the name is "A".
        return emDash < 0 ? hyphen : Math.Min(hyphen, emDash);
    }

    /// <summary>
    /// One booked slot, reduced to the facts the carry reads: the Claude project behind it
    /// and the project the timesheet charges.
    /// </summary>
    public sealed record HistorySlot(
        DateTime Start,
        DateTime End,
        string ClaudeProject,
        string BookedProject,
        double Minutes,
        bool ByPerson);

    /// <summary>
    /// The booking history the carry reads: every slot that is not idle, not additional
    /// time, not a meeting and has a timesheet project, whose non-idle activity records are
    /// mostly (more than half) of one Claude project.
    /// </summary>
    /// <remarks>
    /// Slots listed in <paramref name="carriedSlots"/> are skipped unless the person made the
    /// timesheet decision, so the carry's own output is not counted as evidence.
    /// </remarks>
    public static List<HistorySlot> BuildHistory(
        IEnumerable<TimeBlock> blocks,
        IEnumerable<ActivityRecord> activities,
        ISet<(DateTime Start, DateTime End)>? carriedSlots = null)
    {
        // Sorting by Timestamp is required because LowerBound uses binary search, which only works
        // on sorted timestamps. Records whose confidence the user cleared are dropped as well.
        var records = activities
            .Where(a => !a.IsIdle && !TimeBlockPolicy.IsUserClearedActivityConfidence(a.Confidence))
            .OrderBy(a => a.Timestamp)
            .ToList();
        var timestamps = records.Select(a => a.Timestamp).ToList();
        var slots = new List<HistorySlot>();

        foreach (var block in blocks)
        {
            if (block.IsIdle ||
                block.IsAdditionalTime ||
                TimeBlockLane.IsMeeting(TimeBlockPolicy.EffectiveLane(block)) ||
                !TimeBlockPolicy.HasTimesheetProject(block))
            {
                continue;
            }

            var byPerson = TimeBlockPolicy.IsUserTimesheetDecision(block);
            // A slot the carry filled itself would reinforce its own guess. It is kept only when
            // the person made the timesheet decision on it.
            if (!byPerson && carriedSlots != null && carriedSlots.Contains((block.StartTime, block.EndTime)))
            {
                continue;
            }

            // The record range is half-open, [StartTime, EndTime). A record stamped exactly at
            // EndTime belongs to the next slot and is not counted twice.
            var from = LowerBound(timestamps, block.StartTime);
            var to = LowerBound(timestamps, block.EndTime);
            if (to <= from)
            {
                // An empty range means no record falls in the slot, so there is nothing to
                // attribute.
                continue;
            }

            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var i = from; i < to; i++)
            {
                var project = ClaudeProjectOf(records[i]);
                if (project != null)
                {
                    // Project names are counted case-insensitively, so "Alpha" and "alpha" add to
                    // the same tally.
                    counts[project] = counts.GetValueOrDefault(project) + 1;
                }
            }

            if (counts.Count == 0)
            {
                continue;
            }

            var top = counts.OrderByDescending(c => c.Value).First();
            // The majority is measured against every non-idle record in the slot, including
            // records that are not Claude records. For example, with 10 records of which 5 belong
            // to one Claude project, 5 is not more than 5, so the slot is skipped.
            if (top.Value <= 0.5 * (to - from))
            {
                continue;
            }

            // The slot's Minutes is its full length, not the share of it covered by Claude
            // records.
            slots.Add(new HistorySlot(
                block.StartTime,
                block.EndTime,
                top.Key,
                block.ProjectName.Trim(),
                (block.EndTime - block.StartTime).TotalMinutes,
                byPerson));
        }

        return slots;
    }

    /// <summary>The index of the first element not less than <paramref name="value"/>.</summary>
    private static int LowerBound(List<DateTime> sorted, DateTime value)
    {
        var low = 0;
        var high = sorted.Count;
        while (low < high)
        {
            // Because low < high, mid always falls in [low, high), so the loop narrows on every
            // pass and ends.
            var mid = (low + high) / 2;
            if (sorted[mid] < value)
            {
                low = mid + 1;
            }
            else
            {
                high = mid;
            }
        }

        return low;
    }

    /// <summary>
    /// Decides whether earlier booked slots of <paramref name="claudeProject"/> before
    /// <paramref name="before"/> justify carrying it to one active timesheet project.
    /// </summary>
    public static Decision Decide(
        string claudeProject,
        IEnumerable<HistorySlot> history,
        DateTime before,
        IReadOnlyDictionary<string, string> activeProjects)
    {
        // Only slots that start strictly before the cutoff count, so the slot being decided never
        // votes for itself.
        var matching = history
            .Where(h => h.Start < before &&
                        h.ClaudeProject.Equals(claudeProject, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (matching.Count == 0)
        {
            return new Decision(null, 0, 0, 0, 0, $"Claude project {claudeProject} has no earlier booked slots");
        }

        var total = matching.Sum(s => s.Minutes);

        // On equal minutes, the group that appears first in the history wins. GroupBy keeps
        // first-appearance order and OrderByDescending is stable.
        var best = matching
            .GroupBy(s => s.BookedProject, StringComparer.OrdinalIgnoreCase)
            .Select(g => (Project: g.Key, Minutes: g.Sum(s => s.Minutes), Slots: g.Count()))
            .OrderByDescending(g => g.Minutes)
            .First();
        // A total of zero minutes happens only when every matching slot has zero length. The share
        // is then 0, so the MinShare check fails.
        var dominance = total > 0 ? best.Minutes / total : 0;
        var evidence = $"{best.Slots} of {matching.Count} earlier slots, {dominance:P0} of {total:0} min";

        // The slot-count check comes after ranking so that even a rejected Decision reports the
        // leading project's figures.
        if (matching.Count < MinSlots)
        {
            return new Decision(null, matching.Count, best.Slots, total, best.Minutes,
                $"Claude project {claudeProject}: only {matching.Count} earlier booked slot(s)");
        }

        // The small tolerance lets an exact 80 % share pass despite floating-point rounding. For
        // example, 48 of 60 minutes gives 0.8, which must not fail against MinShare.
        if (dominance + 1e-9 < MinShare)
        {
            return new Decision(null, matching.Count, best.Slots, total, best.Minutes,
                $"Claude project {claudeProject} is mixed ({best.Project} {evidence})");
        }

        // The person's own decision overrules everything else: any slot they charged to a
        // different project is evidence this Claude project is not confined to one.
        if (matching.Any(s => s.ByPerson && !s.BookedProject.Equals(best.Project, StringComparison.OrdinalIgnoreCase)))
        {
            return new Decision(null, matching.Count, best.Slots, total, best.Minutes,
                $"Claude project {claudeProject}: the person booked a slot of it to another project than {best.Project}");
        }

        // The lookup uses the trimmed booked name and returns the canonical spelling stored in
        // activeProjects. The result carries that spelling, not the spelling from the history.
        if (!activeProjects.TryGetValue(best.Project.Trim(), out var canonical))
        {
            return new Decision(null, matching.Count, best.Slots, total, best.Minutes,
                $"{best.Project} is not an active project");
        }

        return new Decision(canonical, matching.Count, best.Slots, total, best.Minutes,
            $"Claude project {claudeProject} was booked to {canonical} in {evidence}");
    }

    /// <param name="Minutes">Total minutes of the matching earlier slots.</param>
    public sealed record Decision(
        string? Project,
        int Slots,
        int SlotsOnProject,
        double Minutes,
        double MinutesOnProject,
        string Why);
}
