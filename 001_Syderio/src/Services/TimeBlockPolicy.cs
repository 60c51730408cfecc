/*
 * Decides how time blocks count on the timesheet: whether a block is bookable, amber (has a
 * project but no bookable confidence), unallocated, ready to book, or waiting for the user, and
 * maps raw project names to known names or Unallocated. Project checks read the shared static
 * KnownProjectLookup and KnownProjectsLoaded, so their answers change once a caller sets them and
 * the list reports loaded. Until then, unknown names pass through unchanged. Amber handling reads
 * the shared CountUnconfirmedAmber switch. A set of fence moments turns behaviours on only for
 * slots starting at or after each fence, and most checks accept an override fence.
 */
using System.Globalization;
using Syderio.Models;

namespace Syderio.Services;

// Timesheet rules for time blocks: which are bookable, unallocated, or still need the user.
public static class TimeBlockPolicy
{
    /// <summary>
    /// IsUserClearedActivityConfidence matches this value after trimming and ignoring case. It is
    /// not in BookableConfidences, so a block carrying it is bookable only when confirmed or when
    /// it counts as amber.
    /// </summary>
    public const string ClearedActivityConfidence = "ManualClear";
    public const string UnallocatedProjectName = "Unallocated";

    public const bool RemoteDesktopNeutralEnabled = false;

    /// <summary>
    /// When true, IsBookable also accepts amber blocks and CountsAsUnconfirmedAmber reports them.
    /// It is process-wide and read on every call.
    /// </summary>
    public static bool CountUnconfirmedAmber { get; set; } = true;

    /// <summary>
    /// Maps a trimmed name to its known project spelling, or null when unknown. The overloads
    /// without a lookup parameter read it here.
    /// </summary>
    public static Func<string, string?>? KnownProjectLookup { get; set; }

    /// <summary>
    /// A null delegate or a false result means resolution never consults the lookup, so no name is
    /// turned into Unallocated for being unknown.
    /// </summary>
    public static Func<bool>? KnownProjectsLoaded { get; set; }

    /// <summary>
    /// Confidence is trimmed before this case-insensitive test, so " auto " matches while null,
    /// empty or ManualClear do not.
    /// </summary>
    private static readonly HashSet<string> BookableConfidences =
        new(StringComparer.OrdinalIgnoreCase) { "Auto", "AI", "Learned", "Manual", "Imported" };

    /// <summary>
    /// Compared against a calendar day, so the time of day passed to UnallocatedCloudOpen never
    /// matters.
    /// </summary>
    public static readonly DateOnly UnallocatedCloudFrom = new(2026, 10, 9);

    /// <summary>
    /// Each fence is tested with &gt;=, so a slot starting exactly at the fence is included.
    /// DateTime comparison looks only at ticks, so a Utc or Unspecified argument is compared as if
    /// it were local.
    /// </summary>
    public static readonly DateTime WeakGuessRuleFrom = new(2026, 10, 7, 0, 0, 0, DateTimeKind.Local);

    public static readonly DateTime MeetingCoverFrom = new(2026, 10, 8, 0, 0, 0, DateTimeKind.Local);

    public static readonly DateTime MeetingNamePickFrom = new(2026, 10, 9, 0, 0, 0, DateTimeKind.Local);

    public static readonly DateTime CachedAnswerSlotQuoteFrom = new(2026, 10, 9, 0, 0, 0, DateTimeKind.Local);

    public static readonly DateTime ChatSlotIdentityFrom = new(2026, 10, 22, 0, 0, 0, DateTimeKind.Local);

    public static readonly DateTime ChatCarryForwardFrom = new(2026, 10, 28, 0, 0, 0, DateTimeKind.Local);

    public static readonly DateTime FolderOverrideLearningFrom = new(2026, 10, 30, 0, 0, 0, DateTimeKind.Local);

    public static readonly DateTime RemoteDesktopNeutralFrom = new(2026, 10, 30, 0, 0, 0, DateTimeKind.Local);

    public static readonly DateTime PrivateWorkFrom = new(2026, 11, 3, 0, 0, 0, DateTimeKind.Local);

    public static readonly DateTime RemoteSessionWritebackFrom = new(2026, 11, 3, 0, 0, 0, DateTimeKind.Local);

