using System;
using System.Collections.Generic;
using System.Linq;
using Syderio.Modules.Planner.Models;

namespace Syderio.Modules.Planner.Services;

/// <summary>
/// The field values the merge of a local row, its cloud row and their last common values compares.
/// </summary>
internal static class PlannerCloudFields
{
    public const string Title = "title", AssignedTo = "assigned_to", StartBy = "start_by",
        Status = "status", ReminderDate = "reminder_date", ReminderRequested = "reminder_requested";

    /// <summary>The shared field order — base captures and the comparisons all hang off this one
    /// sequence.</summary>
    public static readonly IReadOnlyList<string> All = new[]
    { Title, AssignedTo, StartBy, Status, ReminderDate, ReminderRequested };

    /// <summary>A task's field values in the wire shape: assignee normalized, dates in an
    /// invariant form.</summary>
    public static Dictionary<string, string> Of(PlannerTask t) => new(StringComparer.Ordinal)
    {
        [Title] = (t.Title ?? "").Trim(),
        [AssignedTo] = AssigneeKey(t.AssignedTo),
        [StartBy] = t.StartBy?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "",
        [Status] = t.Status.ToString(),
        [ReminderDate] = t.ReminderDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "",
        [ReminderRequested] = t.ReminderRequested ? "true" : "false",
    };

    /// <summary>The canonical wire form of a person — blank or "Unassigned" both become the
    /// empty key.</summary>
    public static string AssigneeKey(string? name) => string.IsNullOrWhiteSpace(name) || name.Trim()
        .Equals("Unassigned", StringComparison.OrdinalIgnoreCase) ? "" : name.Trim().ToUpperInvariant();

    /// <summary>Note identity: text + second-resolution UTC timestamp, culture-free.</summary>
    public static string NoteKey(Models.PlannerNote n) =>
        (n.Text ?? "").Trim() + "\u001F" + n.At.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss",
            System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>A task as read from the cloud, with its row stamp and project.</summary>
internal sealed record PlannerCloudState(PlannerTask Task, DateTime? UpdatedAt,
    Guid? ProjectId, bool TerminalStampsWrong);

/// <summary>The merge's decision as data, so the rule is testable without storage.</summary>
internal sealed record PlannerMergeDecision(
    IReadOnlyList<string> PullFields,
    IReadOnlyList<PlannerNote> NotesToAdd,
    IReadOnlyList<string> StaleCloudFields,
    bool Deferred)
{
    /// <summary>
    /// Stale fields alone do not count; they are reported but pull nothing.
    /// </summary>
    public bool PullsAnything => PullFields.Count > 0 || NotesToAdd.Count > 0;
}

internal static class PlannerCloudMerge
{
    /// <param name="baseFields">The row's captured last-synced values; null = no ancestor.</param>
    /// <param name="history">Resolved only when a differing field needs it; null result defers.</param>
    public static PlannerMergeDecision Decide(PlannerTask local, PlannerCloudState cloud,
        IReadOnlyDictionary<string, string>? baseFields,
        Func<IReadOnlyDictionary<string, IReadOnlySet<string>>?> history)
    {
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(cloud);
        var l = PlannerCloudFields.Of(local);
        var c = PlannerCloudFields.Of(cloud.Task);
        // With no ancestor, local values act as the base, so every differing field counts as a
        // cloud-side change.
        var b = baseFields ?? l;

        // Notes match by trimmed text plus UTC second, so the same note from either side is not
        // added twice.
        var localNotes = local.Notes.Select(PlannerCloudFields.NoteKey).ToHashSet(StringComparer.Ordinal);
        var notesToAdd = cloud.Task.Notes
            .Where(n => !string.IsNullOrWhiteSpace(n.Text) && !localNotes.Contains(PlannerCloudFields.NoteKey(n)))
            .GroupBy(PlannerCloudFields.NoteKey, StringComparer.Ordinal)   // duplicated cloud note = one merge
            .Select(g => g.First()).ToList();

        // A cloud stamp newer than the local row's lets the cloud win outright.
        bool stampOverride = cloud.UpdatedAt is { } stamp && Utc(stamp) > Utc(local.UpdatedAt);

        // Only fields that differ AND where the cloud moved away from the base.
        var differing = PlannerCloudFields.All.Where(f => l[f] != c[f]).ToList()
            .Where(f => c[f] != Get(b, f)).ToList();
        IReadOnlyDictionary<string, IReadOnlySet<string>>? held = null;
        if (differing.Count > 0)
        {
            // History is resolved only here, so rows with no differing field never pay for the
            // lookup.
            held = history();                     // per-field sets; null = check unavailable
            // A deferred decision pulls nothing and marks nothing stale, even new notes, so the
            // row can be retried intact.
            if (held is null)                     // defer and try later; nothing moves
                return new(Array.Empty<string>(),
                           Array.Empty<PlannerNote>(), Array.Empty<string>(), true);
        }

        // A missing history entry for a field counts as not held, the same as an unavailable
        // check.
        bool NotHeld(string f) => held is null || !held.TryGetValue(f, out var h) || !h.Contains(c[f]);

        // One qualifying reason (newer stamp, new notes, or any unheld cloud value) pulls every
        // cloud-only change together, so a row is not half-updated.
        bool pullUnchanged = stampOverride || notesToAdd.Count > 0 || differing.Any(NotHeld);
        var pull  = new List<string>();
        var stale = new List<string>();
        foreach (var f in differing)
        {
            // A field the local side also changed pulls only on a newer cloud stamp or a cloud
            // value not held in history; a field only the cloud changed follows the row-wide
            // pullUnchanged flag. Anything not pulled is reported stale.
            if (l[f] != Get(b, f) ? stampOverride || NotHeld(f) : pullUnchanged) pull.Add(f);
            else stale.Add(f);
        }
        return new(pull, notesToAdd, stale, false);
    }

