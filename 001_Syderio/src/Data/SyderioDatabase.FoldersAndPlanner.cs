/*
 * Stores and loads, in SQLite, the mappings from OutlookPath folders to disk paths, planner tasks,
 * per-file read offsets for the planner event log, records of reminders already shown, and a queue
 * of pending project stage changes. Each public method takes the lock on _gate for its whole
 * command, so the reader and command are disposed before another thread can use Conn. Folder
 * mapping rows are turned into objects by ReadFolderMapping, which reads columns by position,
 * while planner task rows are read by column name in ReadPlannerTask. GetFolderMapping,
 * ApplyFolderMappingDiskMigration and RestoreFolderMappingAfterMigration form a pair: a row
 * snapshot taken before a disk migration can be written back to undo it.
 */
using System;
using System.Collections.Generic;
using Syderio.Models;
using Syderio.Modules.Planner.Models;
using Microsoft.Data.Sqlite;

namespace Syderio.Data;

public partial class SyderioDatabase
{
    /// <summary>Task notes are stored in the same JSON form as the planner's event log.</summary>
    private static readonly System.Text.Json.JsonSerializerOptions _plannerJson = PlannerEvent.JsonOptions;

    /// <summary>
    /// Reads by column position, so it only works with a SELECT that lists Id, OutlookPath,
    /// OutlookName, DiskPath, LastArchiveDate, IsResolved, IsOrphan, IsIgnored, Migrated in that
    /// order, as both queries below do. A NULL IsResolved counts as true, while a NULL in the other
    /// three flags counts as false; any non-zero integer is true.
    /// </summary>
    private static FolderMapping ReadFolderMapping(SqliteDataReader reader) => new()
    {
        Id              = reader.GetInt64(0),
        OutlookPath     = reader.GetString(1),
        OutlookName     = reader.GetString(2),
        DiskPath        = reader.IsDBNull(3) ? null : reader.GetString(3),
        LastArchiveDate = reader.IsDBNull(4) ? null : reader.GetString(4),
        IsResolved      = reader.IsDBNull(5) || reader.GetInt64(5) != 0,
        IsOrphan        = !reader.IsDBNull(6) && reader.GetInt64(6) != 0,
        IsIgnored       = !reader.IsDBNull(7) && reader.GetInt64(7) != 0,
        Migrated        = !reader.IsDBNull(8) && reader.GetInt64(8) != 0
    };

    /// <summary>
    /// Returns every mapping sorted by OutlookName, or an empty list when the table has no rows.
    /// </summary>
    public List<FolderMapping> GetAllFolderMappings()
    {
        lock (_gate)
        {
            var results = new List<FolderMapping>();
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "SELECT Id, OutlookPath, OutlookName, DiskPath, LastArchiveDate, IsResolved, IsOrphan, IsIgnored, Migrated FROM FolderMappings ORDER BY OutlookName";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                results.Add(ReadFolderMapping(reader));
            return results;
        }
    }

