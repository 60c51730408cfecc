/*
 * Stores and reads time-block decision history, settings, activity deletions, learned app/signal
 * allocation rules and per-day allocation overrides on the shared SQLite connection. The private
 * helpers take an optional or required transaction so callers can run them inside a larger unit of
 * work. AppendHistoryIfChanged compares a block's current decision with the newest history row for
 * its logical id, and inserts a new row linked to that one only when the decision differs. Most
 * public methods hold the _gate lock around their commands. GetSetting can defer to a second
 * database instance registered through UseSettingsFallback.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Supabase;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Services;

namespace Syderio.Data;

public partial class SyderioDatabase : IDisposable
{
    /// <summary>
    /// Microsoft.Data.Sqlite requires a command to be enlisted in the connection's open
    /// transaction, so callers already inside one must pass tx. Rows come back ordered by Date,
    /// StartTime, then Id.
    /// </summary>
    private List<TimeBlock> GetAllTimeBlocksInternal(SqliteTransaction? tx = null)
    {
        var list = new List<TimeBlock>();
        using var cmd = Conn.CreateCommand();
        if (tx is not null) cmd.Transaction = tx;
        cmd.CommandText = "SELECT * FROM TimeBlocks ORDER BY Date, StartTime, Id";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadTimeBlock(r));
        return list;
    }

    /// <summary>
    /// "Latest" means the highest Id, which is insertion order, not OccurredUtc. Returns null when
    /// the logical block has no history yet.
    /// </summary>
    private TimeBlockAllocationHistoryEntry? GetLatestHistoryEntryForLogicalBlock(string logicalBlockId, SqliteTransaction? tx = null)
    {
        using var cmd = Conn.CreateCommand();
        if (tx is not null) cmd.Transaction = tx;
        cmd.CommandText = """
            SELECT * FROM TimeBlockAllocationHistory
                            WHERE LogicalBlockId = @logical
                            ORDER BY Id DESC
                            LIMIT 1
            """;
        cmd.Parameters.AddWithValue("@logical", logicalBlockId);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadHistoryEntry(r) : null;
    }

    /// <summary>
    /// Runs only inside the caller's transaction. An id that matches no row deletes nothing and
    /// raises no error.
    /// </summary>
    private void DeletePhysicalBlockById(long id, SqliteTransaction tx)
    {
        using var del = Conn.CreateCommand();
        del.Transaction = tx;
        del.CommandText = "DELETE FROM TimeBlocks WHERE Id = @id";
        del.Parameters.AddWithValue("@id", id);
        del.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes every block on the date, whether confirmed, additional time or meeting lane.
    /// </summary>
    private void DeleteBlocksForDatePhysical(string date, SqliteTransaction tx)
    {
        using var del = Conn.CreateCommand();
        del.Transaction = tx;
        del.CommandText = "DELETE FROM TimeBlocks WHERE Date = @date";
        del.Parameters.AddWithValue("@date", date);
        del.ExecuteNonQuery();
    }

    /// <summary>
    /// Keeps confirmed blocks, additional-time blocks and meeting-lane blocks. A null Lane is
    /// treated as 'main' through coalesce, and lower() makes the lane test case-insensitive, so a
    /// lane of "Meeting" also survives.
    /// </summary>
    private void DeleteUnconfirmedBlocksForDatePhysical(string date, SqliteTransaction tx)
    {
        using var del = Conn.CreateCommand();
        del.Transaction = tx;
        del.CommandText = "DELETE FROM TimeBlocks WHERE Date = @date AND IsConfirmed = 0 AND IsAdditionalTime = 0 AND lower(coalesce(Lane, 'main')) <> 'meeting'";
        del.Parameters.AddWithValue("@date", date);
        del.ExecuteNonQuery();
    }

    /// <summary>
    /// Writes at most one history row per call, and skips the write when the decision matches the
    /// newest stored one.
    /// </summary>
    private void AppendHistoryIfChanged(
        TimeBlock block,
        long? physicalBlockRowId,
        string mutationKind,
        TimeBlockMutationContext context,
        SqliteTransaction tx)
    {
        // Must run before the lookup so that LogicalBlockId and DecisionChainId are set for both
        // the query and the insert.
        TimeBlockDecisionHistory.EnsureStableIds(block);

        var latest = GetLatestHistoryEntryForLogicalBlock(block.LogicalBlockId, tx);
        // The compared snapshot is normalised: a blank project becomes null and others are
        // trimmed, a null confidence becomes empty, and any casing of "delete" sets the deleted
        // flag.
        var currentDecision = new TimeBlockDecisionSnapshot(
            block.Date,
            BlockTime.Format(block.StartTime),
            BlockTime.Format(block.EndTime),
            string.IsNullOrWhiteSpace(block.ProjectName) ? null : block.ProjectName!.Trim(),
            (block.Confidence ?? "").Trim(),
            block.IsConfirmed,
            string.Equals(mutationKind, "delete", StringComparison.OrdinalIgnoreCase));

        // With no earlier entry, null is passed as the previous decision.
        if (!TimeBlockDecisionHistory.DecisionChanged(
                latest is null ? null : TimeBlockDecisionHistory.FromHistory(latest),
                currentDecision))
            return;

        using var cmd = Conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            INSERT INTO TimeBlockAllocationHistory
            (LogicalBlockId, DecisionChainId, SupersedesHistoryId, TxGroupId, OccurredUtc,
             MutationKind, EventSource, ActorType, ActorId, BasisType, BasisKey,
             Date, StartTime, EndTime, ProjectName, Confidence, IsConfirmed,
             PhysicalBlockRowId, MetadataJson, Description)
            VALUES
            (@logicalId, @chainId, @supersedesId, @txGroupId, @occurredUtc,
             @mutationKind, @eventSource, @actorType, @actorId, @basisType, @basisKey,
             @date, @start, @end, @project, @confidence, @isConfirmed,
             @physicalId, @metadataJson, @description)
            """;
        cmd.Parameters.AddWithValue("@logicalId", block.LogicalBlockId);
        cmd.Parameters.AddWithValue("@chainId", block.DecisionChainId);
        // Links the new row to the entry it supersedes. The first entry for a logical block stores
        // NULL here.
        cmd.Parameters.AddWithValue("@supersedesId", (object?)latest?.Id ?? DBNull.Value);
        // Without a group id from the context, each row gets its own fresh GUID in 32-hex-digit
        // "N" form, so it shares a group with no other row.
        cmd.Parameters.AddWithValue("@txGroupId", context.TxGroupId ?? Guid.NewGuid().ToString("N"));
        // The round-trip "o" format keeps the UTC marker and fractional seconds.
        cmd.Parameters.AddWithValue("@occurredUtc", DateTime.UtcNow.ToString("o"));
        cmd.Parameters.AddWithValue("@mutationKind", mutationKind);
        cmd.Parameters.AddWithValue("@eventSource", context.EventSource);
        cmd.Parameters.AddWithValue("@actorType", context.ActorType);
        cmd.Parameters.AddWithValue("@actorId", (object?)context.ActorId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@basisType", context.BasisType);
        cmd.Parameters.AddWithValue("@basisKey", (object?)context.BasisKey ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@date", block.Date);
        cmd.Parameters.AddWithValue("@start", BlockTime.Format(block.StartTime));
        cmd.Parameters.AddWithValue("@end", BlockTime.Format(block.EndTime));
        // The stored project is ProjectName as-is, while the comparison above used the trimmed,
        // blank-to-null form.
        cmd.Parameters.AddWithValue("@project", (object?)block.ProjectName ?? DBNull.Value);
        // The stored confidence is "Unknown" when null, while the snapshot used an empty string.
        cmd.Parameters.AddWithValue("@confidence", block.Confidence ?? "Unknown");
        // Written as 1 unless IsConfirmed is false.
        cmd.Parameters.AddWithValue("@isConfirmed", block.IsConfirmed != false ? 1 : 0);
        cmd.Parameters.AddWithValue("@physicalId", physicalBlockRowId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@metadataJson", (object?)context.MetadataJson ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@description", block.Description ?? "");
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Backfills stable ids and an initial "seed" history row for existing blocks. It runs as one
    /// transaction, so either every block is processed or none is.
    /// </summary>
    private void SeedTimeBlockDecisionHistory()
    {
        var seedContext = NormalizeMutationContext(
            new TimeBlockMutationContext("migration_seed", "migration", null, "legacy_snapshot", null, null, null),
            "migration_seed", "migration", "legacy_snapshot", null, null);

        using var tx = Conn.BeginTransaction();
        try
        {
            // The read goes through tx because the transaction is already open on the connection.
            var existing = GetAllTimeBlocksInternal(tx);
            foreach (var block in existing)
            {
                // Persists the LogicalBlockId and DecisionChainId values that the block object
                // carries after it was read.
                using var update = Conn.CreateCommand();
                update.Transaction = tx;
                update.CommandText = """
                    UPDATE TimeBlocks
                                           SET LogicalBlockId = @logicalId,
                                               DecisionChainId = @chainId
                                           WHERE Id = @id
                    """;
                update.Parameters.AddWithValue("@logicalId", block.LogicalBlockId);
                update.Parameters.AddWithValue("@chainId", block.DecisionChainId);
                update.Parameters.AddWithValue("@id", block.Id);
                update.ExecuteNonQuery();

                // Only blocks without any history get a seed row, so running this again adds no
                // second seed for a block that already has one.
                if (GetLatestHistoryEntryForLogicalBlock(block.LogicalBlockId, tx) is null)
                    AppendHistoryIfChanged(block, block.Id, "seed", seedContext, tx);
            }

            tx.Commit();
        }
        catch
        {
            // Any failure undoes every id update and seed row, then rethrows to the caller.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// A null or blank date returns the whole table in insertion order. Otherwise only rows whose
    /// Date text equals the argument exactly are returned.
    /// </summary>
    public List<TimeBlockAllocationHistoryEntry> GetTimeBlockAllocationHistory(string? date = null)
    {
        lock (_gate)
        {
            var list = new List<TimeBlockAllocationHistoryEntry>();
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = string.IsNullOrWhiteSpace(date)
                ? "SELECT * FROM TimeBlockAllocationHistory ORDER BY Id"
                : "SELECT * FROM TimeBlockAllocationHistory WHERE Date = @date ORDER BY Id";
            if (!string.IsNullOrWhiteSpace(date))
                cmd.Parameters.AddWithValue("@date", date);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(ReadHistoryEntry(r));
            return list;
        }
    }

    /// <summary>
    /// The lock is released before the fallback call, so the fallback instance takes its own lock
    /// instead of nesting it inside this one.
    /// </summary>
    public string? GetSetting(string key)
    {
        string? value;
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "SELECT Value FROM Settings WHERE Key = @key";
            cmd.Parameters.AddWithValue("@key", key);
            value = cmd.ExecuteScalar() as string;
        }
        // Falls back only when this database yields null, that is, a missing key or a non-string
        // value. Keys in PersonOnlySettingKeys never fall back.
        if (value == null && _settingsFallback != null && !PersonOnlySettingKeys.Contains(key))
            return _settingsFallback.GetSetting(key);
        return value;
    }

    /// <summary>
    /// Same lookup as GetSetting but with no fallback, so callers can tell whether this database
    /// itself holds the key.
    /// </summary>
    internal string? GetOwnSetting(string key)
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "SELECT Value FROM Settings WHERE Key = @key";
            cmd.Parameters.AddWithValue("@key", key);
            return cmd.ExecuteScalar() as string;
        }
    }

    internal void UseSettingsFallback(SyderioDatabase machine)
    {
        // Registering itself would make GetSetting call itself on a missing key with no end.
        if (ReferenceEquals(machine, this)) return;
        _settingsFallback = machine;
    }

    internal bool HasSettingsFallback => _settingsFallback != null;

    /// <summary>
    /// Returns the number of Activities rows removed, so ids that are not found add 0. An empty
    /// collection returns 0 without opening a transaction. If a delete throws, the transaction is
    /// disposed without a commit and Microsoft.Data.Sqlite rolls it back.
    /// </summary>
    internal int DeleteActivitiesByIds(IReadOnlyCollection<long> ids)
    {
        if (ids.Count == 0) return 0;
        lock (_gate)
        {
            using var tx = Conn.BeginTransaction();
            var deleted = 0;
            foreach (var id in ids)
            {
                using (var del = Conn.CreateCommand())
                {
                    del.Transaction = tx;
                    // Evidence rows pointing at the activity are removed before the activity row
                    // itself.
                    del.CommandText = "DELETE FROM DocumentEvidence WHERE ActivityId = @id";
                    del.Parameters.AddWithValue("@id", id);
                    del.ExecuteNonQuery();
                }

                using var cmd = Conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "DELETE FROM Activities WHERE Id = @id";
                cmd.Parameters.AddWithValue("@id", id);
                deleted += cmd.ExecuteNonQuery();
            }
            tx.Commit();
            return deleted;
        }
    }

    /// <summary>
    /// An upsert: a new key is inserted and an existing key has its value overwritten.
    /// </summary>
    public void SetSetting(string key, string value)
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO Settings (Key, Value) VALUES (@key, @value)
                                ON CONFLICT(Key) DO UPDATE SET Value = @value
                """;
            cmd.Parameters.AddWithValue("@key", key);
            cmd.Parameters.AddWithValue("@value", value);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Requires the exact, case-sensitive text "true". It can come from the fallback database.
    /// </summary>
    public bool IsSetupComplete => GetSetting("SetupComplete") == "true";

    /// <summary>
    /// The setting holds a JSON object that maps project GUID strings to paths. The lock statement
    /// is re-entrant for the same thread, so the nested lock inside GetSetting does not block.
    /// </summary>
    public Dictionary<Guid, string> GetLocalEmailSources()
    {
        lock (_gate)
        {
            var map = new Dictionary<Guid, string>();
            try
            {
                var json = GetSetting("Email.LocalSources");
                if (!string.IsNullOrWhiteSpace(json))
                {
                    var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                    if (dict != null)
                        foreach (var kv in dict)
                            if (Guid.TryParse(kv.Key, out var g) && !string.IsNullOrWhiteSpace(kv.Value))
                                map[g] = kv.Value;
                }
            }
            catch { }
            return map;
        }
    }

    /// <summary>
    /// A read-modify-write under one lock, so two callers on this instance cannot lose each other's
    /// changes. A blank path removes the project's entry.
    /// </summary>
    public void SetLocalEmailSource(Guid projectId, string? outlookPath)
    {
        lock (_gate)
        {
            try
            {
                // If the stored JSON cannot be parsed, this map starts empty, and saving replaces
                // the old value with only the new entry.
                var map = GetLocalEmailSources();
                if (string.IsNullOrWhiteSpace(outlookPath)) map.Remove(projectId);
                else map[projectId] = outlookPath!;
                var dict = new Dictionary<string, string>();
                foreach (var kv in map) dict[kv.Key.ToString()] = kv.Value;
                SetSetting("Email.LocalSources", JsonSerializer.Serialize(dict));
            }
            catch { }
        }
    }

    /// <summary>
    /// Keys are the trimmed, lowercased AppTag and Signal joined by "\x01". For example, " Code "
    /// and "Repo" become "code\x01repo". Rows that differ only in case or surrounding spaces share
    /// one key, and the last one read wins.
    /// </summary>
    public Dictionary<string, (string Project, DateTime? LastConfirmedUtc)> LoadAllocations()
    {
        lock (_gate)
        {
            var map = new Dictionary<string, (string Project, DateTime? LastConfirmedUtc)>(StringComparer.Ordinal);
            try
            {
                using var cmd = Conn.CreateCommand();
                cmd.CommandText = "SELECT AppTag, Signal, ProjectName, LastConfirmedUtc FROM AllocationMemory";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var key = reader.GetString(0).Trim().ToLowerInvariant() + "\x01" + reader.GetString(1).Trim().ToLowerInvariant();
                    // A NULL LastConfirmedUtc is passed to ParseUtc as null.
                    map[key] = (reader.GetString(2), LearnedRuleLapsePolicy.ParseUtc(reader.IsDBNull(3) ? null : reader.GetString(3)));
                }
            }
            catch (Exception ex)
            {
                // On failure the error is logged and the entries read so far are returned.
                Logger.Warn("LoadAllocations: " + ex.Message);
            }
            return map;
        }
    }

    /// <summary>
    /// A new (AppTag, Signal) pair starts with Hits 1. An existing pair has its project replaced
    /// and Hits incremented. UpdatedUtc and LastConfirmedUtc both get the same instant, which is
    /// nowUtc or the current UTC time.
    /// </summary>
    public void LearnAllocation(string appTag, string signal, string project, DateTime? nowUtc = null)
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO AllocationMemory (AppTag, Signal, ProjectName, Hits, UpdatedUtc, LastConfirmedUtc)
                                VALUES (@t, @s, @p, 1, @u, @u)
                                ON CONFLICT(AppTag, Signal) DO UPDATE SET
                                    ProjectName = @p, Hits = Hits + 1, UpdatedUtc = @u, LastConfirmedUtc = @u";
            cmd.Parameters.AddWithValue("@t", appTag);
            cmd.Parameters.AddWithValue("@s", signal);
            cmd.Parameters.AddWithValue("@p", project);
            cmd.Parameters.AddWithValue("@u", (nowUtc ?? DateTime.UtcNow).ToString("o"));
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Only updates a row that already exists, so an unknown pair changes nothing. Hits is left as
    /// it is.
    /// </summary>
    public void ConfirmAllocation(string appTag, string signal, DateTime confirmedUtc)
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "UPDATE AllocationMemory SET LastConfirmedUtc=@u WHERE AppTag=@t AND Signal=@s";
            cmd.Parameters.AddWithValue("@t", appTag);
            cmd.Parameters.AddWithValue("@s", signal);
            cmd.Parameters.AddWithValue("@u", confirmedUtc.ToString("o"));
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Like ConfirmAllocation, but also counts the confirmation as one more hit.
    /// </summary>
    public void ConfirmAllocationCountingHit(string appTag, string signal, DateTime confirmedUtc)
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "UPDATE AllocationMemory SET LastConfirmedUtc=@u, Hits=Hits+1 WHERE AppTag=@t AND Signal=@s";
            cmd.Parameters.AddWithValue("@t", appTag);
            cmd.Parameters.AddWithValue("@s", signal);
            cmd.Parameters.AddWithValue("@u", confirmedUtc.ToString("o"));
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Project and confidence must match exactly. A null WindowTitle or Detail comes back as an
    /// empty string.
    /// </summary>
    public List<(long Id, string WindowTitle, string Detail)> GetActivitiesStamped(string project, string confidence)
    {
        lock (_gate)
        {
            var list = new List<(long, string, string)>();
            try
            {
                using var cmd = Conn.CreateCommand();
                cmd.CommandText = @"SELECT Id, IFNULL(WindowTitle,''), IFNULL(Detail,'') FROM Activities
                                    WHERE ProjectName=@p AND Confidence=@c";
                cmd.Parameters.AddWithValue("@p", project);
                cmd.Parameters.AddWithValue("@c", confidence);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    list.Add((reader.GetInt64(0), reader.GetString(1), reader.GetString(2)));
            }
            catch (Exception ex)
            {
                // On failure the error is logged and the rows read so far are returned.
                Logger.Warn("GetActivitiesStamped: " + ex.Message);
            }
            return list;
        }
    }

    /// <summary>
    /// AppTag is matched exactly here, unlike the trimmed, lowercased keys that LoadAllocations
    /// builds.
    /// </summary>
    public List<(string Signal, string Project, int Hits, DateTime? LastConfirmedUtc)> LoadAllocationsForTag(string appTag)
    {
        lock (_gate)
        {
            var list = new List<(string, string, int, DateTime?)>();
            try
            {
                using var cmd = Conn.CreateCommand();
                cmd.CommandText = "SELECT Signal, ProjectName, Hits, LastConfirmedUtc FROM AllocationMemory WHERE AppTag=@t";
                cmd.Parameters.AddWithValue("@t", appTag);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    list.Add((reader.GetString(0), reader.GetString(1),
                              reader.IsDBNull(2) ? 1 : reader.GetInt32(2), LearnedRuleLapsePolicy.ParseUtc(reader.IsDBNull(3) ? null : reader.GetString(3))));
            }
            catch (Exception ex)
            {
                Logger.Warn("LoadAllocationsForTag: " + ex.Message);
            }
            return list;
        }
    }

    /// <summary>
    /// Selects user decisions made by manual pick or runner-up split, excluding deletes, for one
    /// project at or after fromDate.
    /// </summary>
    public List<TimeBlockAllocationHistoryEntry> GetUserCorrectionsSince(string fromDate, string project)
    {
        lock (_gate)
        {
            var list = new List<TimeBlockAllocationHistoryEntry>();
            using var cmd = Conn.CreateCommand();
            // Date is compared as text, so the bound holds only if stored dates sort lexically.
            // NOCASE folds only ASCII letters when matching the project.
            cmd.CommandText = """
                SELECT * FROM TimeBlockAllocationHistory
                                WHERE ActorType = @actor AND BasisType IN ('manual_pick', 'split_runner_up')
                                  AND MutationKind <> @delete AND Date >= @from AND ProjectName = @project COLLATE NOCASE
                                ORDER BY Id
                """;
            cmd.Parameters.AddWithValue("@actor", "user");
            cmd.Parameters.AddWithValue("@delete", "delete");
            cmd.Parameters.AddWithValue("@from", fromDate);
            cmd.Parameters.AddWithValue("@project", project);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(ReadHistoryEntry(r));
            return list;
        }
    }

    /// <summary>
    /// Unlike the allocation-memory loaders, this method has no catch, so query errors reach the
    /// caller.
    /// </summary>
    public List<(string Date, string MatchKey, string Project)> LoadDailyAllocations()
    {
        lock (_gate)
        {
            var list = new List<(string, string, string)>();
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "SELECT Date, MatchKey, ProjectName FROM DailyAllocationOverrides";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                list.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2)));
            return list;
        }
    }

    /// <summary>
    /// There is one override per (Date, MatchKey). Saving again replaces the project and refreshes
    /// UpdatedUtc.
    /// </summary>
    public void SaveDailyAllocation(string date, string matchKey, string project)
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO DailyAllocationOverrides (Date, MatchKey, ProjectName, UpdatedUtc)
                                VALUES (@d, @k, @p, @u)
                                ON CONFLICT(Date, MatchKey) DO UPDATE SET
                                    ProjectName=@p, UpdatedUtc=@u";
            cmd.Parameters.AddWithValue("@d", date);
            cmd.Parameters.AddWithValue("@k", matchKey);
            cmd.Parameters.AddWithValue("@p", project);
            cmd.Parameters.AddWithValue("@u", DateTime.UtcNow.ToString("o"));
            cmd.ExecuteNonQuery();
        }
    }

    public void ForgetDailyAllocation(string date, string matchKey)
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "DELETE FROM DailyAllocationOverrides WHERE Date=@d AND MatchKey=@k";
            cmd.Parameters.AddWithValue("@d", date);
            cmd.Parameters.AddWithValue("@k", matchKey);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// A strict less-than keeps the overrides on the given date. The comparison is textual, like
    /// every other Date filter here.
    /// </summary>
    public void PruneDailyAllocationsBefore(string date)
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "DELETE FROM DailyAllocationOverrides WHERE Date < @d";
            cmd.Parameters.AddWithValue("@d", date);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Deletes by exact AppTag and Signal, so a pair that differs only in case is not removed.
    /// </summary>
    public void ForgetAllocation(string appTag, string signal)
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "DELETE FROM AllocationMemory WHERE AppTag=@t AND Signal=@s";
            cmd.Parameters.AddWithValue("@t", appTag);
            cmd.Parameters.AddWithValue("@s", signal);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Rows are sorted by project, then tag, then signal. A NULL Hits value is reported as 1.
    /// </summary>
    public List<(string AppTag, string Signal, string Project, int Hits)> GetAllocationRows()
    {
        lock (_gate)
        {
            var list = new List<(string, string, string, int)>();
            try
            {
                using var cmd = Conn.CreateCommand();
                cmd.CommandText = "SELECT AppTag, Signal, ProjectName, Hits FROM AllocationMemory ORDER BY ProjectName, AppTag, Signal";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    list.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2),
                              reader.IsDBNull(3) ? 1 : reader.GetInt32(3)));
            }
            catch (Exception ex)
            {
                // On failure the error is logged and the rows read so far are returned.
                Logger.Warn("GetAllocationRows: " + ex.Message);
            }
            return list;
        }
    }
}
