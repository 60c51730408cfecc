/*
 * Stores and queries activity-tracking data in SQLite: activity rows with optional document
 * evidence, conversation evidence, threshold dismissals, learned allocation rows and AI block
 * notes. Each public and internal method takes the shared _gate lock before touching Conn, so
 * calls from different threads run one at a time. GetActivitiesForTimeRange and
 * DeleteConversationEvidence call other locked methods while already holding _gate, which works
 * because a C# lock is re-entrant on the same thread. Times are stored as text, so ordering and
 * pruning depend on each table being written and compared in one fixed format: round-trip "o"
 * strings for DocumentEvidence, and FormatSortableUtc for ConversationEvidence and AI notes.
 * Several methods log database errors and return what they collected so far, or zero, instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Modules.AiAssistant.Services;
using Syderio.Services;
using Microsoft.Data.Sqlite;

namespace Syderio.Data
{
    public partial class SyderioDatabase : IDisposable
    {
        /// <summary>
        /// Every allocation-memory row together with its <c>LastConfirmedUtc</c>
        /// timestamp, parsed through <see cref="LearnedRuleLapsePolicy"/>.
        /// </summary>
        public List<(string Tag, string Signal, string ProjectName, int Hits, DateTime? LastConfirmedUtc)>
            GetAllocationRowsWithAge()
        {
            lock (_gate)
            {
                // The list is created outside the try, so a failure partway through the read still
                // returns the rows read before the error.
                var rows = new List<(string, string, string, int, DateTime?)>();
                try
                {
                    using var cmd = Conn.CreateCommand();
                    cmd.CommandText = @"SELECT AppTag, Signal, ProjectName, Hits, LastConfirmedUtc
                                      FROM AllocationMemory
                                  ORDER BY ProjectName, AppTag, Signal";
                    using var reader = cmd.ExecuteReader();
                    // A NULL Hits value counts as 1. A NULL LastConfirmedUtc is passed to
                    // LearnedRuleLapsePolicy.ParseUtc as null, and that method decides the
                    // resulting value.
                    while (reader.Read())
                        rows.Add((
                            reader.GetString(0),
                            reader.GetString(1),
                            reader.GetString(2),
                            reader.IsDBNull(3) ? 1 : reader.GetInt32(3),
                            LearnedRuleLapsePolicy.ParseUtc(reader.IsDBNull(4) ? null : reader.GetString(4))
                        ));
                }
                catch (Exception ex) { Logger.Warn("GetAllocationRowsWithAge: " + ex.Message); }
                return rows;
            }
        }

        /// <summary>
        /// Re-assigns already-classified <c>Activities</c> rows to a project WITHOUT
        /// touching the rest of their data. Only <c>ProjectName</c> and
        /// <c>Confidence</c> are written.
        /// </summary>
        public void UpdateActivitiesProjectForIds(IEnumerable<long> ids, string? project,
                                                  string confidence = "Learned")
        {
            lock (_gate)
            {
                // An IList is used as it is. Any other sequence is materialised once so it can be
                // counted and then iterated. A null or empty input returns before any transaction
                // is opened.
                var list = ids as IList<long> ?? ids?.ToList();
                if (list is null || list.Count == 0) return;
                // All updates share one transaction. If any ExecuteNonQuery throws, the using
                // disposes the transaction without Commit, so none of the ids are changed.
                using var tx = Conn.BeginTransaction();
                using var cmd = Conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE Activities SET ProjectName=@p, Confidence=@c WHERE Id=@id";
                // A single command is reused for every id, with only the parameter values
                // changing. @c is bound once because confidence is the same for the whole batch.
                var pParam  = cmd.CreateParameter(); pParam.ParameterName  = "@p";   cmd.Parameters.Add(pParam);
                cmd.Parameters.AddWithValue("@c", confidence);
                var idParam = cmd.CreateParameter(); idParam.ParameterName = "@id";  cmd.Parameters.Add(idParam);
                // A null project is written as SQL NULL, which unassigns the rows. A duplicate id
                // simply writes the same values twice.
                foreach (var id in list) { pParam.Value = (object?)project ?? DBNull.Value; idParam.Value = id; cmd.ExecuteNonQuery(); }
                tx.Commit();
            }
        }
        /// <summary>
        /// Whether the latest threshold dismissal for the project is permanent
        /// or has not yet expired.
        /// </summary>
        public bool IsThresholdDismissed(string projectName)
        {
            lock (_gate)
            {
                using var cmd = Conn.CreateCommand();
                // Only the newest row by Id is considered. DismissThreshold keeps at most one row
                // per project, but this query still behaves correctly if older rows exist.
                cmd.CommandText = @"SELECT IsPermanent, DismissUntil FROM ThresholdDismissals
                                WHERE ProjectName = @proj ORDER BY Id DESC LIMIT 1";
                cmd.Parameters.AddWithValue("@proj", projectName);
                using var reader = cmd.ExecuteReader();
                if (!reader.Read()) return false;
                // IsPermanent is stored as 1 or 0, so 1 wins regardless of DismissUntil.
                if (reader.GetInt64(0) == 1) return true;   // permanent
                var until = reader.IsDBNull(1) ? null : reader.GetString(1);
                // DismissUntil is written with the "o" format, which DateTime.TryParse reads back
                // and compares against local now. A NULL or unparseable value counts as not
                // dismissed.
                return until != null
                    && DateTime.TryParse(until, out var d)
                    && DateTime.Now < d;
            }
        }

        /// <summary>
        /// Replaces any existing dismissal for the project with a single new row. Passing
        /// permanent=false with no until date writes a row that IsThresholdDismissed reports as not
        /// dismissed.
        /// </summary>
        public void DismissThreshold(string projectName, DateTime? until, bool permanent)
        {
            lock (_gate)
            {
                // Remove previous dismissal for same project
                using var del = Conn.CreateCommand();
                // The delete and the insert are not wrapped in a transaction. Holding _gate keeps
                // other locked methods from running between them.
                del.CommandText = "DELETE FROM ThresholdDismissals WHERE ProjectName = @proj";
                del.Parameters.AddWithValue("@proj", projectName);
                del.ExecuteNonQuery();

                using var cmd = Conn.CreateCommand();
                cmd.CommandText = @"INSERT INTO ThresholdDismissals (ProjectName, DismissedAt, DismissUntil, IsPermanent)
                                 VALUES (@proj, @at, @until, @perm)";
                cmd.Parameters.AddWithValue("@proj", projectName);
                cmd.Parameters.AddWithValue("@at", DateTime.Now.ToString("o"));
                // DismissUntil is stored only for a timed dismissal. For a permanent one it stays
                // NULL, and IsPermanent alone decides.
                cmd.Parameters.AddWithValue("@until", (!permanent && until.HasValue) ? until.Value.ToString("o") : DBNull.Value);
                cmd.Parameters.AddWithValue("@perm", permanent ? 1 : 0);
                cmd.ExecuteNonQuery();
            }
        }

        public void InsertActivity(ActivityRecord record)
        {
            // Passes no transaction, so the activity insert and any evidence insert commit
            // separately.
            lock (_gate) { InsertActivityCore(record, null); }
        }

        /// <summary>
        /// Takes no lock itself, so callers must hold _gate, as InsertActivity does. Otherwise
        /// another insert on Conn could change last_insert_rowid before it is read. Returns the new
        /// Activities row id.
        /// </summary>
        private long InsertActivityCore(ActivityRecord record, SqliteTransaction? transaction)
        {
            using var cmd = Conn.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = @"INSERT INTO Activities
            (Timestamp, Date, ProcessName, WindowTitle, Detail, ProjectName, Confidence, IsIdle, Machine, DeepContext, CaptureReason, RemoteSource)
            VALUES (@ts, @date, @proc, @title, @detail, @proj, @conf, @idle, @machine, @deep, @reason, @remote)";
            // Timestamp uses the round-trip "o" format, which GetActivitiesForDate reads back with
            // DateTime.Parse.
            cmd.Parameters.AddWithValue("@ts", record.Timestamp.ToString("o"));
            cmd.Parameters.AddWithValue("@date", record.Date);
            cmd.Parameters.AddWithValue("@proc", record.ProcessName);
            cmd.Parameters.AddWithValue("@title", (object?)record.WindowTitle ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@detail", (object?)record.Detail ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@proj", (object?)record.ProjectName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@conf", record.Confidence);
            cmd.Parameters.AddWithValue("@idle", record.IsIdle ? 1 : 0);
            // A missing Machine falls back to the current machine's name.
            cmd.Parameters.AddWithValue("@machine", record.Machine ?? System.Environment.MachineName ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@deep", (object?)record.DeepContext          ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@reason", (object?)record.CaptureReason        ?? DBNull.Value);
            // A blank RemoteSource becomes NULL, and a non-blank one is trimmed before it is
            // stored.
            cmd.Parameters.AddWithValue("@remote", (object?)(string.IsNullOrWhiteSpace(record.RemoteSource)
                ? null
                : record.RemoteSource.Trim()) ?? DBNull.Value);
            cmd.ExecuteNonQuery();
            long id;
            using (var idCmd = Conn.CreateCommand())
            {
                idCmd.Transaction = transaction;
                // last_insert_rowid is per connection in SQLite, so it returns the Activities row
                // inserted just above on the same Conn.
                idCmd.CommandText = "SELECT last_insert_rowid()";
                id = Convert.ToInt64(idCmd.ExecuteScalar());
            }
            // Document text is not stored on the activity row. A non-blank value becomes one
            // DocumentEvidence row linked by ActivityId, with its text shaped by
            // DocumentTextEvidencePolicy.BuildEvidenceLine and a UTC "o" capture time used by
            // pruning.
            if (!string.IsNullOrWhiteSpace(record.DocumentText))
            {
                using var ev = Conn.CreateCommand();
                ev.Transaction = transaction;
                ev.CommandText = "INSERT INTO DocumentEvidence(ActivityId, Text, CapturedUtc) VALUES(@id, @text, @utc)";
                ev.Parameters.AddWithValue("@id", id);
                ev.Parameters.AddWithValue("@text", DocumentTextEvidencePolicy.BuildEvidenceLine(record.DocumentText));
                ev.Parameters.AddWithValue("@utc", DateTime.UtcNow.ToString("o"));
                ev.ExecuteNonQuery();
            }
            return id;
        }

        /// <summary>
        /// Reading document evidence first deletes every evidence row older than the
        /// WorkingDayRetentionPolicy(5) cutoff. The read itself therefore shrinks the table, and
        /// expired text is never returned.
        /// </summary>
        internal Dictionary<long, string> GetDocumentEvidenceForDate(string date)
        {
            lock (_gate)
            {
                using (var prune = Conn.CreateCommand())
                {
                    prune.CommandText = "DELETE FROM DocumentEvidence WHERE CapturedUtc < @cutoff";
                    // The cutoff is formatted with "o" in UTC, matching how CapturedUtc is written
                    // in InsertActivityCore, so the text comparison orders correctly.
                    prune.Parameters.AddWithValue("@cutoff", new WorkingDayRetentionPolicy(5).GetCutoffUtc(DateTimeOffset.UtcNow).UtcDateTime.ToString("o"));
                    prune.ExecuteNonQuery();
                }
                using var command = Conn.CreateCommand();
                command.CommandText = "SELECT d.ActivityId, d.Text FROM DocumentEvidence d JOIN Activities a ON a.Id=d.ActivityId WHERE a.Date=@date";
                command.Parameters.AddWithValue("@date", date);
                using var reader = command.ExecuteReader();
                var result = new Dictionary<long, string>();
                while (reader.Read()) result[reader.GetInt64(0)] = reader.GetString(1);
                return result;
            }
        }

        public List<ActivityRecord> GetActivitiesForDate(string date)
        {
            lock (_gate)
            {
                var list = new List<ActivityRecord>();
                using var cmd = Conn.CreateCommand();
                // SELECT * is read by position for the first nine columns, so the table's leading
                // column order must stay Id, Timestamp, Date, ProcessName, WindowTitle, Detail,
                // ProjectName, Confidence, IsIdle.
                cmd.CommandText = "SELECT * FROM Activities WHERE Date = @date ORDER BY Timestamp";
                cmd.Parameters.AddWithValue("@date", date);
                using var reader = cmd.ExecuteReader();
                // Resolve the optional columns' ordinals once, defensively (never assume the
                // columns exist), so a missing column reads as null instead of throwing.
                int? machine    = null;
                int? deepCtx    = null;
                int? captureReason = null;
                int? remoteSrc  = null;
                try { machine    = reader.GetOrdinal("Machine");       } catch (IndexOutOfRangeException) { }
                try { deepCtx    = reader.GetOrdinal("DeepContext");   } catch (IndexOutOfRangeException) { }
                try { captureReason = reader.GetOrdinal("CaptureReason"); } catch (IndexOutOfRangeException) { }
                try { remoteSrc  = reader.GetOrdinal("RemoteSource"); } catch (IndexOutOfRangeException) { }
                // NULL WindowTitle and Detail become empty strings, a NULL Confidence becomes
                // "Unknown", and IsIdle is true only for a stored 1.
                while (reader.Read())
                {
                    list.Add(new ActivityRecord
                    {
                        Id = reader.GetInt64(0),
                        Timestamp = DateTime.Parse(reader.GetString(1)),
                        Date = reader.GetString(2),
                        ProcessName = reader.GetString(3),
                        WindowTitle = reader.IsDBNull(4) ? "" : reader.GetString(4),
                        Detail = reader.IsDBNull(5) ? "" : reader.GetString(5),
                        ProjectName = reader.IsDBNull(6) ? null : reader.GetString(6),
                        Confidence = reader.IsDBNull(7) ? "Unknown" : reader.GetString(7),
                        IsIdle = !reader.IsDBNull(8) && reader.GetInt64(8) == 1,
                        DeepContext = deepCtx.HasValue && !reader.IsDBNull(deepCtx.Value)
                            ? reader.GetString(deepCtx.Value) : null,
                        Machine     = machine.HasValue && !reader.IsDBNull(machine.Value)
                            ? reader.GetString(machine.Value) : null,
                        CaptureReason = captureReason.HasValue
                                        && !reader.IsDBNull(captureReason.Value)
                            ? reader.GetString(captureReason.Value) : null,
                        RemoteSource = remoteSrc.HasValue
                                        && !reader.IsDBNull(remoteSrc.Value)
                            ? reader.GetString(remoteSrc.Value) : null
                    });
                }
                return list;
            }
        }

        public List<string> GetAllDatesWithActivities()
        {
            lock (_gate)
            {
                var list = new List<string>();
                using var cmd = Conn.CreateCommand();
                // DISTINCT removes repeated days. When Date holds yyyy-MM-dd text, as
                // GetActivitiesForTimeRange queries it, the text order is also chronological.
                cmd.CommandText = "SELECT DISTINCT Date FROM Activities ORDER BY Date";
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) list.Add(reader.GetString(0));
                return list;
            }
        }

        public void UpdateActivityProject(long id, string? projectName, string confidence)
        {
            lock (_gate)
            {
                using var cmd = Conn.CreateCommand();
                // Single-row update with no transaction. UpdateActivitiesProjectForIds is the
                // batched form.
                cmd.CommandText = "UPDATE Activities SET ProjectName = @proj, Confidence = @conf WHERE Id = @id";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@proj", (object?)projectName ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@conf", confidence);
                cmd.ExecuteNonQuery();
            }
        }

        public List<ActivityRecord> GetActivitiesForTimeRange(DateTime start, DateTime end)
        {
            lock (_gate)
            {
                // Every local calendar date from the start's to the end's is loaded, so a range
                // crossing midnight includes rows from each day.
                var all = new List<ActivityRecord>();
                // For example, with start at 23:30 and end at 00:30 the next day, both days are
                // loaded and the filter keeps the rows from 23:30 up to, but not including, 00:30.
                // If end's date comes before start's, the loop never runs and the result is empty.
                for (var day = start.Date; day <= end.Date; day = day.AddDays(1))
                    all.AddRange(GetActivitiesForDate(day.ToString("yyyy-MM-dd")));
                // The range is half-open: a row stamped exactly at end is excluded.
                return all.Where(a => a.Timestamp >= start && a.Timestamp < end).ToList();
            }
        }

        // ----------------------------------------------- Conversation evidence
        public void InsertConversationEvidence(ConversationEvidenceRecord record)
        {
            lock (_gate)
            {
                using var cmd = Conn.CreateCommand();
                cmd.CommandText = @"INSERT INTO ConversationEvidence
                (Timestamp, Date, ProcessName, AppTag, ProjectChip, ChatTitle, UserMessagesJson, CapturedUtc, Machine)
                VALUES (@ts, @date, @proc, @tag, @chip, @title, @messages, @utc, @machine)";
                cmd.Parameters.AddWithValue("@ts", record.Timestamp.ToString("o"));
                cmd.Parameters.AddWithValue("@date", record.Date);
                // Null text fields are stored as empty strings rather than NULL.
                cmd.Parameters.AddWithValue("@proc", record.ProcessName ?? "");
                cmd.Parameters.AddWithValue("@tag", record.AppTag ?? "");
                cmd.Parameters.AddWithValue("@chip", record.ProjectChip ?? "");
                cmd.Parameters.AddWithValue("@title", record.ChatTitle ?? "");
                cmd.Parameters.AddWithValue("@messages",
                    JsonSerializer.Serialize(record.UserMessages ?? Array.Empty<string>()));
                cmd.Parameters.AddWithValue("@utc",
                    FormatSortableUtc(record.CapturedUtc));
                cmd.Parameters.AddWithValue("@machine", record.Machine
                    ?? System.Environment.MachineName ?? (object)DBNull.Value);
                cmd.ExecuteNonQuery();
            }
        }

        public List<ConversationEvidenceRecord> GetConversationEvidenceForDate(string date)
        {
            lock (_gate)
            {
                var list = new List<ConversationEvidenceRecord>();
                try
                {
                    using var cmd = Conn.CreateCommand();
                    // IFNULL turns NULL text columns into empty strings, so the GetString calls
                    // below do not fail on them.
                    cmd.CommandText = @"SELECT Id, Timestamp, Date, ProcessName, IFNULL(AppTag,''),
                                           IFNULL(ProjectChip,''), IFNULL(ChatTitle,''),
                                           IFNULL(UserMessagesJson,''), CapturedUtc, Machine
                                    FROM ConversationEvidence
                                    WHERE Date = @date
                                    ORDER BY Timestamp";
                    cmd.Parameters.AddWithValue("@date", date);
                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        list.Add(new ConversationEvidenceRecord
                        {
                            Id              = reader.GetInt64(0),
                            Timestamp       = DateTime.Parse(reader.GetString(1)),
                            Date            = reader.GetString(2),
                            ProcessName     = reader.GetString(3),
                            AppTag          = reader.GetString(4),
                            ProjectChip     = reader.GetString(5),
                            ChatTitle       = reader.GetString(6),
                            UserMessages    = ParseUserMessages(reader.GetString(7)),
                            CapturedUtc     = DateTime.TryParse(reader.GetString(8), out var cu)
                                                ? cu : DateTime.MinValue,
                            Machine         = reader.IsDBNull(9) ? null : reader.GetString(9)
                        });
                    }
                }
                catch (SqliteException ex) { Logger.Warn("[ConversationEvidence] read failed: " + ex.Message); }
                return list;
            }
        }

        /// <summary>
        /// Fixed-width, with seven fractional digits and no zone suffix, so text order matches time
        /// order. The value is formatted as given, without converting its Kind to UTC.
        /// </summary>
        private static string FormatSortableUtc(DateTime value) =>
            value.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture);

        private static IReadOnlyList<string> ParseUserMessages(string json)
        {
            // Blank JSON and malformed JSON both give an empty list. A JSON literal null
            // deserialises to null and becomes a new empty list.
            if (string.IsNullOrWhiteSpace(json)) return Array.Empty<string>();
            try { return JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>(); }
            catch (JsonException) { return Array.Empty<string>(); }
        }

        // Deletes the date's evidence rows for the process (or the app tag, when given)
        // whose timestamp lies inside [start, end), in a single transaction.
        public int DeleteConversationEvidence(string date, string processName,
            DateTime start, DateTime end, string? appTag = null)
        {
            lock (_gate)
            {
                try
                {
                    // A blank or null appTag is ignored, so matching then depends on the process
                    // name only.
                    string tag = (appTag ?? "").Trim();
                    List<long> ids;
                    // Candidates come from GetConversationEvidenceForDate, which swallows read
                    // errors. A failed read therefore looks like no matches and returns 0.
                    ids = GetConversationEvidenceForDate(date)
                        .Where(row =>
                            (string.Equals(row.ProcessName, processName, StringComparison.OrdinalIgnoreCase)
                             || (tag.Length > 0 && string.Equals(row.AppTag, tag, StringComparison.OrdinalIgnoreCase)))
                            && row.Timestamp >= start
                            && row.Timestamp < end)
                        .Select(row => row.Id)
                        .ToList();
                    if (ids.Count == 0) return 0;

                    int deleted = 0;
                    // If any delete throws, the transaction is disposed without Commit, so no rows
                    // are removed and the catch returns 0.
                    using var tx = Conn.BeginTransaction();
                    foreach (var id in ids)
                    {
                        using var del = Conn.CreateCommand();
                        del.Transaction = tx;
                        del.CommandText = "DELETE FROM ConversationEvidence WHERE Id = @id";
                        del.Parameters.AddWithValue("@id", id);
                        // The total counts rows actually deleted, which can be less than ids.Count
                        // if a row disappeared between the read and the delete.
                        deleted += del.ExecuteNonQuery();
                    }
                    tx.Commit();
                    return deleted;
                }
                catch (SqliteException ex)
                {
                    Logger.Warn("[ConversationEvidence] delete failed: " + ex.Message);
                    return 0;
                }
            }
        }

        /// <summary>
        /// Purges every conversation-evidence row of a chat, matching the trimmed
        /// title case-insensitively.
        /// </summary>
        public int DeleteConversationEvidenceForChat(string chatTitle)
        {
            lock (_gate)
            {
                string title = (chatTitle ?? "").Trim();
                // A blank title returns 0 without touching the database, so an empty title can
                // never match untitled rows.
                if (title.Length == 0) return 0;
                try
                {
                    using var cmd = Conn.CreateCommand();
                    // The stored title is trimmed and NULL becomes empty before comparison. SQLite
                    // NOCASE folds only ASCII letters, so non-ASCII titles must match in case.
                    cmd.CommandText = "DELETE FROM ConversationEvidence WHERE TRIM(IFNULL(ChatTitle,'')) = @title COLLATE NOCASE";
                    cmd.Parameters.AddWithValue("@title", title);
                    return cmd.ExecuteNonQuery();
                }
                catch (SqliteException ex)
                {
                    Logger.Warn("[ConversationEvidence] private-chat delete failed: " + ex.Message);
                    return 0;
                }
            }
        }

        /// <summary>
        /// Deletes document and conversation evidence captured before the cutoff.
        /// </summary>
        public int PruneConversationEvidenceBefore(DateTime utcCutoff)
        {
            lock (_gate)
            {
                try
                {
                    using var del = Conn.CreateCommand();
                    del.CommandText = "DELETE FROM DocumentEvidence WHERE CapturedUtc < @cutoff";
                    // DocumentEvidence times are UTC "o" strings, so the cutoff is converted to
                    // UTC and formatted the same way. Its deleted count is not added to the return
                    // value.
                    del.Parameters.AddWithValue("@cutoff", utcCutoff.ToUniversalTime().ToString("o"));
                    del.ExecuteNonQuery();
                    using var cmd = Conn.CreateCommand();
                    cmd.CommandText = "DELETE FROM ConversationEvidence WHERE CapturedUtc < @cutoff";
                    // Same lexical format as written on insert, so the string comparison holds.
                    cmd.Parameters.AddWithValue("@cutoff", FormatSortableUtc(utcCutoff));
                    // Returns only the number of ConversationEvidence rows deleted.
                    return cmd.ExecuteNonQuery();
                }
                catch (SqliteException ex)
                {
                    Logger.Warn("[ConversationEvidence] prune failed: " + ex.Message);
                    return 0;
                }
            }
        }

        /// <summary>
        /// Clears ONLY DeepContext on every row whose local date is older than the
        /// cutoff's local date. The rest of the Activities row is left untouched.
        /// </summary>
        public int PruneActivityDeepContextBefore(DateTime utcCutoff)
        {
            // A Local cutoff is converted to UTC. A Utc or Unspecified value is taken as already
            // UTC.
            DateTime cutoffUtc = utcCutoff.Kind == DateTimeKind.Local
                ? utcCutoff.ToUniversalTime()
                : DateTime.SpecifyKind(utcCutoff, DateTimeKind.Utc);
            // The cutoff is turned back into a local calendar date, because the Activities Date
            // column is compared as a yyyy-MM-dd string.
            string localDate = cutoffUtc.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            lock (_gate)
            {
                try
                {
                    using var cmd = Conn.CreateCommand();
                    // Date < cutoff date keeps the cutoff's own day. Only rows that still have
                    // DeepContext are counted, so the return value is the number actually cleared.
                    cmd.CommandText = "UPDATE Activities SET DeepContext = NULL "
                                    + "WHERE DeepContext IS NOT NULL AND Date < @date";
                    cmd.Parameters.AddWithValue("@date", localDate);
                    return cmd.ExecuteNonQuery();
                }
                catch (SqliteException ex)
                {
                    Logger.Warn("[ConversationEvidence] screen context prune failed: " + ex.Message);
                    return 0;
                }
            }
        }

        // ---------------------------------------------- AI block notes ----

        public void UpsertAiBlockNote(AiBlockNote note)
        {
            lock (_gate)
            {
                using var cmd = Conn.CreateCommand();
                // ON CONFLICT requires a unique constraint over (Date, StartTime, EndTime). A
                // second note for the same block updates the existing row instead of adding
                // another.
                cmd.CommandText = @"INSERT INTO AiBlockNotes
                    (Date, StartTime, EndTime, Description, ProjectName, Outcome, UpdatedUtc)
                    VALUES (@date, @start, @end, @desc, @proj, @outcome, @utc)
                    ON CONFLICT(Date, StartTime, EndTime) DO UPDATE SET
                        Description = excluded.Description,
                        ProjectName = excluded.ProjectName,
                        Outcome = excluded.Outcome,
                        UpdatedUtc = excluded.UpdatedUtc";
                cmd.Parameters.AddWithValue("@date", note.Date);
                // Both times go through BlockTime.Format, so a block only matches an existing row
                // when it formats to the same text.
                cmd.Parameters.AddWithValue("@start", BlockTime.Format(note.StartTime));
                cmd.Parameters.AddWithValue("@end", BlockTime.Format(note.EndTime));
                cmd.Parameters.AddWithValue("@desc", note.Description ?? "");
                cmd.Parameters.AddWithValue("@proj", (object?)note.ProjectName ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@outcome", note.Outcome ?? "");
                cmd.Parameters.AddWithValue("@utc", FormatSortableUtc(
                    note.UpdatedUtc == default ? DateTime.UtcNow : note.UpdatedUtc));
                cmd.ExecuteNonQuery();
            }
        }
    }
}