    /// <summary>Two notes logs interleaved by moment, newest first.</summary>
    public static List<PlannerNote> MergedNotes(IEnumerable<PlannerNote> local, IEnumerable<PlannerNote> toAdd) =>
        local.Concat(toAdd).OrderByDescending(n => n.At.ToUniversalTime()).ToList();

    private static string Get(IReadOnlyDictionary<string, string> d, string f) => d.TryGetValue(f, out var v) ? v : "";
    /// <summary>
    /// Unspecified kinds are read as UTC rather than converted, so a stored UTC value without a
    /// kind is not shifted by the local offset.
    /// </summary>
    private static DateTime Utc(DateTime t) => t.Kind != DateTimeKind.Local
        ? DateTime.SpecifyKind(t, DateTimeKind.Utc) : t.ToUniversalTime();
}

/// <summary>The capped retry schedule for a recovery deferred because its source was
/// incomplete.</summary>
public static class PlannerCloudRecoveryRetryPolicy
{
    /// <summary>2, 5, 15 minutes, then the steady interval until the cap.</summary>
    private static readonly TimeSpan[] Ladder =
    {
        TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15),
    };
    public static TimeSpan SteadyInterval => TimeSpan.FromMinutes(30);
    public const int MaxAttemptsPerSession = 8;

    /// <summary>Already-made attempts → next delay, or null = stop. attemptsMade below 1 is
    /// immediate.</summary>
    public static TimeSpan? NextDelay(int attemptsMade)
    {
        // Zero or negative counts retry at once instead of indexing the ladder at -1.
        if (attemptsMade < 1) return TimeSpan.Zero;
        if (attemptsMade >= MaxAttemptsPerSession) return null;
        // attemptsMade 1→2 min, 2→5, 3→15, 4 to 7→30; 8 or more stops.
        return attemptsMade <= Ladder.Length ? Ladder[attemptsMade - 1] : SteadyInterval;
    }

    /// <summary>
    /// Only an incomplete-source deferral retries; every other outcome stops regardless of attempts
    /// left.
    /// </summary>
    public static bool ShouldRetry(PlannerRecoveryOutcome outcome, int attemptsMade) =>
        outcome == PlannerRecoveryOutcome.DeferredSourceIncomplete && NextDelay(attemptsMade) is not null;
}
