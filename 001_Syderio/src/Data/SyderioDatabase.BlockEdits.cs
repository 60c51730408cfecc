/*
 * Stores two kinds of per-slot AI result rows (AiBlockNotes and AiSlotOutcomes) and edits the
 * TimeBlocks of a day in SQLite. Every public method takes the _gate lock before it touches the
 * shared connection Conn, so calls from different threads run one at a time. Each block mutation
 * runs in one transaction: it reads the affected rows, records "delete" or "upsert" history
 * through AppendHistoryIfChanged, changes TimeBlocks, and commits. Any exception rolls the
 * transaction back and is rethrown. The AI-row readers and pruners log a SqliteException and
 * return what they have, or 0. InsertBlockCore is the single insert path for single inserts,
 * snapshot restores and rebuilds.
 */
using System.Data.Common;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Modules.AiAssistant.Models;
using Syderio.Services;
using Microsoft.Data.Sqlite;

namespace Syderio.Data;

public partial class SyderioDatabase : IDisposable
{
    // ========== AI Block Notes (ledger verdicts per slot) ==========

    /// <summary>All verdict rows for a date.</summary>
    public List<AiBlockNote> GetAiBlockNotesForDate(string date)
    {
        // The lock is held while the whole result set is read, so no write on Conn can run between
        // rows.
        lock (_gate)
        {
            var list = new List<AiBlockNote>();
            try
            {
                using var cmd = Conn.CreateCommand();
                // IFNULL turns missing Description and Outcome into empty strings, so GetString
                // never sees NULL for them. ProjectName stays nullable and is checked with
                // IsDBNull instead.
                cmd.CommandText = @"SELECT Date, StartTime, EndTime, IFNULL(Description,''),
                                           ProjectName, IFNULL(Outcome,''), UpdatedUtc
                                    FROM AiBlockNotes WHERE Date = @date";
                cmd.Parameters.AddWithValue("@date", date);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // An UpdatedUtc text that DateTime.TryParse rejects becomes DateTime.MinValue
                    // instead of failing the read.
                    list.Add(new AiBlockNote
                    {
                        Date = r.GetString(0),
                        StartTime = BlockTime.Parse(r.GetString(1)),
                        EndTime = BlockTime.Parse(r.GetString(2)),
                        Description = r.GetString(3),
                        ProjectName = r.IsDBNull(4) ? null : r.GetString(4),
                        Outcome = r.GetString(5),
                        UpdatedUtc = DateTime.TryParse(r.GetString(6), out DateTime utc) ? utc : DateTime.MinValue
                    });
                }
            }
            catch (SqliteException ex)
            {
                // Only SqliteException is caught. If the failure happens partway through the loop,
                // the rows already read are still returned. Other exception types reach the
                // caller.
                Logger.Warn("[AiBlockNotes] read failed: " + ex.Message);
            }
            return list;
        }
    }

    /// <summary>Prune aged-out verdict rows. Returns rows removed.</summary>
    public int PruneAiBlockNotesBefore(DateTime utcCutoff)
    {
        lock (_gate)
        {
            try
            {
                using var cmd = Conn.CreateCommand();
                // UpdatedUtc is compared as text. The cutoff is formatted with FormatSortableUtc,
                // the same helper UpsertAiSlotOutcome uses to write that column, so both sides of
                // the comparison share one format.
                cmd.CommandText = "DELETE FROM AiBlockNotes WHERE UpdatedUtc < @cutoff";
                cmd.Parameters.AddWithValue("@cutoff", FormatSortableUtc(utcCutoff));
                return cmd.ExecuteNonQuery();
            }
            catch (SqliteException ex)
            {
                Logger.Warn("[AiBlockNotes] prune failed: " + ex.Message);
                // Failure returns 0, which callers cannot tell apart from "nothing was old
                // enough".
                return 0;
            }
        }
    }

    // ── <see cref="AiSlotOutcome"/> persistence ────────────────────────

    public void UpsertAiSlotOutcome(AiSlotOutcome row)
    {
        // Unlike the readers and pruners, this method has no catch. A SqliteException from the
        // upsert reaches the caller.
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            // The ON CONFLICT target needs a unique key on (Date, StartTime, EndTime). Writing the
            // same slot again overwrites every other column with the new values. Date, StartTime
            // and EndTime stay as they are because they form the key.
            cmd.CommandText = @"INSERT INTO AiSlotOutcomes
                    (Date, StartTime, EndTime, Outcome, AiAnswer, ColourReason, ProjectName, Why, GroupsJson, AiCalls, UpdatedUtc)
                    VALUES (@date, @start, @end, @outcome, @answer, @colour, @proj, @why, @groups, @calls, @utc)
                    ON CONFLICT(Date, StartTime, EndTime) DO UPDATE SET
                        Outcome = excluded.Outcome,
                        AiAnswer = excluded.AiAnswer,
                        ColourReason = excluded.ColourReason,
                        ProjectName = excluded.ProjectName,
                        Why = excluded.Why,
                        GroupsJson = excluded.GroupsJson,
                        AiCalls = excluded.AiCalls,
                        UpdatedUtc = excluded.UpdatedUtc";
            cmd.Parameters.AddWithValue("@date", row.Date);
            cmd.Parameters.AddWithValue("@start", BlockTime.Format(row.StartTime));
            cmd.Parameters.AddWithValue("@end", BlockTime.Format(row.EndTime));
            // Outcome and AiAnswer are stored as empty strings, while the optional text columns
            // below are stored as NULL. GetAiSlotOutcomesForDate reads them back with IFNULL and
            // IsDBNull to match.
            cmd.Parameters.AddWithValue("@outcome", row.Outcome ?? "");
            cmd.Parameters.AddWithValue("@answer", row.AiAnswer ?? "");
            cmd.Parameters.AddWithValue("@colour", (object?)row.ColourReason ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@proj", (object?)row.ProjectName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@why", (object?)row.Why ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@groups", (object?)row.GroupsJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@calls", row.AiCalls);
            // An unset UpdatedUtc (default(DateTime), year 1) would sort before any prune cutoff.
            // It is replaced with the current UTC time so the row survives the next prune.
            cmd.Parameters.AddWithValue("@utc", FormatSortableUtc(row.UpdatedUtc == default ? DateTime.UtcNow : row.UpdatedUtc));
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Returns every persisted outcome for a date, ordered by
    /// StartTime.</summary>
    public List<AiSlotOutcome> GetAiSlotOutcomesForDate(string date)
    {
        // The list is created outside the lock. On a read error it comes back empty or holding
        // only the rows read before the failure.
        var list = new List<AiSlotOutcome>();
        lock (_gate)
        {
            try
            {
                using var cmd = Conn.CreateCommand();
                // IFNULL(AiCalls,0) lets GetInt32 work on rows whose AiCalls column is NULL.
                cmd.CommandText = @"SELECT Date, StartTime, EndTime, IFNULL(Outcome,''), IFNULL(AiAnswer,''), ColourReason,
                                           ProjectName, Why, GroupsJson, IFNULL(AiCalls,0), UpdatedUtc
                                    FROM AiSlotOutcomes WHERE Date = @date ORDER BY StartTime";
                cmd.Parameters.AddWithValue("@date", date);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    list.Add(new AiSlotOutcome
                    {
                        Date = r.GetString(0),
                        StartTime = BlockTime.Parse(r.GetString(1)),
                        EndTime = BlockTime.Parse(r.GetString(2)),
                        Outcome = r.GetString(3),
                        AiAnswer = r.GetString(4),
                        ColourReason = r.IsDBNull(5) ? null : r.GetString(5),
                        ProjectName = r.IsDBNull(6) ? null : r.GetString(6),
                        Why = r.IsDBNull(7) ? null : r.GetString(7),
                        GroupsJson = r.IsDBNull(8) ? null : r.GetString(8),
                        AiCalls = r.GetInt32(9),
                        UpdatedUtc = DateTime.TryParse(r.GetString(10), out DateTime utc) ? utc : DateTime.MinValue
                    });
                }
            }
            catch (SqliteException ex)
            {
                Logger.Warn("[AiSlotOutcomes] read failed: " + ex.Message);
            }
        }
        return list;
    }

    /// <summary>
    /// Same text comparison and failure behaviour as PruneAiBlockNotesBefore, applied to the
    /// AiSlotOutcomes table. It returns the number of rows deleted.
    /// </summary>
    public int PruneAiSlotOutcomesBefore(DateTime utcCutoff)
    {
        lock (_gate)
        {
            try
            {
                using var cmd = Conn.CreateCommand();
                cmd.CommandText = "DELETE FROM AiSlotOutcomes WHERE UpdatedUtc < @cutoff";
                cmd.Parameters.AddWithValue("@cutoff", FormatSortableUtc(utcCutoff));
                return cmd.ExecuteNonQuery();
            }
            catch (SqliteException ex)
            {
                Logger.Warn("[AiSlotOutcomes] prune failed: " + ex.Message);
                return 0;
            }
        }
    }

    /// <summary>
    /// Removes every block of the day, pending preview or not, recording a "delete" history entry
    /// for each one first.
    /// </summary>
    public void ClearBlocksForDate(string date)
    {
        lock (_gate)
        {
            var context = NormalizeMutationContext(null, "clear_day", "system", "day_reset", date);
            using var tx = Conn.BeginTransaction();
            try
            {
                // The rows are read inside the transaction before the physical delete, because
                // history can only be written while they still exist. If anything fails, the
                // rollback undoes both the history and the delete.
                foreach (TimeBlock existing in GetBlocksForDateInternal(date, tx, includePendingPreview: false, excludePendingPreview: false))
                    AppendHistoryIfChanged(existing, null, "delete", context, tx);

                DeleteBlocksForDatePhysical(date, tx);
                tx.Commit();
            }
            catch
            {
                // Rollback runs before the bare throw, which keeps the original stack trace.
                tx.Rollback();
                throw;
            }
        }
    }

    /// <summary>
    /// Swaps the day's existing replaceable blocks for newBlocks. It keeps block identities
    /// wherever a new block lands on exactly the same start and end as an old one. The caller's
    /// TimeBlock objects are changed in place: Id, LogicalBlockId, DecisionChainId, ProjectName and
    /// Lane.
    /// </summary>
    public void ReplaceUnconfirmedBlocks(string date, List<TimeBlock> newBlocks, TimeBlockMutationContext? context = null)
    {
        lock (_gate)
        {
            // All history entries written by this rebuild share one group id. A new one is
            // generated ("N" format, 32 hex digits without hyphens) when the context supplies
            // none.
            string transactionGroupId = context?.TxGroupId ?? Guid.NewGuid().ToString("N");
            using var tx = Conn.BeginTransaction();
            try
            {
                // Uses the same flags as ClearUnconfirmedBlocksForDate, which is followed by the
                // same DeleteUnconfirmedBlocksForDatePhysical call.
                List<TimeBlock> existingUnconfirmed = GetBlocksForDateInternal(
                    date,
                    tx,
                    includePendingPreview: false,
                    excludePendingPreview: true);

                // Rebuilds replace timing with fresh segmentation. Blocks on an unchanged slot
                // inherit the old identity, unless they already carry both their own ids.
                Dictionary<string, Queue<TimeBlock>> logicalIdsBySlot = existingUnconfirmed
                    .GroupBy(static b => $"{b.StartTime:O}|{b.EndTime:O}", StringComparer.Ordinal)
                    .ToDictionary(static g => g.Key, static g => new Queue<TimeBlock>(g), StringComparer.Ordinal);
                // Example: two old blocks A then B cover 09:00–09:15, and three new blocks without
                // ids also cover 09:00–09:15. The first new block takes A's ids, the second takes
                // B's, and the third keeps its empty ids for EnsureStableIds to settle.
                foreach (TimeBlock newBlock in newBlocks)
                {
                    // Only a block that already has both ids is left alone. A block with just one
                    // of them gets both overwritten when a matching old slot is still available.
                    if (!string.IsNullOrWhiteSpace(newBlock.LogicalBlockId)
                        && !string.IsNullOrWhiteSpace(newBlock.DecisionChainId))
                    {
                        continue;
                    }

                    string slotKey = $"{newBlock.StartTime:O}|{newBlock.EndTime:O}";
                    // A slot key matches only when both StartTime and EndTime round-trip ("O")
                    // strings are equal. Once a slot's queue is empty, later new blocks on that
                    // slot take nothing.
                    if (logicalIdsBySlot.TryGetValue(slotKey, out Queue<TimeBlock>? ids) && ids.Count > 0)
                    {
                        TimeBlock oldBlock = ids.Dequeue();
                        newBlock.LogicalBlockId = oldBlock.LogicalBlockId;
                        newBlock.DecisionChainId = oldBlock.DecisionChainId;
                    }
                }

                // ToHashSet runs the Select right away, so EnsureStableIds has been applied to
                // every new block before any deletes are decided. Logical ids are compared
                // ignoring case.
                HashSet<string> continuedLogicalIds = newBlocks
                    .Select(block =>
                    {
                        TimeBlockDecisionHistory.EnsureStableIds(block);
                        return block.LogicalBlockId;
                    })
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Old blocks whose logical id carries on into the new set get no "delete" entry.
                // Their continuation is recorded as an "upsert" when the new block is inserted.
                foreach (TimeBlock old in existingUnconfirmed.Where(b => !continuedLogicalIds.Contains(b.LogicalBlockId)))
                {
                    TimeBlockMutationContext rebuildContext = BuildRebuildMutationContext(date, old, transactionGroupId, context);
                    AppendHistoryIfChanged(old, null, "delete", rebuildContext, tx);
                }

                // The physical delete comes after the history writes, so the history reflects rows
                // that existed in this transaction.
                DeleteUnconfirmedBlocksForDatePhysical(date, tx);

                foreach (TimeBlock block in newBlocks)
                {
                    // Resetting Id makes InsertBlockCore take the new rowid. A stale id from the
                    // deleted row is never kept.
                    block.Id = 0;
                    TimeBlockMutationContext insertContext = BuildRebuildMutationContext(date, block, transactionGroupId, context);
                    InsertBlockCore(block, tx, insertContext);
                }

                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                throw;
            }
        }
    }

    public void ClearUnconfirmedBlocksForDate(string date)
    {
        lock (_gate)
        {
            // Same read, then record, then delete sequence as ClearBlocksForDate, but limited to
            // the rows that DeleteUnconfirmedBlocksForDatePhysical removes.
            var context = NormalizeMutationContext(null, "clear_unconfirmed_day", "system", "day_reset", date);
            using var tx = Conn.BeginTransaction();
            try
            {
                foreach (TimeBlock existing in GetBlocksForDateInternal(date, tx, includePendingPreview: false, excludePendingPreview: true))
                    AppendHistoryIfChanged(existing, null, "delete", context, tx);

                DeleteUnconfirmedBlocksForDatePhysical(date, tx);
                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                throw;
            }
        }
    }

    public void DeleteBlocksInRange(string date, DateTime start, DateTime end)
    {
        lock (_gate)
        {
            var context = NormalizeMutationContext(null, "delete_range", "user", "manual_range_delete", date);
            using var tx = Conn.BeginTransaction();
            try
            {
                // Overlap is strict. With start 10:00 and end 11:00, a block from 09:30 to 10:00
                // is kept, because EndTime > start is false. A block from 10:59 to 11:30 is
                // removed.
                foreach (TimeBlock existing in GetBlocksForDateInternal(date, tx).Where(b => b.StartTime < end && b.EndTime > start))
                    AppendHistoryIfChanged(existing, null, "delete", context, tx);

                using var cmd = Conn.CreateCommand();
                cmd.Transaction = tx;
                // The SQL applies the same overlap test as the filter above. It compares the first
                // 27 characters of the stored times, as text, with the BlockTime.Format output of
                // start and end.
                cmd.CommandText = @"DELETE FROM TimeBlocks WHERE Date = @date
                    AND substr(StartTime, 1, 27) < @end AND substr(EndTime, 1, 27) > @start";
                cmd.Parameters.AddWithValue("@date", date);
                cmd.Parameters.AddWithValue("@start", BlockTime.Format(start));
                cmd.Parameters.AddWithValue("@end", BlockTime.Format(end));
                cmd.ExecuteNonQuery();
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
    /// An unknown id is not an error. The empty transaction commits and the method returns without
    /// writing history.
    /// </summary>
    public void DeleteBlock(long id, TimeBlockMutationContext? context = null)
    {
        lock (_gate)
        {
            var normalizedContext = NormalizeMutationContext(context, "manual_delete", "user", "manual_delete");
            using var tx = Conn.BeginTransaction();
            try
            {
                // The row is read before it is deleted, so its last state is still available for
                // the history entry written after the delete.
                TimeBlock? existing = GetBlockById(id, tx);
                if (existing is null)
                {
                    tx.Commit();
                    return;
                }

                DeletePhysicalBlockById(id, tx);
                AppendHistoryIfChanged(existing, null, "delete", normalizedContext, tx);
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
    /// Replaces the whole day with a snapshot. Only blocks whose logical id is absent from the
    /// snapshot get "delete" entries. Restored blocks are recorded as "upsert" by InsertBlockCore.
    /// </summary>
    public void RestoreBlocksForDate(string date, List<TimeBlock> blocks, TimeBlockMutationContext? context = null)
    {
        lock (_gate)
        {
            var normalizedContext = NormalizeMutationContext(context, "undo_restore", "user", "undo_snapshot", date);
            using var tx = Conn.BeginTransaction();
            try
            {
                List<TimeBlock> existing = GetBlocksForDateInternal(date, tx);
                // Stable ids are ensured before the id set is built, so snapshot blocks that
                // lacked ids are compared using the ids they will be stored with.
                foreach (TimeBlock block in blocks)
                {
                    TimeBlockDecisionHistory.EnsureStableIds(block);
                }
                HashSet<string> restoredLogicalIds = blocks
                    .Select(static b => b.LogicalBlockId)
                    .Where(static id => !string.IsNullOrWhiteSpace(id))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                foreach (TimeBlock old in existing.Where(b => !restoredLogicalIds.Contains(b.LogicalBlockId)))
                    AppendHistoryIfChanged(old, null, "delete", normalizedContext, tx);

                DeleteBlocksForDatePhysical(date, tx);

                // Every block gets a fresh rowid. Earlier Id values in the snapshot are discarded,
                // and the new ones are written back onto the caller's objects.
                foreach (TimeBlock block in blocks)
                {
                    block.Id = 0;
                    InsertBlockCore(block, tx, normalizedContext);
                }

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
    /// Public entry point that wraps InsertBlockCore in its own transaction under the lock.
    /// </summary>
    public void InsertBlock(TimeBlock block, TimeBlockMutationContext? context = null)
    {
        lock (_gate)
        {
            var normalizedContext = NormalizeMutationContext(context, "manual_insert", "user", "manual_pick");
            using var tx = Conn.BeginTransaction();
            try
            {
                InsertBlockCore(block, tx, normalizedContext);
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
    /// Takes no lock, so callers must already hold _gate. The block's ProjectName, ids, Lane and Id
    /// are all written back onto the passed object.
    /// </summary>
    private void InsertBlockCore(TimeBlock block, SqliteTransaction? tx, TimeBlockMutationContext? context = null)
    {
        block.ProjectName = TimeBlockPolicy.ResolveKnownProjectName(block.ProjectName);
        TimeBlockDecisionHistory.EnsureStableIds(block);
        using var cmd = Conn.CreateCommand();
        if (tx is not null) cmd.Transaction = tx;
        cmd.CommandText = @"INSERT INTO TimeBlocks
            (Date, StartTime, EndTime, ProjectName, Confidence, IsConfirmed,
             IsAdditionalTime, AdditionalTimePercent, AdditionalTimeReason,
             AdditionalTimeInstructor, AdditionalTimeDescription, IsIdle, Description, Stage,
             Machine, LogicalBlockId, DecisionChainId, Lane)
            VALUES (@date, @start, @end, @proj, @conf, @confirmed,
                    @addTime, @addPct, @addReason, @addInst, @addDesc, @idle, @desc, @stage,
                    @machine, @logicalId, @chainId, @lane)";
        cmd.Parameters.AddWithValue("@date", block.Date);
        cmd.Parameters.AddWithValue("@start", BlockTime.Format(block.StartTime));
        cmd.Parameters.AddWithValue("@end", BlockTime.Format(block.EndTime));
        cmd.Parameters.AddWithValue("@proj", (object?)block.ProjectName ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@conf", block.Confidence);
        cmd.Parameters.AddWithValue("@confirmed", block.IsConfirmed ? 1 : 0);
        cmd.Parameters.AddWithValue("@addTime", block.IsAdditionalTime ? 1 : 0);
        cmd.Parameters.AddWithValue("@addPct", block.AdditionalTimePercent);
        cmd.Parameters.AddWithValue("@addReason", (object?)block.AdditionalTimeReason ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@addInst", (object?)block.AdditionalTimeInstructor ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@addDesc", (object?)block.AdditionalTimeDescription ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@idle", block.IsIdle ? 1 : 0);
        cmd.Parameters.AddWithValue("@desc", block.Description ?? "");
        cmd.Parameters.AddWithValue("@stage", block.Stage ?? (object)DBNull.Value);
        // A block without a machine is stamped with the current machine name.
        cmd.Parameters.AddWithValue("@machine", (object?)block.Machine ?? Environment.MachineName ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@logicalId", block.LogicalBlockId);
        cmd.Parameters.AddWithValue("@chainId", block.DecisionChainId);
        // Lane is computed and stored on the block before it is bound, so the object and the row
        // agree.
        block.Lane = TimeBlockPolicy.EffectiveLane(block);
        cmd.Parameters.AddWithValue("@lane", block.Lane);
        cmd.ExecuteNonQuery();

        // last_insert_rowid is tracked per connection. Reading it right after the insert, under
        // the same lock and transaction, returns this insert's rowid.
        using (var idCmd = Conn.CreateCommand())
        {
            if (tx is not null) idCmd.Transaction = tx;
            idCmd.CommandText = "SELECT last_insert_rowid()";
            block.Id = Convert.ToInt64(idCmd.ExecuteScalar());
        }

        // History is written only when both a transaction and a context are given. Every caller in
        // this file passes both.
        if (tx is not null && context is not null)
            AppendHistoryIfChanged(block, block.Id, "upsert", context, tx);
    }

    /// <summary>
    /// Plain read with the default flags of GetBlocksForDateInternal and no transaction.
    /// </summary>
    public List<TimeBlock> GetBlocksForDate(string date)
    {
        lock (_gate)
            return GetBlocksForDateInternal(date);
    }

    public void UpdateBlock(TimeBlock block, TimeBlockMutationContext? context = null)
    {
        lock (_gate)
        {
            var normalizedContext = NormalizeMutationContext(context, "manual_update", "user", "manual_pick");
            using var tx = Conn.BeginTransaction();
            try
            {
                // Blank ids on the incoming block are filled from the stored row, so an edit made
                // on a copy without ids keeps the block's identity and decision chain.
                TimeBlock? existingBlock = GetBlockById(block.Id, tx);
                if (existingBlock is not null)
                {
                    if (string.IsNullOrWhiteSpace(block.LogicalBlockId))
                        block.LogicalBlockId = existingBlock.LogicalBlockId;
                    if (string.IsNullOrWhiteSpace(block.DecisionChainId))
                        block.DecisionChainId = existingBlock.DecisionChainId;
                }

                TimeBlockDecisionHistory.EnsureStableIds(block);
                block.ProjectName = TimeBlockPolicy.ResolveKnownProjectName(block.ProjectName);

                using var cmd = Conn.CreateCommand();
                cmd.Transaction = tx;
                // Date is not in the SET list, so this statement never moves a block to another
                // day.
                cmd.CommandText = @"UPDATE TimeBlocks SET
                    ProjectName = @proj, Confidence = @conf, IsConfirmed = @confirmed,
                    IsAdditionalTime = @addTime, AdditionalTimePercent = @addPct,
                    AdditionalTimeReason = @addReason, AdditionalTimeInstructor = @addInst,
                    AdditionalTimeDescription = @addDesc, StartTime = @start, EndTime = @end,
                    Description = @desc, Stage = @stage, Machine = @machine,
                    LogicalBlockId = @logicalId, DecisionChainId = @chainId, Lane = @lane
                    WHERE Id = @id";
                cmd.Parameters.AddWithValue("@id", block.Id);
                cmd.Parameters.AddWithValue("@proj", (object?)block.ProjectName ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@conf", block.Confidence);
                cmd.Parameters.AddWithValue("@confirmed", block.IsConfirmed ? 1 : 0);
                cmd.Parameters.AddWithValue("@addTime", block.IsAdditionalTime ? 1 : 0);
                cmd.Parameters.AddWithValue("@addPct", block.AdditionalTimePercent);
                cmd.Parameters.AddWithValue("@addReason", (object?)block.AdditionalTimeReason ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@addInst", (object?)block.AdditionalTimeInstructor ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@addDesc", (object?)block.AdditionalTimeDescription ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@start", BlockTime.Format(block.StartTime));
                cmd.Parameters.AddWithValue("@end", BlockTime.Format(block.EndTime));
                cmd.Parameters.AddWithValue("@desc", block.Description ?? "");
                cmd.Parameters.AddWithValue("@stage", block.Stage ?? (object)DBNull.Value);
                // A block without a machine keeps the stored one, or is stamped
                // with the current machine.
                cmd.Parameters.AddWithValue("@machine", (object?)block.Machine
                    ?? existingBlock?.Machine ?? Environment.MachineName ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@logicalId", block.LogicalBlockId);
                cmd.Parameters.AddWithValue("@chainId", block.DecisionChainId);
                block.Lane = TimeBlockPolicy.EffectiveLane(block);
                cmd.Parameters.AddWithValue("@lane", block.Lane);

                // If no row has this Id, zero rows change, no history is written, and the
                // transaction still commits without an error.
                int rows = cmd.ExecuteNonQuery();
                if (rows > 0)
                {
                    AppendHistoryIfChanged(block, block.Id, "upsert", normalizedContext, tx);
                }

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
    /// Returns the most recent TimeBlock for the given ProjectName,
    /// or null if none exist.
    /// </summary>
    public TimeBlock? GetLastBlockForProject(string projectName)
    {
        // Matches ProjectName exactly as given, with no ResolveKnownProjectName step. The latest
        // block is chosen by ordering the Date and EndTime columns as stored, newest first.
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = @"SELECT * FROM TimeBlocks
                WHERE ProjectName = @proj
                ORDER BY Date DESC, EndTime DESC LIMIT 1";
            cmd.Parameters.AddWithValue("@proj", projectName);
            using var reader = cmd.ExecuteReader();
            if (!reader.Read()) return null;
            return ReadTimeBlock(reader);
        }
    }
}