    /// <summary>
    /// The ON CONFLICT(OutlookPath) upserts below need a unique key on OutlookPath, so there is at
    /// most one row to read here; null means the path has no mapping.
    /// </summary>
    public FolderMapping? GetFolderMapping(string outlookPath)
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "SELECT Id, OutlookPath, OutlookName, DiskPath, LastArchiveDate, IsResolved, IsOrphan, IsIgnored, Migrated FROM FolderMappings WHERE OutlookPath = @path";
            cmd.Parameters.AddWithValue("@path", outlookPath);
            using var reader = cmd.ExecuteReader();
            return reader.Read() ? ReadFolderMapping(reader) : null;
        }
    }

    /// <summary>
    /// A conflict on an existing path updates only DiskPath and LastArchiveDate, so its OutlookName
    /// and all four flags keep their stored values. A new row gets only these four columns, and its
    /// flags are whatever the table assigns when they are left out.
    /// </summary>
    public void SaveFolderMapping(FolderMapping mapping)
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO FolderMappings (OutlookPath, OutlookName, DiskPath, LastArchiveDate)
                VALUES (@path, @name, @disk, @lastDate)
                ON CONFLICT(OutlookPath) DO UPDATE SET
                    DiskPath = @disk,
                    LastArchiveDate = @lastDate
                """;
            cmd.Parameters.AddWithValue("@path", mapping.OutlookPath);
            cmd.Parameters.AddWithValue("@name", mapping.OutlookName);
            // A null DiskPath or LastArchiveDate must become DBNull.Value, since a plain null
            // parameter value is rejected by the SQLite provider.
            cmd.Parameters.AddWithValue("@disk", (object?)mapping.DiskPath ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@lastDate", (object?)mapping.LastArchiveDate ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Writes a cached mapping and always leaves it with IsOrphan 0 and Migrated 1.
    /// </summary>
    public void UpsertFolderMappingFromCache(FolderMapping mapping)
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            // @ignored is used only in the INSERT branch: if the path already exists, its
            // IsIgnored is kept. For example, a cached mapping with IsIgnored true over a stored
            // row with IsIgnored 0 leaves the row at 0.
            cmd.CommandText = """
                INSERT INTO FolderMappings
                    (OutlookPath, OutlookName, DiskPath, LastArchiveDate, IsResolved, IsOrphan, IsIgnored, Migrated)
                VALUES
                    (@path, @name, @disk, @lastDate, @resolved, 0, @ignored, 1)
                ON CONFLICT(OutlookPath) DO UPDATE SET
                    OutlookName     = @name,
                    DiskPath        = @disk,
                    LastArchiveDate = @lastDate,
                    IsResolved      = @resolved,
                    IsOrphan        = 0,
                    Migrated        = 1
                """;
            cmd.Parameters.AddWithValue("@path",     mapping.OutlookPath);
            cmd.Parameters.AddWithValue("@name",     mapping.OutlookName);
            cmd.Parameters.AddWithValue("@disk",     (object?)mapping.DiskPath ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@lastDate", (object?)mapping.LastArchiveDate ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@resolved", mapping.IsResolved ? 1 : 0);
            cmd.Parameters.AddWithValue("@ignored",  mapping.IsIgnored  ? 1 : 0);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Points a path at a new disk location and sets it as migrated and not orphaned. An existing
    /// row keeps its OutlookName, LastArchiveDate and IsIgnored. A new row starts with IsIgnored 0
    /// and no LastArchiveDate.
    /// </summary>
    public void ApplyFolderMappingDiskMigration(string outlookPath, string outlookName,
                                                 string diskPath, bool isResolved)
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO FolderMappings
                    (OutlookPath, OutlookName, DiskPath, IsResolved, IsOrphan, IsIgnored, Migrated)
                VALUES
                    (@path, @name, @disk, @resolved, 0, 0, 1)
                ON CONFLICT(OutlookPath) DO UPDATE SET
                    DiskPath   = @disk,
                    IsResolved = @resolved,
                    IsOrphan   = 0,
                    Migrated   = 1
                """;
            cmd.Parameters.AddWithValue("@path",     outlookPath);
            cmd.Parameters.AddWithValue("@name",     outlookName);
            cmd.Parameters.AddWithValue("@disk",     diskPath);
            cmd.Parameters.AddWithValue("@resolved", isResolved ? 1 : 0);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Undoes ApplyFolderMappingDiskMigration using a snapshot from GetFolderMapping. A null
    /// snapshot means no row existed before, so the row for outlookPath is deleted. Otherwise every
    /// column of the snapshot is written back.
    /// </summary>
    public void RestoreFolderMappingAfterMigration(FolderMapping? original, string outlookPath)
    {
        lock (_gate)
        {
            if (original is null)
            {
                // Calls DeleteFolderMappingByPath while holding _gate. This works because a C#
                // lock can be taken again by the thread that already holds it.
                DeleteFolderMappingByPath(outlookPath);
                return;
            }
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO FolderMappings
                    (OutlookPath, OutlookName, DiskPath, LastArchiveDate, IsResolved, IsOrphan, IsIgnored, Migrated)
                VALUES
                    (@path, @name, @disk, @lastDate, @resolved, @orphan, @ignored, @migrated)
                ON CONFLICT(OutlookPath) DO UPDATE SET
                    OutlookName     = @name,
                    DiskPath        = @disk,
                    LastArchiveDate = @lastDate,
                    IsResolved      = @resolved,
                    IsOrphan        = @orphan,
                    IsIgnored       = @ignored,
                    Migrated        = @migrated
                """;
            // The key comes from original.OutlookPath, not from the outlookPath argument, so the
            // restored row is the one the snapshot was read for.
            cmd.Parameters.AddWithValue("@path",     original.OutlookPath);
            cmd.Parameters.AddWithValue("@name",     original.OutlookName);
            cmd.Parameters.AddWithValue("@disk",     (object?)original.DiskPath ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@lastDate", (object?)original.LastArchiveDate ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@resolved", original.IsResolved ? 1 : 0);
            cmd.Parameters.AddWithValue("@orphan",   original.IsOrphan   ? 1 : 0);
            cmd.Parameters.AddWithValue("@ignored",  original.IsIgnored  ? 1 : 0);
            cmd.Parameters.AddWithValue("@migrated", original.Migrated   ? 1 : 0);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Each of the Mark methods updates one flag by row Id. An unknown Id changes nothing and
    /// raises no error.
    /// </summary>
    public void MarkFolderMappingOrphan(long id, bool isOrphan)
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "UPDATE FolderMappings SET IsOrphan = @v WHERE Id = @id";
            cmd.Parameters.AddWithValue("@v",  isOrphan ? 1 : 0);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }
    }

    public void MarkFolderMappingIgnored(long id, bool isIgnored)
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "UPDATE FolderMappings SET IsIgnored = @v WHERE Id = @id";
            cmd.Parameters.AddWithValue("@v",  isIgnored ? 1 : 0);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Migrated defaults to true, so a call with only the Id marks the row as migrated.
    /// </summary>
    public void MarkFolderMappingMigrated(long id, bool migrated = true)
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "UPDATE FolderMappings SET Migrated = @v WHERE Id = @id";
            cmd.Parameters.AddWithValue("@v",  migrated ? 1 : 0);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Deletes by surrogate Id. DeleteFolderMappingByPath does the same by OutlookPath.
    /// </summary>
    public void DeleteFolderMapping(long id)
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "DELETE FROM FolderMappings WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }
    }

    public void DeleteFolderMappingByPath(string outlookPath)
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "DELETE FROM FolderMappings WHERE OutlookPath = @path";
            cmd.Parameters.AddWithValue("@path", outlookPath);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Updates an existing row only. If the path has no mapping, no row is created.
    /// </summary>
    public void SetFolderMappingResolved(string outlookPath, bool isResolved)
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "UPDATE FolderMappings SET IsResolved = @v WHERE OutlookPath = @path";
            cmd.Parameters.AddWithValue("@v",    isResolved ? 1 : 0);
            cmd.Parameters.AddWithValue("@path", outlookPath);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The date is stored exactly as the string given, with no parsing or formatting. A path with
    /// no row is left unmapped.
    /// </summary>
    public void UpdateFolderMappingLastArchiveDate(string outlookPath, string date)
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "UPDATE FolderMappings SET LastArchiveDate = @date WHERE OutlookPath = @path";
            cmd.Parameters.AddWithValue("@date", date);
            cmd.Parameters.AddWithValue("@path", outlookPath);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// SELECT * works here because ReadPlannerTask looks up each column by name, so the result does
    /// not depend on column order.
    /// </summary>
    public IReadOnlyList<PlannerTask> GetAllPlannerTasks()
    {
        lock (_gate)
        {
            var list = new List<PlannerTask>();
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM PlannerTasks";
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(ReadPlannerTask(r));
            return list;
        }
    }

    /// <summary>
    /// Ids are stored as Guid.ToString() text, so the lookup must format the Guid the same way as
    /// UpsertPlannerTask does.
    /// </summary>
    public PlannerTask? GetPlannerTask(Guid id)
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM PlannerTasks WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", id.ToString());
            using var r = cmd.ExecuteReader();
            return r.Read() ? ReadPlannerTask(r) : null;
        }
    }

    /// <summary>
    /// On a conflict on Id, every column is overwritten, including CreatedAt and CreatedBy. Callers
    /// therefore need to pass the full current task, not just the fields that changed.
    /// </summary>
    public void UpsertPlannerTask(PlannerTask t)
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO PlannerTasks
                (Id, TenantId, ProjectName, Title, AssignedTo, StartBy, Status,
                 NotesJson, CreatedAt, CreatedBy, UpdatedAt, CompletionDate,
                 MarkedDoneBy, DeletedAt, DeletedBy, ReminderDate, ReminderRequested)
                VALUES (@id, @tenant, @proj, @title, @asg, @start, @status,
                        @notes, @createdAt, @createdBy, @updatedAt, @completed,
                        @markedDone, @deletedAt, @deletedBy, @remDate, @remReq)
                ON CONFLICT(Id) DO UPDATE SET
                    TenantId=@tenant, ProjectName=@proj, Title=@title, AssignedTo=@asg,
                    StartBy=@start, Status=@status, NotesJson=@notes,
                    CreatedAt=@createdAt, CreatedBy=@createdBy, UpdatedAt=@updatedAt,
                    CompletionDate=@completed, MarkedDoneBy=@markedDone,
                    DeletedAt=@deletedAt, DeletedBy=@deletedBy,
                    ReminderDate=@remDate, ReminderRequested=@remReq
                """;
            cmd.Parameters.AddWithValue("@id",       t.Id.ToString());
            cmd.Parameters.AddWithValue("@tenant",   t.TenantId.ToString());
            cmd.Parameters.AddWithValue("@proj",     (object?)t.ProjectName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@title",    t.Title);
            cmd.Parameters.AddWithValue("@asg",      (object?)t.AssignedTo ?? DBNull.Value);
            // StartBy and ReminderDate are stored as yyyy-MM-dd text. For example, March 5 2024 is
            // stored as "2024-03-05".
            cmd.Parameters.AddWithValue("@start",    (object?)t.StartBy?.ToString("yyyy-MM-dd") ?? DBNull.Value);
            // Status is stored as the enum member name, and ReadPlannerTask parses it back by
            // name. Renaming a PlannerStatus member would make existing rows fail to load.
            cmd.Parameters.AddWithValue("@status",   t.Status.ToString());
            // Notes are stored as JSON using the planner event options, and ReadPlannerTask reads
            // them back with the same options.
            cmd.Parameters.AddWithValue("@notes",    System.Text.Json.JsonSerializer.Serialize(t.Notes, _plannerJson));
            // CreatedAt and UpdatedAt are converted to UTC and stored in round-trip "o" form,
            // which keeps the kind marker and ticks.
            cmd.Parameters.AddWithValue("@createdAt", t.CreatedAt.ToUniversalTime().ToString("o"));
            cmd.Parameters.AddWithValue("@createdBy", (object?)t.CreatedBy ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@updatedAt", t.UpdatedAt.ToUniversalTime().ToString("o"));
            cmd.Parameters.AddWithValue("@completed", (object?)t.CompletionDate?.ToString("o") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@markedDone",(object?)t.MarkedDoneBy ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@deletedAt", (object?)t.DeletedAt?.ToString("o") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@deletedBy", (object?)t.DeletedBy ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@remDate",   (object?)t.ReminderDate?.ToString("yyyy-MM-dd") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@remReq",    t.ReminderRequested ? 1 : 0);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Removes the row outright, whereas DeletedAt and DeletedBy are only set through
    /// UpsertPlannerTask.
    /// </summary>
    public void DeletePlannerTaskHard(Guid id)
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "DELETE FROM PlannerTasks WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", id.ToString());
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns the stored byte offset for an event-log file key. A missing row or NULL gives 0,
    /// which means reading from the start. ExecuteScalar returns null when no row matches, and
    /// Convert.ToInt64 accepts the boxed integer type that SQLite returns.
    /// </summary>
    public long GetPlannerCursor(string fileKey)
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "SELECT ByteOffset FROM PlannerEventCursor WHERE FileKey = @k";
            cmd.Parameters.AddWithValue("@k", fileKey);
            var v = cmd.ExecuteScalar();
            return v is null or DBNull ? 0 : Convert.ToInt64(v);
        }
    }

    /// <summary>
    /// Inserts the offset or replaces the one for the same FileKey. This relies on FileKey being
    /// the table's unique key.
    /// </summary>
    public void SetPlannerCursor(string fileKey, long offset)
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO PlannerEventCursor (FileKey, ByteOffset) VALUES (@k, @o)
                                ON CONFLICT(FileKey) DO UPDATE SET ByteOffset = @o
                """;
            cmd.Parameters.AddWithValue("@k", fileKey);
            cmd.Parameters.AddWithValue("@o", offset);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Checks whether a row exists for this task and calendar day. ExecuteScalar returns null when
    /// no row matches, so any row counts as shown.
    /// </summary>
    public bool HasShownReminder(Guid taskId, DateOnly day)
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "SELECT 1 FROM PlannerReminderShown WHERE TaskId = @id AND DateKey = @d";
            cmd.Parameters.AddWithValue("@id", taskId.ToString());
            cmd.Parameters.AddWithValue("@d",  day.ToString("yyyy-MM-dd"));
            return cmd.ExecuteScalar() is not null;
        }
    }

    /// <summary>
    /// INSERT OR IGNORE turns a constraint clash into a no-op instead of an error. The day uses the
    /// same yyyy-MM-dd key as HasShownReminder, so the two calls match each other.
    /// </summary>
    public void MarkReminderShown(Guid taskId, DateOnly day)
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "INSERT OR IGNORE INTO PlannerReminderShown (TaskId, DateKey) VALUES (@id, @d)";
            cmd.Parameters.AddWithValue("@id", taskId.ToString());
            cmd.Parameters.AddWithValue("@d",  day.ToString("yyyy-MM-dd"));
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Each column is found by name. Id, TenantId, Title, Status, NotesJson, CreatedAt, UpdatedAt
    /// and ReminderRequested are read without a NULL check, so a NULL in any of them throws. Notes
    /// that deserialize to null become an empty list. Every DateTime is converted to UTC after
    /// parsing. ReminderRequested is true only for the value 1.
    /// </summary>
    private static PlannerTask ReadPlannerTask(SqliteDataReader r) => new()
    {
        Id = Guid.Parse(r.GetString(r.GetOrdinal("Id"))),
        TenantId = Guid.Parse(r.GetString(r.GetOrdinal("TenantId"))),
        ProjectName = r.IsDBNull(r.GetOrdinal("ProjectName")) ? null : r.GetString(r.GetOrdinal("ProjectName")),
        Title = r.GetString(r.GetOrdinal("Title")),
        AssignedTo = r.IsDBNull(r.GetOrdinal("AssignedTo")) ? null : r.GetString(r.GetOrdinal("AssignedTo")),
        StartBy = r.IsDBNull(r.GetOrdinal("StartBy")) ? null : DateOnly.Parse(r.GetString(r.GetOrdinal("StartBy"))),
        Status = Enum.Parse<PlannerStatus>(r.GetString(r.GetOrdinal("Status"))),
        Notes = System.Text.Json.JsonSerializer.Deserialize<List<PlannerNote>>(
                    r.GetString(r.GetOrdinal("NotesJson")), _plannerJson) ?? new(),
        CreatedAt = DateTime.Parse(r.GetString(r.GetOrdinal("CreatedAt"))).ToUniversalTime(),
        CreatedBy = r.IsDBNull(r.GetOrdinal("CreatedBy")) ? null : r.GetString(r.GetOrdinal("CreatedBy")),
        UpdatedAt = DateTime.Parse(r.GetString(r.GetOrdinal("UpdatedAt"))).ToUniversalTime(),
        CompletionDate = r.IsDBNull(r.GetOrdinal("CompletionDate")) ? null : DateTime.Parse(r.GetString(r.GetOrdinal("CompletionDate"))).ToUniversalTime(),
        MarkedDoneBy = r.IsDBNull(r.GetOrdinal("MarkedDoneBy")) ? null : r.GetString(r.GetOrdinal("MarkedDoneBy")),
        DeletedAt = r.IsDBNull(r.GetOrdinal("DeletedAt")) ? null : DateTime.Parse(r.GetString(r.GetOrdinal("DeletedAt"))).ToUniversalTime(),
        DeletedBy = r.IsDBNull(r.GetOrdinal("DeletedBy")) ? null : r.GetString(r.GetOrdinal("DeletedBy")),
        ReminderDate = r.IsDBNull(r.GetOrdinal("ReminderDate")) ? null : DateOnly.Parse(r.GetString(r.GetOrdinal("ReminderDate"))),
        ReminderRequested = r.GetInt64(r.GetOrdinal("ReminderRequested")) == 1
    };

    /// <summary>
    /// Queues a stage change with the current UTC time in "o" form. The row Id is left for the
    /// table to assign, and GetPendingStageActions orders by that Id.
    /// </summary>
    public void EnqueuePendingStageAction(Guid projectId, int newStage)
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO PendingStageActions (ProjectId, NewStage, AttemptedAt)
                                VALUES (@p, @s, @t)
                """;
            cmd.Parameters.AddWithValue("@p", projectId.ToString());
            cmd.Parameters.AddWithValue("@s", newStage);
            cmd.Parameters.AddWithValue("@t", DateTime.UtcNow.ToString("o"));
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns queued actions oldest Id first, for a caller to replay and then remove one by one
    /// with DeletePendingStageAction.
    /// </summary>
    public List<(long Id, Guid ProjectId, int NewStage, DateTime AttemptedAt)> GetPendingStageActions()
    {
        lock (_gate)
        {
            var list = new List<(long, Guid, int, DateTime)>();
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "SELECT Id, ProjectId, NewStage, AttemptedAt FROM PendingStageActions ORDER BY Id";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // A row whose ProjectId is not a valid Guid is skipped but stays in the table. It
                // is never returned, so DeletePendingStageAction cannot reach it through this
                // list.
                if (!Guid.TryParse(r.GetString(1), out var gid)) continue;
                // NewStage is read as a 64-bit integer and cast to int. An AttemptedAt value that
                // cannot be parsed becomes DateTime.MinValue instead of dropping the row.
                list.Add((r.GetInt64(0), gid, (int)r.GetInt64(2),
                          DateTime.TryParse(r.GetString(3), out var dt) ? dt : DateTime.MinValue));
            }
            return list;
        }
    }

    /// <summary>
    /// Removes one queued action by its Id. An Id that is not present changes nothing.
    /// </summary>
    public void DeletePendingStageAction(long id)
    {
        lock (_gate)
        {
            using var cmd = Conn.CreateCommand();
            cmd.CommandText = "DELETE FROM PendingStageActions WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }
    }
}