    /// <summary>
    /// The block argument is ignored; every amber gate goes through this one switch.
    /// </summary>
    private static bool AmberCountsOn(TimeBlock block) => CountUnconfirmedAmber;

    /// <summary>
    /// Passing from replaces the default fence, which lets callers or tests move the cut-off.
    /// Passing null keeps PrivateWorkFrom.
    /// </summary>
    public static bool PrivateWorkApplies(DateTime slotStart, DateTime? from = null)
        => slotStart >= (from ?? PrivateWorkFrom);

    public static bool IsPrivateWorkName(string? name) => PrivateWork.IsName(name);

    public static bool IsNonProjectTimesheetName(string? name)
        => IsUnallocatedProjectName(name) || IsPrivateWorkName(name);

    public static bool RemoteSessionWritebackApplies(
        DateTime moment,
        DateTime? from = null)
        => moment >= (from ?? RemoteSessionWritebackFrom);

    public static readonly DateTime CachedAnswerOutcomeFrom = new(2026, 10, 28, 0, 0, 0, DateTimeKind.Local);

    public static bool CachedAnswerOutcomeApplies(DateTime slotStart, DateTime? from = null)
        => slotStart >= (from ?? CachedAnswerOutcomeFrom);

    public static readonly DateTime SlotReviewFixesFrom = new(2026, 10, 10, 0, 0, 0, DateTimeKind.Local);

    public static bool SlotReviewFixesApply(DateTime slotStart, DateTime? from = null)
        => slotStart >= (from ?? SlotReviewFixesFrom);

    /// <summary>
    /// This fence carries a time of day. ParallelLaneOpen compares the full moment, but
    /// ParallelLaneDay compares dates only, so the fence's whole day qualifies as a parallel-lane
    /// day while its earlier blocks still resolve to "main".
    /// </summary>
    public static readonly DateTime ParallelLaneFrom = new(2026, 10, 7, 18, 0, 0, DateTimeKind.Local);

    public static bool ParallelLaneOpen(DateTime moment) => moment >= ParallelLaneFrom;

