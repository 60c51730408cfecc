/*
 * Gives the database a one-time random identity and keeps a protected audit copy of every activity
 * row as captured. One transaction creates both tables. It backfills existing Activities rows,
 * marking them legacy with no project or confidence. It adds a trigger that copies each new
 * Activities insert with its project and confidence, plus triggers that abort any update or delete
 * of audit rows. The Activities table must already exist, since both the backfill and the capture
 * trigger read it.
 */
using Microsoft.Data.Sqlite;

namespace Syderio.Services;

/// <summary>
/// Database identity and append-only activity capture audit schema.
/// </summary>
internal static class TimesheetCaptureAudit
{
    internal static void EnsureSchema(SqliteConnection connection)
    {
        // The connection must be open. If any statement fails, the transaction is disposed without
        // Commit and rolls back, so no half-built schema is left.
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Every statement is safe to rerun. IF NOT EXISTS skips existing objects. INSERT OR IGNORE
        // keeps the first DatabaseId and, through the UNIQUE ActivityId, skips activities already
        // audited. The trigger's plain INSERT has no such guard, so an Activities insert whose Id
        // already has an audit row fails together with its audit insert.
        command.CommandText =
            """
            CREATE TABLE IF NOT EXISTS TimesheetAuditIdentity (
                Singleton INTEGER PRIMARY KEY CHECK (Singleton = 1),
                DatabaseId TEXT NOT NULL
            );
            INSERT OR IGNORE INTO TimesheetAuditIdentity VALUES (1, lower(hex(randomblob(16))));
            CREATE TABLE IF NOT EXISTS ActivityCaptureAudit (
                AuditId TEXT PRIMARY KEY,
                ActivityId INTEGER NOT NULL UNIQUE,
                Timestamp TEXT NOT NULL,
                Date TEXT NOT NULL,
                ProcessName TEXT NOT NULL,
                WindowTitle TEXT,
                Detail TEXT,
                ProjectAtCapture TEXT,
                ConfidenceAtCapture TEXT,
                IsIdle INTEGER NOT NULL,
                Machine TEXT,
                CaptureReason TEXT,
                EvidenceOrigin TEXT NOT NULL,
                PreservedUtc TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS IX_ActivityCaptureAudit_Date ON ActivityCaptureAudit(Date);
            INSERT OR IGNORE INTO ActivityCaptureAudit
                (AuditId, ActivityId, Timestamp, Date, ProcessName, WindowTitle, Detail,
                 ProjectAtCapture, ConfidenceAtCapture, IsIdle, Machine, CaptureReason,
                 EvidenceOrigin, PreservedUtc)
            SELECT lower(hex(randomblob(16))), Id, Timestamp, Date, ProcessName, WindowTitle, Detail,
                   NULL, NULL, IsIdle, Machine, CaptureReason, 'legacy_capture_original_allocation_unknown',
                   strftime('%Y-%m-%dT%H:%M:%fZ', 'now')
            FROM Activities;
            CREATE TRIGGER IF NOT EXISTS CaptureActivityAudit AFTER INSERT ON Activities
            BEGIN
                INSERT INTO ActivityCaptureAudit
                    (AuditId, ActivityId, Timestamp, Date, ProcessName, WindowTitle, Detail,
                     ProjectAtCapture, ConfidenceAtCapture, IsIdle, Machine, CaptureReason,
                     EvidenceOrigin, PreservedUtc)
                VALUES (lower(hex(randomblob(16))), NEW.Id, NEW.Timestamp, NEW.Date, NEW.ProcessName,
                        NEW.WindowTitle, NEW.Detail, NEW.ProjectName, NEW.Confidence, NEW.IsIdle,
                        NEW.Machine, NEW.CaptureReason, 'captured', strftime('%Y-%m-%dT%H:%M:%fZ', 'now'));
            END;
            CREATE TRIGGER IF NOT EXISTS PreserveCaptureAuditUpdate BEFORE UPDATE ON ActivityCaptureAudit
            BEGIN SELECT RAISE(ABORT, 'Original capture audit is append-only'); END;
            CREATE TRIGGER IF NOT EXISTS PreserveCaptureAuditDelete BEFORE DELETE ON ActivityCaptureAudit
            BEGIN SELECT RAISE(ABORT, 'Original capture audit is append-only'); END;
            """;
        command.ExecuteNonQuery();
        transaction.Commit();
    }
}
