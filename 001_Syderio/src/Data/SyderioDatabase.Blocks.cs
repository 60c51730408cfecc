using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Services;

namespace Syderio.Data;

/// <summary>
/// Reading time blocks and history rows, the mutation context every write records, the
/// block replacements the timeline's editor and drag make, and the activity stamps the
/// allocation passes write back.
/// </summary>
public partial class SyderioDatabase
{
    /// <summary>Maps a TimeBlocks row read with SELECT *, by column name.</summary>
    private static TimeBlock ReadTimeBlock(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("Id")),
        Date = r.GetString(r.GetOrdinal("Date")),
        StartTime = BlockTime.Parse(r.GetString(r.GetOrdinal("StartTime"))),
        EndTime = BlockTime.Parse(r.GetString(r.GetOrdinal("EndTime"))),
        ProjectName = TextOrNull(r, "ProjectName"),
        Confidence = TextOrNull(r, "Confidence") ?? "Unknown",
        IsConfirmed = Flag(r, "IsConfirmed"),
        IsAdditionalTime = Flag(r, "IsAdditionalTime"),
        AdditionalTimePercent = r.IsDBNull(r.GetOrdinal("AdditionalTimePercent")) ? 0 : r.GetDouble(r.GetOrdinal("AdditionalTimePercent")),
        AdditionalTimeReason = TextOrNull(r, "AdditionalTimeReason"),
        AdditionalTimeInstructor = TextOrNull(r, "AdditionalTimeInstructor"),
        AdditionalTimeDescription = TextOrNull(r, "AdditionalTimeDescription"),
        IsIdle = Flag(r, "IsIdle"),
        Description = TextOrNull(r, "Description") ?? "",
        Stage = r.IsDBNull(r.GetOrdinal("Stage")) ? null : r.GetInt32(r.GetOrdinal("Stage")),
        Machine = TextOrNull(r, "Machine"),
        LogicalBlockId = TextOrNull(r, "LogicalBlockId") ?? "",
        DecisionChainId = TextOrNull(r, "DecisionChainId"),
        Lane = TextOrNull(r, "Lane") ?? TimeBlockLane.Main
    };

    /// <summary>Maps a TimeBlockAllocationHistory row read with SELECT *, by column name.</summary>
    private static TimeBlockAllocationHistoryEntry ReadHistoryEntry(SqliteDataReader r) => new(
        r.GetInt64(r.GetOrdinal("Id")),
        r.GetString(r.GetOrdinal("LogicalBlockId")),
        r.GetString(r.GetOrdinal("DecisionChainId")),
        r.IsDBNull(r.GetOrdinal("SupersedesHistoryId")) ? null : r.GetInt64(r.GetOrdinal("SupersedesHistoryId")),
        r.GetString(r.GetOrdinal("TxGroupId")),
        r.GetString(r.GetOrdinal("OccurredUtc")),
        r.GetString(r.GetOrdinal("MutationKind")),
        r.GetString(r.GetOrdinal("EventSource")),
        r.GetString(r.GetOrdinal("ActorType")),
        TextOrNull(r, "ActorId"),
        r.GetString(r.GetOrdinal("BasisType")),
        TextOrNull(r, "BasisKey"),
        r.GetString(r.GetOrdinal("Date")),
        r.GetString(r.GetOrdinal("StartTime")),
        r.GetString(r.GetOrdinal("EndTime")),
        TextOrNull(r, "ProjectName"),
        TextOrNull(r, "Confidence"),
        Flag(r, "IsConfirmed"),
        r.IsDBNull(r.GetOrdinal("PhysicalBlockRowId")) ? null : r.GetInt64(r.GetOrdinal("PhysicalBlockRowId")),
        TextOrNull(r, "MetadataJson"),
        TextOrNull(r, "Description"));

    private static string? TextOrNull(SqliteDataReader r, string column)
    {
        int i = r.GetOrdinal(column);
        return r.IsDBNull(i) ? null : r.GetString(i);
    }

    private static bool Flag(SqliteDataReader r, string column)
    {
        int i = r.GetOrdinal(column);
        return !r.IsDBNull(i) && r.GetInt64(i) != 0;
    }

    /// <summary>
    /// The blocks of a day in start order.
    /// </summary>
    /// <param name="excludePendingPreview">
    /// Leaves out every block a rebuild keeps (confirmed work, additional time and the meeting
    /// lane), so only the automatic layer that DeleteUnconfirmedBlocksForDatePhysical removes is
    /// returned.
    /// </param>
    private List<TimeBlock> GetBlocksForDateInternal(string date, SqliteTransaction? tx = null,
        bool includePendingPreview = true, bool excludePendingPreview = false)
    {
        var list = new List<TimeBlock>();
        using var cmd = Conn.CreateCommand();
        if (tx is not null) cmd.Transaction = tx;
        cmd.CommandText = excludePendingPreview
            ? $"SELECT * FROM TimeBlocks WHERE Date = @date AND IsConfirmed = 0 AND IsAdditionalTime = 0 AND {MainLaneSql} ORDER BY StartTime, Id"
            : "SELECT * FROM TimeBlocks WHERE Date = @date ORDER BY StartTime, Id";
        cmd.Parameters.AddWithValue("@date", date);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadTimeBlock(r));
        return list;
    }

    private TimeBlock? GetBlockById(long id, SqliteTransaction? tx = null)
    {
        using var cmd = Conn.CreateCommand();
        if (tx is not null) cmd.Transaction = tx;
        cmd.CommandText = "SELECT * FROM TimeBlocks WHERE Id = @id";
        cmd.Parameters.AddWithValue("@id", id);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadTimeBlock(r) : null;
    }

    /// <summary>
    /// The context a write records: the caller's, with every blank field the history needs
    /// filled from the defaults of the operation; without one, the defaults alone.
    /// </summary>
    private static TimeBlockMutationContext NormalizeMutationContext(
        TimeBlockMutationContext? context, string eventSource, string actorType, string basisType,
        string? basisKey = null, string? actorId = null)
    {
        static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        return new TimeBlockMutationContext(
            Blank(context?.EventSource) ?? eventSource,
            Blank(context?.ActorType) ?? actorType,
            Blank(context?.ActorId) ?? actorId,
            Blank(context?.BasisType) ?? basisType,
            Blank(context?.BasisKey) ?? basisKey,
            context?.MetadataJson,
            Blank(context?.TxGroupId));
    }

    /// <summary>
    /// The context of one block's row in an automatic rebuild: the rebuild's shared group id, and
    /// the basis the rebuild gave the block its project on when it carries one.
    /// </summary>
    private static TimeBlockMutationContext BuildRebuildMutationContext(
        string date, TimeBlock block, string transactionGroupId, TimeBlockMutationContext? context)
    {
        var normalized = NormalizeMutationContext(context, "auto_rebuild", "system", "auto_slot", date);
        return normalized with
        {
            BasisType = string.IsNullOrWhiteSpace(block.RebuildBasisType) ? normalized.BasisType : block.RebuildBasisType,
            BasisKey = string.IsNullOrWhiteSpace(block.RebuildBasisType) ? normalized.BasisKey : block.RebuildBasisKey,
            TxGroupId = transactionGroupId
        };
    }

    /// <summary>
    /// Stores <paramref name="block"/> in place of the row <paramref name="oldId"/> in one
    /// transaction. The new row continues the old one's logical block and decision chain unless it
    /// carries its own; the old row gets a delete entry only when the new one does not continue it.
    /// </summary>
    public void ReplaceBlock(long oldId, TimeBlock block, TimeBlockMutationContext? context = null)
    {
        lock (_gate)
        {
            var normalized = NormalizeMutationContext(context, "manual_replace", "user", "manual_pick", block.Date);
            using var tx = Conn.BeginTransaction();
            try
            {
                RemoveReplacedRow(oldId, block, normalized, tx);
                block.Id = 0;
                InsertBlockCore(block, tx, normalized);
                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                throw;
            }
        }
    }

    /// <summary>
    /// Deletes the row a replacement takes the place of. Blank ids on the replacement are taken
    /// from it, so the edit continues the same logical block.
    /// </summary>
    private void RemoveReplacedRow(long oldId, TimeBlock replacement, TimeBlockMutationContext context, SqliteTransaction tx)
    {
        if (oldId <= 0) return;
        var old = GetBlockById(oldId, tx);
        if (old is null) return;
        if (string.IsNullOrWhiteSpace(replacement.LogicalBlockId))
            replacement.LogicalBlockId = old.LogicalBlockId;
        if (string.IsNullOrWhiteSpace(replacement.DecisionChainId))
            replacement.DecisionChainId = old.DecisionChainId;
        DeletePhysicalBlockById(oldId, tx);
        if (!string.Equals(old.LogicalBlockId, replacement.LogicalBlockId, StringComparison.OrdinalIgnoreCase))
            AppendHistoryIfChanged(old, null, "delete", context, tx);
    }

    /// <summary>
    /// Replaces a stored block by the pieces left of it. The first piece continues the block's
    /// logical id; a second piece starts its own within the same decision chain. No pieces means
    /// the block is gone.
    /// </summary>
    private void CutAround(TimeBlock original, IReadOnlyList<(DateTime Start, DateTime End)> pieces,
        TimeBlockMutationContext context, SqliteTransaction tx)
    {
        DeletePhysicalBlockById(original.Id, tx);
        if (pieces.Count == 0)
        {
            AppendHistoryIfChanged(original, null, "delete", context, tx);
            return;
        }
        for (int i = 0; i < pieces.Count; i++)
        {
            var piece = CopyWithTimes(original, pieces[i].Start, pieces[i].End);
            if (i > 0) piece.LogicalBlockId = TimeBlockDecisionHistory.NewStableId();
            InsertBlockCore(piece, tx, context);
        }
    }

    /// <summary>A new row with every stored field of <paramref name="b"/> but the times.</summary>
    private static TimeBlock CopyWithTimes(TimeBlock b, DateTime start, DateTime end) => new()
    {
        Date = b.Date,
        StartTime = start,
        EndTime = end,
        ProjectName = b.ProjectName,
        Confidence = b.Confidence,
        IsConfirmed = b.IsConfirmed,
        IsAdditionalTime = b.IsAdditionalTime,
        AdditionalTimePercent = b.AdditionalTimePercent,
        AdditionalTimeReason = b.AdditionalTimeReason,
        AdditionalTimeInstructor = b.AdditionalTimeInstructor,
        AdditionalTimeDescription = b.AdditionalTimeDescription,
        IsIdle = b.IsIdle,
        Description = b.Description,
        Stage = b.Stage,
        Machine = b.Machine,
        LogicalBlockId = b.LogicalBlockId,
        DecisionChainId = b.DecisionChainId,
        Lane = b.Lane
    };

    /// <summary>Every stored block, grouped by its date.</summary>
    public Dictionary<string, List<TimeBlock>> GetAllTimeblocks()
    {
        lock (_gate)
        {
            var byDate = new Dictionary<string, List<TimeBlock>>(StringComparer.Ordinal);
            foreach (var block in GetAllTimeBlocksInternal())
            {
                if (!byDate.TryGetValue(block.Date, out var list))
                    byDate[block.Date] = list = new List<TimeBlock>();
                list.Add(block);
            }
            return byDate;
        }
    }

    public List<string> GetAllDatesWithBlocks()
    {
        lock (_gate)
        {
            var list = new List<string>();
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "SELECT DISTINCT Date FROM TimeBlocks ORDER BY Date";
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(r.GetString(0));
            return list;
        }
    }

    public List<TimeBlock> GetAllConfirmedBlocks()
    {
        lock (_gate)
        {
            var list = new List<TimeBlock>();
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM TimeBlocks WHERE IsConfirmed = 1 ORDER BY Date, StartTime, Id";
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(ReadTimeBlock(r));
            return list;
        }
    }

    /// <summary>
    /// Writes the project and confidence a pass resolved for each activity id, in one
    /// transaction; a null project clears it.
    /// </summary>
    public void UpdateActivityResolutions(IEnumerable<(long Id, string? Project, string Confidence)> resolutions)
    {
        lock (_gate)
        {
            using var tx = Conn.BeginTransaction();
            foreach (var (id, project, confidence) in resolutions)
            {
                using var cmd = Conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE Activities SET ProjectName = @p, Confidence = @c WHERE Id = @id";
                cmd.Parameters.AddWithValue("@p", (object?)project ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@c", confidence);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    /// <summary>
    /// Writes the AI's projects onto activities and returns the ids that really changed. A row
    /// the person decided (Manual or ManualClear) is never touched, nor an idle one; a row of a
    /// day before <paramref name="today"/> that already carries a project keeps it unless the
    /// person started the run.
    /// </summary>
    public HashSet<long> ApplyAiActivityResolutions(
        IEnumerable<(long Id, string Project, string Confidence)> updates, bool userInitiated, DateTime today)
    {
        lock (_gate)
        {
            var changed = new HashSet<long>();
            using var tx = Conn.BeginTransaction();
            foreach (var (id, project, confidence) in updates)
            {
                using var cmd = Conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = @"UPDATE Activities SET ProjectName = @p, Confidence = @c
                    WHERE Id = @id AND IsIdle = 0
                      AND lower(trim(IFNULL(Confidence, ''))) NOT IN ('manual', 'manualclear')
                      AND (@user = 1 OR trim(IFNULL(ProjectName, '')) = '' OR Date >= @today)";
                cmd.Parameters.AddWithValue("@p", project);
                cmd.Parameters.AddWithValue("@c", confidence);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@user", userInitiated ? 1 : 0);
                cmd.Parameters.AddWithValue("@today", today.ToString("yyyy-MM-dd"));
                if (cmd.ExecuteNonQuery() > 0) changed.Add(id);
            }
            tx.Commit();
            return changed;
        }
    }
}