    /// <summary>
    /// Null, blank or non-yyyy-MM-dd input returns false rather than throwing.
    /// </summary>
    public static bool ParallelLaneDay(string? date)
        => DateTime.TryParseExact((date ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
               DateTimeStyles.None, out var day)
           && day.Date >= ParallelLaneFrom.Date;

    /// <summary>
    /// A block starting before the fence is reported as "main" whatever Lane it stores; later
    /// blocks use the normalized stored lane.
    /// </summary>
    public static string EffectiveLane(TimeBlock block)
    {
        if (!ParallelLaneOpen(block.StartTime)) return "main";
        return TimeBlockLane.Normalize(block.Lane);
    }

    public static bool UnallocatedCloudOpen(DateTime today)
        => DateOnly.FromDateTime(today) >= UnallocatedCloudFrom;

    public static bool WeakGuessRuleApplies(DateTime slotStart, DateTime? from = null)
        => slotStart >= (from ?? WeakGuessRuleFrom);

    public static bool CachedAnswerSlotQuoteApplies(DateTime slotStart, DateTime? from = null)
        => slotStart >= (from ?? CachedAnswerSlotQuoteFrom);

    public static bool ChatSlotIdentityApplies(DateTime slotStart, DateTime? from = null)
        => slotStart >= (from ?? ChatSlotIdentityFrom);

    public static bool ChatCarryForwardApplies(DateTime slotStart, DateTime? from = null)
        => slotStart >= (from ?? ChatCarryForwardFrom);

    public static bool FolderOverrideLearningApplies(DateTime slotStart, DateTime? from = null)
        => slotStart >= (from ?? FolderOverrideLearningFrom);

    public static bool RemoteDesktopNeutralApplies(DateTime slotStart, DateTime? from = null)
    {
        if (from is not { } fenceMoment) return false; // switch is off until a fence is given
        return slotStart >= fenceMoment;
    }

    public static bool MeetingCoverApplies(DateTime blockStart) => blockStart >= MeetingCoverFrom;

    public static bool MeetingNamePickApplies(DateTime blockStart, DateTime? from = null)
        => blockStart >= (from ?? MeetingNamePickFrom);

    public static readonly DateTime InPersonMeetingFillFrom = new(2026, 10, 9, 0, 0, 0, DateTimeKind.Local);

    public static bool InPersonMeetingFillApplies(DateTime blockStart, DateTime? from = null)
        => blockStart >= (from ?? InPersonMeetingFillFrom);

    /// <summary>
    /// Null becomes "" and fails the test; "  unallocated " matches because the name is trimmed and
    /// compared without case.
    /// </summary>
    public static bool IsUnallocatedProjectName(string? name)
        => string.Equals((name ?? "").Trim(), UnallocatedProjectName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Requires a non-idle block with no usable project that ended at or before now and is not an
    /// in-person fill hint; a block still running is excluded.
    /// </summary>
    public static bool IsUnallocatedForTimesheet(TimeBlock block, DateTime now)
        => !block.IsIdle && !HasTimesheetProject(block) && IsClosed(block, now) && !IsInPersonFillHint(block);

    /// <summary>
    /// Only an unconfirmed, project-less meeting-lane block qualifies. The prefix and suffixes are
    /// case-sensitive, so "Meeting: Review - in person" matches but "meeting: Review - in person"
    /// does not.
    /// </summary>
    public static bool IsInPersonFillHint(TimeBlock block)
    {
        if (block.IsConfirmed || HasTimesheetProject(block) || !TimeBlockLane.IsMeeting(block.Lane))
            return false;

        var description = block.Description ?? "";
        return description.StartsWith("Meeting: ", StringComparison.Ordinal)
               && (description.EndsWith(" - in person", StringComparison.Ordinal)
                   || description.EndsWith(" - online, PC away", StringComparison.Ordinal));
    }

    /// <summary>
    /// Confirmation wins over any confidence value, including ManualClear or null.
    /// </summary>
    public static bool HasBookableConfidence(TimeBlock block)
    {
        if (block.IsConfirmed) return true;
        return BookableConfidences.Contains((block.Confidence ?? "").Trim());
    }

    /// <summary>
    /// IsAmberUnconfirmed already excludes bookable confidences, so the second branch only adds
    /// amber blocks when CountUnconfirmedAmber is on.
    /// </summary>
    public static bool IsBookable(TimeBlock block)
    {
        if (HasBookableConfidence(block)) return true;
        return AmberCountsOn(block) && IsAmberUnconfirmed(block);
    }

    public static bool IsUserClearedActivityConfidence(string? confidence)
        => string.Equals((confidence ?? "").Trim(), ClearedActivityConfidence, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// These blocks can be booked before they close, as IsReadyForOfficialTimesheet allows.
    /// </summary>
    public static bool IsUserTimesheetDecision(TimeBlock block)
        => block.IsConfirmed
           || string.Equals((block.Confidence ?? "").Trim(), "Manual", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The unknown-name test reads the shared lookup, so the same block can gain or lose its
    /// project once the known-project list loads.
    /// </summary>
    public static bool HasTimesheetProject(TimeBlock block)
        => !string.IsNullOrWhiteSpace(block.ProjectName)
           && !IsUnallocatedProjectName(block.ProjectName)
           && !IsUnknownProjectName(block.ProjectName);

    private static bool IsReservedProjectName(string trimmed)
        => IsUnallocatedProjectName(trimmed)
           || IsPrivateWorkName(trimmed)
           || trimmed.Equals("Break/Private", StringComparison.OrdinalIgnoreCase)
           || trimmed.Equals("Idle", StringComparison.OrdinalIgnoreCase)
           || trimmed == "0";

    private static string? LegacyAliasTarget(string trimmed)
    {
        if (trimmed.Equals("Plaas", StringComparison.OrdinalIgnoreCase)) return "Boerdery";
        if (trimmed.Equals("Quantra Invoices", StringComparison.OrdinalIgnoreCase)) return "Admin";
        if (trimmed.Equals("Private", StringComparison.OrdinalIgnoreCase)) return "Break/Private";
        return null;
    }

    /// <summary>
    /// Checks run in order: a blank name comes back as given, null staying null. Unallocated and
    /// private-work names are canonicalized before the lookup is considered. Without a loaded
    /// lookup, the untrimmed name is returned. An alias resolves through its target. Other reserved
    /// names come back trimmed. Anything else becomes its looked-up spelling or Unallocated.
    /// </summary>
    public static string? ResolveKnownProjectName(string? name, Func<string, string?>? lookup, bool listLoaded)
    {
        if (string.IsNullOrWhiteSpace(name)) return name;

        var trimmed = name.Trim();
        if (IsUnallocatedProjectName(trimmed)) return UnallocatedProjectName;
        if (IsPrivateWorkName(trimmed)) return "Private work";
        if (lookup is null || !listLoaded) return name;

        var aliasTarget = LegacyAliasTarget(trimmed);
        if (aliasTarget is not null)
        {
            var aliasMatch = lookup(aliasTarget);
            if (aliasMatch is not null) return aliasMatch;
            // "Private" maps to "Break/Private"; if the lookup misses that, the reserved target
            // itself is returned instead of Unallocated.
            if (IsReservedProjectName(aliasTarget)) return aliasTarget;
        }

        if (trimmed.Equals("Break/Private", StringComparison.OrdinalIgnoreCase))
            return lookup(trimmed) ?? "Break/Private";

        if (IsReservedProjectName(trimmed)) return trimmed;

        return lookup(trimmed) ?? UnallocatedProjectName;
    }

    /// <summary>
    /// Warns only when a non-blank name that was not already Unallocated resolved to Unallocated.
    /// It warns on every such call, with no de-duplication.
    /// </summary>
    public static string? ResolveKnownProjectName(string? name)
    {
        var resolved = ResolveKnownProjectName(name, KnownProjectLookup, KnownProjectsLoaded?.Invoke() ?? false);
        if (!string.IsNullOrWhiteSpace(name) && IsUnallocatedProjectName(resolved) && !IsUnallocatedProjectName(name))
        {
            Syderio.Helpers.Logger.Warn(
                $"[ProjectGuard] '{name.Trim()}' is not a known project; booked as {UnallocatedProjectName}.");
        }
        return resolved;
    }

    /// <summary>
    /// True only for a non-blank name that is not Unallocated but resolves to it, which cannot
    /// happen while the list is unloaded. Reserved names such as "Idle" or "0" are never unknown.
    /// </summary>
    public static bool IsUnknownProjectName(string? name, Func<string, string?>? lookup, bool listLoaded)
        => !string.IsNullOrWhiteSpace(name)
           && !IsUnallocatedProjectName(name)
           && IsUnallocatedProjectName(ResolveKnownProjectName(name, lookup, listLoaded));

    public static bool IsUnknownProjectName(string? name)
        => IsUnknownProjectName(name, KnownProjectLookup, KnownProjectsLoaded?.Invoke() ?? false);

    /// <summary>
    /// A block ending exactly at now is already closed.
    /// </summary>
    public static bool IsClosed(TimeBlock block, DateTime now) => block.EndTime <= now;

    /// <summary>
    /// An unconfirmed Auto block still running is not ready; a Manual or confirmed block with a
    /// project is ready as soon as it exists.
    /// </summary>
    public static bool IsReadyForOfficialTimesheet(TimeBlock block, DateTime now)
        => !block.IsIdle
           && HasTimesheetProject(block)
           && IsBookable(block)
           && (IsUserTimesheetDecision(block) || IsClosed(block, now));

    public static bool IsAmberUnconfirmed(TimeBlock block)
        => !block.IsIdle && HasTimesheetProject(block) && !HasBookableConfidence(block);

    public static bool IsUnbookedSuggestion(TimeBlock block) => IsAmberUnconfirmed(block);

    public static bool CountsAsUnconfirmedAmber(TimeBlock block)
        => IsAmberUnconfirmed(block) && AmberCountsOn(block);

    /// <summary>
    /// Matches IsUnallocatedForTimesheet without the closed check, so running blocks without a
    /// project are included.
    /// </summary>
    public static bool NeedsUserAllocation(TimeBlock block)
        => !block.IsIdle && !HasTimesheetProject(block) && !IsInPersonFillHint(block);
}
