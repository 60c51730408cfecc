/*
 * Records and compares the decision state of time blocks for an append-only history log. Snapshots
 * come either from a live TimeBlock or from a stored history entry, so DecisionChanged can compare
 * the two kinds alike. ClassifyMetricBucket reads a whole chain in Id order to judge whether the
 * user's latest touch kept or corrected the prior decision, and EnsureStableIds gives each block
 * the ids that group its entries.
 */
using Syderio.Helpers;
using Syderio.Models;

namespace Syderio.Services;

/// <summary>Comparable snapshot of a time block's decision state.</summary>
public sealed record TimeBlockDecisionSnapshot(
    string Date,
    string StartTime,
    string EndTime,
    string? ProjectName,
    string Confidence,
    bool IsConfirmed,
    bool IsDeleted)
{
    /// <summary>
    /// A live block is never deleted, so IsDeleted is always false here; a blank project becomes
    /// null and others are trimmed, matching NormalizeProject so both snapshot kinds compare alike.
    /// </summary>
    public static TimeBlockDecisionSnapshot From(TimeBlock block) =>
        new(
            block.Date ?? "",
            BlockTime.Format(block.StartTime),
            BlockTime.Format(block.EndTime),
            string.IsNullOrWhiteSpace(block.ProjectName) ? null : block.ProjectName!.Trim(),
            (block.Confidence ?? "").Trim(),
            block.IsConfirmed,
            false);
}

/// <summary>
/// Append-only decision log for merge/split/delete chains.
/// </summary>
public static class TimeBlockDecisionHistory
{
    public const string HistoryTableName = "TimeBlockAllocationHistory";

    public const string MutationUpsert = "upsert";
    public const string MutationDelete = "delete";
    public const string MutationSeed = "seed";

    public const string ActorUser = "user";
    public const string ActorSystem = "system";
    public const string ActorAi = "ai";
    public const string ActorMigration = "migration";

    public const string BasisManualPick = "manual_pick";
    public const string BasisLegacySnapshot = "legacy_snapshot";

    /// <summary>
    /// Format "N" gives 32 hex digits with no hyphens.
    /// </summary>
    public static string NewStableId() => Guid.NewGuid().ToString("N");

    public static string EnsureStableId(string? current) =>
        string.IsNullOrWhiteSpace(current) ? NewStableId() : current.Trim();

    public static void EnsureStableIds(TimeBlock block)
    {
        ArgumentNullException.ThrowIfNull(block);
        block.LogicalBlockId = EnsureStableId(block.LogicalBlockId);
        // Runs after LogicalBlockId is set, so a block with no chain id starts its own chain keyed
        // by its logical id.
        block.DecisionChainId = string.IsNullOrWhiteSpace(block.DecisionChainId)
            ? block.LogicalBlockId
            : block.DecisionChainId.Trim();
    }

    /// <summary>
    /// Only the mutation kind marks deletion; the other fields of a delete entry are taken as
    /// stored.
    /// </summary>
    public static TimeBlockDecisionSnapshot FromHistory(TimeBlockAllocationHistoryEntry entry) =>
        new(
            entry.Date,
            entry.StartTime,
            entry.EndTime,
            NormalizeProject(entry.ProjectName),
            (entry.Confidence ?? "").Trim(),
            entry.IsConfirmed,
            string.Equals(entry.MutationKind, MutationDelete, StringComparison.OrdinalIgnoreCase));

    public static bool DecisionChanged(TimeBlockDecisionSnapshot? before, TimeBlockDecisionSnapshot after)
    {
        ArgumentNullException.ThrowIfNull(after);
        // With no prior snapshot, any state counts as a change.
        if (before == null)
            return true;

        // Dates compare exactly, while project and confidence ignore case.
        return !string.Equals(before.Date, after.Date, StringComparison.Ordinal)
            || !string.Equals(BlockTime.Normalize(before.StartTime), BlockTime.Normalize(after.StartTime), StringComparison.Ordinal)
            || !string.Equals(BlockTime.Normalize(before.EndTime), BlockTime.Normalize(after.EndTime), StringComparison.Ordinal)
            || !string.Equals(before.ProjectName, after.ProjectName, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(before.Confidence, after.Confidence, StringComparison.OrdinalIgnoreCase)
            || before.IsConfirmed != after.IsConfirmed
            || before.IsDeleted != after.IsDeleted;
    }

    public static TimeBlockDecisionMetricBucket ClassifyMetricBucket(
        IReadOnlyList<TimeBlockAllocationHistoryEntry> chain)
    {
        if (chain == null || chain.Count == 0)
            return TimeBlockDecisionMetricBucket.LegacyUnknown;

        // Sorting by Id makes index i-1 the entry just before entry i.
        var ordered = chain.OrderBy(e => e.Id).ToList();
        // Any seeded entry makes the whole chain unknown, before any user entry is checked.
        if (ordered.Any(e => string.Equals(e.EventSource, "migration_seed", StringComparison.OrdinalIgnoreCase)))
            return TimeBlockDecisionMetricBucket.LegacyUnknown;

        // Walks backward so only the latest user entry decides the bucket; earlier user entries
        // are ignored.
        for (var i = ordered.Count - 1; i >= 0; i--)
        {
            var entry = ordered[i];
            if (!string.Equals(entry.ActorType, ActorUser, StringComparison.OrdinalIgnoreCase))
                continue;

            var after = FromHistory(entry);
            var before = i > 0 ? FromHistory(ordered[i - 1]) : null;
            // A user entry that opens the chain has nothing before it to correct, so it counts as
            // accepted.
            if (before == null)
                return TimeBlockDecisionMetricBucket.Accepted;

            // Only project and deletion count; a change of time or confidence alone stays
            // Accepted. For example, an ai entry with project A followed by a user entry with
            // project B gives Correction.
            if (!string.Equals(before.ProjectName, after.ProjectName, StringComparison.OrdinalIgnoreCase)
                || before.IsDeleted != after.IsDeleted)
            {
                return TimeBlockDecisionMetricBucket.Correction;
            }

            return TimeBlockDecisionMetricBucket.Accepted;
        }

        // No entry in the chain came from a user.
        return TimeBlockDecisionMetricBucket.NoTouch;
    }

    private static string? NormalizeProject(string? projectName)
    {
        var trimmed = (projectName ?? "").Trim();
        return trimmed.Length == 0 ? null : trimmed;
    }
}
