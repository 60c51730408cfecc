/*
 * Brings the local SQLite database up to CURRENT_DB_VERSION by running, in order, each numbered
 * schema or data step above the stored version, and stamping the version after each step. Most
 * steps create tables or indexes with IF NOT EXISTS, or add columns inside try/catch, so repeating
 * a step is harmless. The two Outlook retirement routines read the learned rules and activity rows
 * first, outside any transaction. They then archive the matching rules into
 * RetiredAllocationMemory, delete them, and reset the matching activity rows in a single
 * transaction. The public Run…Cleanup wrappers run the same work under the _gate lock.
 */
using Syderio.Models;
using Syderio.Services;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace Syderio.Data
{
    public partial class SyderioDatabase : IDisposable
    {
        /// <summary>
        /// Each step is guarded by "v &lt; N" and ends with SetDbVersion(N). A step whose un-caught
        /// statement throws stops the method before its stamp, so the next launch resumes at that
        /// step. Steps whose statements sit in try/catch stamp their version even when a statement
        /// fails.
        /// </summary>
        private void RunMigrations()
        {
            // The stored version is read once, and every later test compares against this value
            // rather than against the stamps written along the way. For example, a stored 5 runs
            // steps 6 through 29, then the final CURRENT_DB_VERSION block, in that order.
            int v = GetDbVersion();
            if (v < 2)
            {
                // A fresh database already holding this table makes the IF NOT EXISTS a no-op, so
                // re-running the step changes nothing.
                Execute(@"CREATE TABLE IF NOT EXISTS ProjectRoots (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Path TEXT NOT NULL,
                Marker TEXT NOT NULL,
                ProjectName TEXT,
                RootType TEXT NOT NULL DEFAULT 'extract'
            )");
                SetDbVersion(2);
            }
            if (v < 3)
            {
                // SQLite's ALTER TABLE ADD COLUMN has no IF NOT EXISTS form and throws when the
                // column already exists. The catch turns that error, or any other, into a warning,
                // and version 3 is still stamped.
                try { Execute("ALTER TABLE TimeBlocks ADD COLUMN Description TEXT DEFAULT ''"); }
                catch (Exception ex) { Syderio.Helpers.Logger.Warn("Migration v3 (Description column): " + ex.Message); }
                SetDbVersion(3);
            }
            if (v < 4)
            {
                // The UNIQUE constraint on OutlookPath allows at most one mapping row per Outlook
                // folder path.
                Execute(@"CREATE TABLE IF NOT EXISTS FolderMappings (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                OutlookPath TEXT NOT NULL UNIQUE,
                OutlookName TEXT NOT NULL,
                DiskPath TEXT,
                Skip INTEGER DEFAULT 0,
                LastArchiveDate TEXT
            )");
                SetDbVersion(4);
            }
            if (v < 5)
            {
                Execute(@"CREATE TABLE IF NOT EXISTS ThresholdDismissals (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ProjectName TEXT NOT NULL,
                DismissedAt TEXT NOT NULL,
                DismissUntil TEXT,
                IsPermanent INTEGER DEFAULT 0
            )");
                SetDbVersion(5);
            }
            if (v < 6)
            {
                // Planner: local cache of shared project tasks.
                Execute(@"CREATE TABLE IF NOT EXISTS PlannerTasks (
                Id TEXT PRIMARY KEY,
                TenantId TEXT NOT NULL,
                ProjectName TEXT,
                Title TEXT NOT NULL,
                AssignedTo TEXT,
                StartBy TEXT,
                Status TEXT NOT NULL,
                NotesJson TEXT NOT NULL DEFAULT '[]',
                CreatedAt TEXT NOT NULL,
                CreatedBy TEXT,
                UpdatedAt TEXT NOT NULL,
                CompletionDate TEXT,
                MarkedDoneBy TEXT,
                DeletedAt TEXT,
                DeletedBy TEXT,
                ReminderDate TEXT,
                ReminderRequested INTEGER NOT NULL DEFAULT 0
            )");
                // Both indexes are plain single-column indexes, on Status and on AssignedTo.
                Execute("CREATE INDEX IF NOT EXISTS idx_planner_status ON PlannerTasks(Status)");
                Execute("CREATE INDEX IF NOT EXISTS idx_planner_assigned ON PlannerTasks(AssignedTo)");
                // Per-file read cursor for the planner event log.
                Execute(@"CREATE TABLE IF NOT EXISTS PlannerEventCursor (
                FileKey TEXT PRIMARY KEY,
                ByteOffset INTEGER NOT NULL
            )");
                // Records which task reminders were shown on which day.
                Execute(@"CREATE TABLE IF NOT EXISTS PlannerReminderShown (
                TaskId TEXT NOT NULL,
                DateKey TEXT NOT NULL,
                PRIMARY KEY (TaskId, DateKey)
            )");
                SetDbVersion(6);
            }
            if (v < 7)
            {
                // Stage-gated work: the project stage on each time block, plus a queue of
                // pending stage changes.
                try { Execute("ALTER TABLE TimeBlocks ADD COLUMN Stage INTEGER"); }
                catch (Exception ex) { Syderio.Helpers.Logger.Warn("Migration v7 (Stage column): " + ex.Message); }
                // Unlike the column add above it, this CREATE is not wrapped in try/catch, so a
                // failure here leaves the version at 6 and the whole step runs again next launch.
                Execute(@"CREATE TABLE IF NOT EXISTS PendingStageActions (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ProjectId TEXT NOT NULL,
                NewStage INTEGER NOT NULL,
                AttemptedAt TEXT NOT NULL
            )");
                SetDbVersion(7);
            }
            if (v < 8)
            {
                // Machine identity per timesheet entry and per activity.
                try { Execute("ALTER TABLE TimeBlocks ADD COLUMN Machine TEXT"); }
                catch (Exception ex) { Syderio.Helpers.Logger.Warn("Migration v8 (Machine column): " + ex.Message); }
                // Each ALTER has its own try/catch, so a failure on TimeBlocks does not stop the
                // Activities column from being added.
                try { Execute("ALTER TABLE Activities ADD COLUMN Machine TEXT"); }
                catch (Exception ex) { Syderio.Helpers.Logger.Warn("Migration v8 (Activities.Machine column): " + ex.Message); }
                SetDbVersion(8);
            }
            if (v < 9)
            {
                // Retire the removed "Don't Copy" folder rule.
                try { Execute("DELETE FROM FolderMappings WHERE Skip=1"); }
                catch (Exception ex) { Syderio.Helpers.Logger.Warn("Migration v9 (drop Don't Copy rows): " + ex.Message); }
                SetDbVersion(9);
            }
            if (v < 10)
            {
                // Per-(project, user, stage) pick counts for the stage-choice prompt.
                Execute(@"CREATE TABLE IF NOT EXISTS StageChoiceCounters (
                ProjectId TEXT NOT NULL,
                UserId TEXT NOT NULL,
                Stage INTEGER NOT NULL,
                PickCount INTEGER NOT NULL DEFAULT 0,
                Decision TEXT,
                AsOfCurrentStage INTEGER,
                LastPickAt TEXT NOT NULL,
                PRIMARY KEY (ProjectId, UserId, Stage)
            )");
                SetDbVersion(10);
            }
            if (v < 11)
            {
                // Idempotent column adds; a failure (e.g. the column already exists) is only logged.
                try { Execute("ALTER TABLE FolderMappings ADD COLUMN IsResolved INTEGER DEFAULT 1"); }
                catch (Exception ex) { Syderio.Helpers.Logger.Warn("Migration v11 (IsResolved column): " + ex.Message); }
                try { Execute("ALTER TABLE FolderMappings ADD COLUMN IsOrphan INTEGER DEFAULT 0"); }
                catch (Exception ex) { Syderio.Helpers.Logger.Warn("Migration v11 (IsOrphan column): " + ex.Message); }
                try { Execute("ALTER TABLE FolderMappings ADD COLUMN IsIgnored INTEGER DEFAULT 0"); }
                catch (Exception ex) { Syderio.Helpers.Logger.Warn("Migration v11 (IsIgnored column): " + ex.Message); }
                try { Execute("ALTER TABLE FolderMappings ADD COLUMN Migrated INTEGER DEFAULT 0"); }
                catch (Exception ex) { Syderio.Helpers.Logger.Warn("Migration v11 (Migrated column): " + ex.Message); }
                SetDbVersion(11);
            }
            if (v < 12)
            {
                // Per-tag record of the project each signal was last allocated to.
                Execute(@"CREATE TABLE IF NOT EXISTS AllocationMemory (
                AppTag TEXT NOT NULL,
                Signal TEXT NOT NULL,
                ProjectName TEXT NOT NULL,
                Hits INTEGER NOT NULL DEFAULT 1,
                UpdatedUtc TEXT NOT NULL,
                PRIMARY KEY (AppTag, Signal)
            )");
                SetDbVersion(12);
            }
            if (v < 13)
            {
                // Retire learned Outlook rules keyed by sender or by the old "x · y" search form.
                Execute("DELETE FROM AllocationMemory WHERE AppTag='Outlook' AND (Signal LIKE 'from:%' OR Signal LIKE '% · %')");
                SetDbVersion(13);
            }
            if (v < 14)
            {
                // Retire dictation-echo Codex rules and un-stamp the activity rows learned from them.
                Execute(@"DELETE FROM AllocationMemory
                      WHERE AppTag='Codex'
                        AND (Signal='Codex'
                             OR Signal='Dictation'
                             OR Signal LIKE '(%)'
                             OR Signal GLOB 'Codex - [0-9][0-9]:[0-9][0-9]'
                             OR Signal GLOB 'Codex - [0-9]:[0-9][0-9]'
                             OR Signal GLOB 'Codex — [0-9][0-9]:[0-9][0-9]'
                             OR Signal GLOB 'Codex — [0-9]:[0-9][0-9]')");
                // Only rows still marked 'Learned' are reset, so manually set confidences are left
                // alone. IFNULL turns NULL Detail or WindowTitle into '' so that the comparisons
                // yield false rather than NULL.
                Execute(@"UPDATE Activities
                      SET ProjectName=NULL, Confidence='Unknown'
                      WHERE Confidence='Learned'
                        AND (ProcessName='Codex' OR ProcessName='codex')
                        AND (IFNULL(Detail,'')='[Codex] Codex'
                             OR IFNULL(WindowTitle,'') IN ('Codex','Dictation'))");
                SetDbVersion(14);
            }
            if (v < 15)
            {
                // Daily allocation overrides, keyed by date and match key.
                Execute(@"CREATE TABLE IF NOT EXISTS DailyAllocationOverrides (
                Date TEXT NOT NULL,
                MatchKey TEXT NOT NULL,
                ProjectName TEXT NOT NULL,
                UpdatedUtc TEXT NOT NULL,
                PRIMARY KEY (Date, MatchKey)
            )");
                SetDbVersion(15);
            }
            if (v < 16)
            {
                // Shown below. The method archives and deletes broad Outlook rules and resets the
                // matching activity rows in its own transaction.
                RetireUnsafeBroadOutlookAllocations();
                SetDbVersion(16);
            }
            if (v < 17)
            {
                // Version 17 is stamped after this call whether the method retired rules or
                // returned early at its catalogue guard. RunClientParentOutlookCleanup runs the
                // same method later under the _gate lock.
                RetireClientParentOutlookAllocations();
                SetDbVersion(17);
            }
            if (v < 18)
            {
                // Nullable diagnostics column on activities.
                try { Execute("ALTER TABLE Activities ADD COLUMN DeepContext TEXT"); }
                catch (Exception ex) { Syderio.Helpers.Logger.Warn("Migration v18 (DeepContext column): " + ex.Message); }
                SetDbVersion(18);
            }
            if (v < 19)
            {
                // Nullable capture-reason column plus timesheet indexes.
                try { Execute("ALTER TABLE Activities ADD COLUMN CaptureReason TEXT"); }
                catch (Exception ex) { Syderio.Helpers.Logger.Warn("Migration v19 (CaptureReason column): " + ex.Message); }
                // The old single-column date index is dropped in favour of the composite (Date,
                // StartTime) index created next.
                Execute("DROP INDEX IF EXISTS idx_timeblocks_date");
                Execute("CREATE INDEX IF NOT EXISTS idx_timeblocks_date_start ON TimeBlocks(Date, StartTime)");
                Execute("CREATE INDEX IF NOT EXISTS idx_timeblocks_project_date_end ON TimeBlocks(ProjectName, Date DESC, EndTime DESC)");
                // The WHERE clauses make these partial indexes. SQLite uses one only for queries
                // whose own WHERE implies the index condition, for example a lookup that filters
                // IsConfirmed = 1.
                Execute("CREATE INDEX IF NOT EXISTS idx_timeblocks_project_additional_date_end ON TimeBlocks(ProjectName, Date DESC, EndTime DESC) WHERE IsAdditionalTime = 1");
                Execute("CREATE INDEX IF NOT EXISTS idx_timeblocks_unconfirmed_date ON TimeBlocks(Date) WHERE IsConfirmed = 0 AND IsAdditionalTime = 0 AND IsIdle = 0");
                Execute("CREATE INDEX IF NOT EXISTS idx_timeblocks_confirmed_date_start ON TimeBlocks(Date, StartTime) WHERE IsConfirmed = 1");
                SetDbVersion(19);
            }
            if (v < 20)
            {
                // Lineage columns plus an append-only allocation history, seeded from existing blocks.
                try { Execute("ALTER TABLE TimeBlocks ADD COLUMN LogicalBlockId TEXT"); }
                catch (Exception ex) { Syderio.Helpers.Logger.Warn("Migration v20 (LogicalBlockId column): " + ex.Message); }
                try { Execute("ALTER TABLE TimeBlocks ADD COLUMN DecisionChainId TEXT"); }
                catch (Exception ex) { Syderio.Helpers.Logger.Warn("Migration v20 (DecisionChainId column): " + ex.Message); }
                // Each row records one allocation decision. SupersedesHistoryId can point to an
                // earlier row's Id, and TxGroupId groups rows written together.
                Execute(@"CREATE TABLE IF NOT EXISTS TimeBlockAllocationHistory (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                LogicalBlockId TEXT NOT NULL,
                DecisionChainId TEXT NOT NULL,
                SupersedesHistoryId INTEGER,
                TxGroupId TEXT NOT NULL,
                OccurredUtc TEXT NOT NULL,
                MutationKind TEXT NOT NULL,
                EventSource TEXT NOT NULL,
                ActorType TEXT NOT NULL,
                ActorId TEXT,
                BasisType TEXT NOT NULL,
                BasisKey TEXT,
                Date TEXT NOT NULL,
                StartTime TEXT NOT NULL,
                EndTime TEXT NOT NULL,
                ProjectName TEXT,
                Confidence TEXT NOT NULL,
                IsConfirmed INTEGER NOT NULL,
                PhysicalBlockRowId INTEGER,
                MetadataJson TEXT
            )");
                Execute("CREATE INDEX IF NOT EXISTS idx_timeblocks_logical ON TimeBlocks(LogicalBlockId)");
                Execute("CREATE INDEX IF NOT EXISTS idx_timeblocks_chain ON TimeBlocks(DecisionChainId)");
                Execute("CREATE INDEX IF NOT EXISTS idx_timeblock_history_chain_id ON TimeBlockAllocationHistory(DecisionChainId, Id)");
                Execute("CREATE INDEX IF NOT EXISTS idx_timeblock_history_logical_id ON TimeBlockAllocationHistory(LogicalBlockId, Id)");
                Execute("CREATE INDEX IF NOT EXISTS idx_timeblock_history_tx_group ON TimeBlockAllocationHistory(TxGroupId)");
                // Seeding runs after the table and its indexes exist and before the stamp. If it
                // throws, the version stays at 19 and the whole step, with its IF NOT EXISTS
                // statements, repeats next launch.
                SeedTimeBlockDecisionHistory();
                SetDbVersion(20);
            }
            if (v < 21)
            {
                // Conversation evidence and per-slot AI notes.
                Execute(@"CREATE TABLE IF NOT EXISTS ConversationEvidence (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Timestamp TEXT NOT NULL,
                Date TEXT NOT NULL,
                ProcessName TEXT NOT NULL,
                AppTag TEXT,
                ProjectChip TEXT,
                ChatTitle TEXT,
                UserMessagesJson TEXT,
                CapturedUtc TEXT NOT NULL,
                Machine TEXT
            )");
                // The embedded CR/LF is plain whitespace inside the SQL and does not change the
                // index.
                Execute("CREATE INDEX IF NOT EXISTS idx_conversation_evidence_date_process\r\n                      ON ConversationEvidence(Date, ProcessName, Timestamp)");
                // The primary key on the slot's (Date, StartTime, EndTime) keeps one note per
                // exact time slot.
                Execute(@"CREATE TABLE IF NOT EXISTS AiBlockNotes (
                Date TEXT NOT NULL,
                StartTime TEXT NOT NULL,
                EndTime TEXT NOT NULL,
                Description TEXT,
                ProjectName TEXT,
                Outcome TEXT,
                UpdatedUtc TEXT NOT NULL,
                PRIMARY KEY (Date, StartTime, EndTime)
            )");
                SetDbVersion(21);
            }
            if (v < 22)
            {
                // Review stamp on learned rules, backfilled from UpdatedUtc; person-keyed rules
                // are retired (a failure retries next launch).
                Execute(@"CREATE TABLE IF NOT EXISTS AllocationMemory (
                AppTag TEXT NOT NULL,
                Signal TEXT NOT NULL,
                ProjectName TEXT NOT NULL,
                Hits INTEGER NOT NULL DEFAULT 1,
                UpdatedUtc TEXT NOT NULL,
                PRIMARY KEY (AppTag, Signal)
            )");
                try { Execute("ALTER TABLE AllocationMemory ADD COLUMN LastConfirmedUtc TEXT"); }
                catch (Exception ex) { Syderio.Helpers.Logger.Warn("Migration v22 (LastConfirmedUtc column): " + ex.Message); }
                // Only rows still NULL are backfilled, so re-running the step keeps any review
                // stamp already set.
                try { Execute("UPDATE AllocationMemory SET LastConfirmedUtc = UpdatedUtc WHERE LastConfirmedUtc IS NULL"); }
                catch (Exception ex) { Syderio.Helpers.Logger.Warn("Migration v22 (LastConfirmedUtc backfill): " + ex.Message); }
                try { RetirePersonKeyedAllocations(); }
                catch (Exception ex) { Syderio.Helpers.Logger.Warn("Migration v22 (person-keyed cleanup, retries next launch): " + ex.Message); }
                SetDbVersion(22);
            }
            if (v < 23)
            {
                // The schema work happens in TimesheetCaptureAudit, which receives the shared
                // connection rather than opening its own.
                TimesheetCaptureAudit.EnsureSchema(Conn);
                SetDbVersion(23);
            }
            if (v < 24)
            {
                // Visible document text, one row per activity id.
                Execute("CREATE TABLE IF NOT EXISTS DocumentEvidence (ActivityId INTEGER PRIMARY KEY, Text TEXT NOT NULL, CapturedUtc TEXT NOT NULL)");
                Execute("CREATE INDEX IF NOT EXISTS idx_document_evidence_utc ON DocumentEvidence(CapturedUtc)");
                SetDbVersion(24);
            }
            if (v < 25)
            {
                // Nullable free-text description on decision-history rows.
                try { Execute("ALTER TABLE TimeBlockAllocationHistory ADD COLUMN Description TEXT"); }
                catch (Exception ex) { Syderio.Helpers.Logger.Warn("Migration v25 (history Description column): " + ex.Message); }
                SetDbVersion(25);
            }
            if (v < 26)
            {
                // Retire generic window rules; a failure retries next launch.
                try { RetireGenericWindowAllocations(); }
                catch (Exception ex) { Syderio.Helpers.Logger.Warn("Migration v26 (generic window rules, retries next launch): " + ex.Message); }
                SetDbVersion(26);
            }
            if (v < 27)
            {
                // Allocation lane; existing rows take the default 'main'.
                try { Execute("ALTER TABLE TimeBlocks ADD COLUMN Lane TEXT NOT NULL DEFAULT 'main'"); }
                catch (Exception ex) { Syderio.Helpers.Logger.Warn("Migration v27 (Lane column): " + ex.Message); }
                SetDbVersion(27);
            }
            if (v < 28)
            {
                // Per-slot AI outcomes, keyed by (Date, StartTime, EndTime) like AiBlockNotes.
                Execute(@"CREATE TABLE IF NOT EXISTS AiSlotOutcomes (
                Date TEXT NOT NULL,
                StartTime TEXT NOT NULL,
                EndTime TEXT NOT NULL,
                Outcome TEXT,
                AiAnswer TEXT,
                ColourReason TEXT,
                ProjectName TEXT,
                Why TEXT,
                GroupsJson TEXT,
                AiCalls INTEGER,
                UpdatedUtc TEXT NOT NULL,
                PRIMARY KEY (Date, StartTime, EndTime)
            )");
                SetDbVersion(28);
            }
            if (v < 29)
            {
                MigrateRemoteSessionWriteback();
                SetDbVersion(29);
            }
            // Any stored version below CURRENT_DB_VERSION reaches this block. For example, a
            // stored 10 runs steps 11 to 29, calls MigrateRemoteSessionWriteback a second time
            // here, then stamps the current version.
            if (v < CURRENT_DB_VERSION)
            {
                // The remote-session writeback check runs again on the way to the current version.
                MigrateRemoteSessionWriteback();
                SetDbVersion(CURRENT_DB_VERSION);
            }
            // v0: fresh database just created with full schema — stamp as current.
            if (v == 0) { SetDbVersion(CURRENT_DB_VERSION); }
        }

        /// <summary>
        /// Two phases. First, readers collect the matching rules and activity ids and are closed
        /// before the transaction opens. Then the transaction creates the archive table if needed,
        /// copies and deletes each rule, resets each activity row, and commits.
        /// </summary>
        private void RetireUnsafeBroadOutlookAllocations()
        {
            // Every Outlook rule is read, and the unsafe test is applied in C# through AppSignal
            // rather than in SQL.
            var unsafeRules = new List<(string Tag, string Signal, string Project, int Hits, string UpdatedUtc)>();
            using (var cmd = Conn.CreateCommand())
            {
                // lower(AppTag) matches the tag in any letter case, so "Outlook" and "outlook"
                // rows are both examined.
                cmd.CommandText = @"SELECT AppTag, Signal, ProjectName, Hits, UpdatedUtc
                                      FROM AllocationMemory
                                      WHERE lower(AppTag) = 'outlook'";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    string signal = r.GetString(1);
                    if (!AppSignal.IsUnsafeBroadOutlookSignal(signal)) continue;
                    // NULL Hits becomes 1 and NULL UpdatedUtc becomes "" because the archive table
                    // declares both columns NOT NULL.
                    unsafeRules.Add((r.GetString(0), signal, r.GetString(2),
                        r.IsDBNull(3) ? 1 : r.GetInt32(3),
                        r.IsDBNull(4) ? "" : r.GetString(4)));
                }
            }

            var unsafeRows = new List<long>();
            using (var cmd = Conn.CreateCommand())
            {
                // Both process names 'outlook' and 'olk' are matched, case-insensitively, and NULL
                // ProcessName or Detail become ''.
                cmd.CommandText = @"SELECT Id, IFNULL(Detail,'')
                                           FROM Activities
                                           WHERE Confidence = 'Learned'
                                             AND lower(IFNULL(ProcessName,'')) IN ('outlook','olk')";
                using var r = cmd.ExecuteReader();
                // Activity rows are picked by their own Detail through IsUnsafeBroadOutlookDetail,
                // independent of which rules were found above.
                while (r.Read())
                    if (AppSignal.IsUnsafeBroadOutlookDetail(r.GetString(1)))
                        unsafeRows.Add(r.GetInt64(0));
            }

            // Archiving and deleting share this transaction, so a rule is never deleted without
            // its archive copy. If any statement throws, disposing the uncommitted
            // SqliteTransaction rolls everything back.
            var tx = Conn.BeginTransaction();
            try
            {
                using (var cmd = Conn.CreateCommand())
                {
                    // Not a timesheet/config table → create only if missing, never rebuild.
                    cmd.Transaction = tx;
                    cmd.CommandText = @"CREATE TABLE IF NOT EXISTS RetiredAllocationMemory (
                AppTag TEXT NOT NULL,
                Signal TEXT NOT NULL,
                ProjectName TEXT NOT NULL,
                Hits INTEGER NOT NULL,
                UpdatedUtc TEXT NOT NULL,
                RetiredUtc TEXT NOT NULL,
                Reason TEXT NOT NULL,
                PRIMARY KEY (AppTag, Signal)
            )";
                    cmd.ExecuteNonQuery();
                }
                // A single round-trip ISO 8601 timestamp is shared by every rule retired in this
                // run.
                string retiredUtc = DateTime.UtcNow.ToString("o");
                foreach (var rule in unsafeRules)
                {
                    using (var cmd = Conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        // OR IGNORE keeps an earlier archive row for the same (AppTag, Signal),
                        // and the delete below still removes the live rule.
                        cmd.CommandText = @"INSERT OR IGNORE INTO RetiredAllocationMemory
                    (AppTag, Signal, ProjectName, Hits, UpdatedUtc, RetiredUtc, Reason)
                    VALUES (@t, @s, @p, @h, @u, @r, 'Unsafe broad Outlook allocation')";
                        cmd.Parameters.AddWithValue("@t", rule.Tag);
                        cmd.Parameters.AddWithValue("@s", rule.Signal);
                        cmd.Parameters.AddWithValue("@p", rule.Project);
                        cmd.Parameters.AddWithValue("@h", rule.Hits);
                        cmd.Parameters.AddWithValue("@u", rule.UpdatedUtc);
                        cmd.Parameters.AddWithValue("@r", retiredUtc);
                        cmd.ExecuteNonQuery();
                    }
                    using var del = Conn.CreateCommand();
                    del.Transaction = tx;
                    del.CommandText = "DELETE FROM AllocationMemory WHERE AppTag=@t AND Signal=@s";
                    del.Parameters.AddWithValue("@t", rule.Tag);
                    del.Parameters.AddWithValue("@s", rule.Signal);
                    del.ExecuteNonQuery();
                }
                foreach (long id in unsafeRows)
                {
                    using var cmd = Conn.CreateCommand();
                    cmd.Transaction = tx;
                    // Re-checking Confidence='Learned' limits the reset to rows that are still
                    // learned when the write happens, not just when they were read.
                    cmd.CommandText = @"UPDATE Activities
                                  SET ProjectName=NULL, Confidence='Unknown'
                                  WHERE Id=@id AND Confidence='Learned'";
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
                // The commit runs even when both lists are empty, which still leaves the archive
                // table created; only the log line is skipped.
                if (unsafeRules.Count > 0 || unsafeRows.Count > 0)
                    Helpers.Logger.Info($"[Realloc] retired {unsafeRules.Count} unsafe broad Outlook rule(s) and " +
                        $"un-stamped {unsafeRows.Count} raw activity row(s); confirmed timesheets unchanged.");
            }
            finally
            {
                tx?.Dispose();
            }
        }

        /// <summary>
        /// Holding _gate serialises this cleanup with any other code that locks the same object,
        /// whereas RunMigrations calls the private method directly.
        /// </summary>
        public void RunClientParentOutlookCleanup()
        {
            lock (_gate) RetireClientParentOutlookAllocations();
        }

        /// <summary>
        /// Follows the same read-then-transact pattern as RetireUnsafeBroadOutlookAllocations, but
        /// activity rows are reset only when their folder leaf matches a leaf taken from a retired
        /// rule.
        /// </summary>
        private void RetireClientParentOutlookAllocations()
        {
            var clients = AppSignal.ClientParentFolderNames();
            // Presence guard: an unloaded client catalogue must never retire real learning, so the
            // cleanup is deferred while fewer than ten client parents are known.
            if (clients.Count < 10)
            {
                // The early return happens before any read or transaction, so nothing is archived
                // and the archive table is not created on this path.
                Helpers.Logger.Info(
                    "[Realloc] client-parent Outlook cleanup deferred — client parent catalogue not loaded " +
                    $"(parents={clients.Count}). Will retry next launch.");
                return;
            }

            // Collect learned Outlook rules whose signal resolves to a client-parent folder leaf.
            var unsafeRules = new List<(string Tag, string Signal, string Project, int Hits, string UpdatedUtc, string Leaf)>();
            using (var cmd = Conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT AppTag, Signal, ProjectName, Hits, UpdatedUtc
                                      FROM AllocationMemory
                                      WHERE lower(AppTag) = 'outlook'";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    string signal = r.GetString(1);
                    // A null leaf means the signal does not resolve to a client-parent folder, so
                    // the rule is kept. A non-null leaf is kept with the rule for the activity
                    // match below.
                    string leaf = AppSignal.ClientParentOutlookLeaf(signal);
                    if (leaf == null) continue;
                    unsafeRules.Add((r.GetString(0), signal, r.GetString(2),
                        r.IsDBNull(3) ? 1 : r.GetInt32(3),
                        r.IsDBNull(4) ? "" : r.GetString(4), leaf));
                }
            }

            // Leaves are compared ignoring case. For example, a rule leaf "X" makes an activity
            // whose detail leaf is "x" eligible, while an activity whose leaf matches no retired
            // rule is left stamped.
            var clientLeaves = new HashSet<string>(unsafeRules.Select(r => r.Leaf), StringComparer.OrdinalIgnoreCase);
            var unsafeRows = new List<long>();
            // With no matching rules the activity scan is skipped, but the transaction below still
            // runs and creates the archive table.
            if (clientLeaves.Count > 0)
            {
                using var cmd = Conn.CreateCommand();
                cmd.CommandText = @"SELECT Id, IFNULL(Detail,'')
                                           FROM Activities
                                           WHERE Confidence = 'Learned'
                                             AND lower(IFNULL(ProcessName,'')) IN ('outlook','olk')";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    string leaf = AppSignal.ClientParentOutlookDetailLeaf(r.GetString(1));
                    if (leaf != null && clientLeaves.Contains(leaf)) unsafeRows.Add(r.GetInt64(0));
                }
            }

            // Atomic just like the broad-rule retirement: any failure before Commit rolls back
            // both the archive inserts and the deletes.
            var tx = Conn.BeginTransaction();
            try
            {
                using (var cmd = Conn.CreateCommand())
                {
                    // Not a timesheet/config table → create only if missing, never rebuild.
                    cmd.Transaction = tx;
                    cmd.CommandText = @"CREATE TABLE IF NOT EXISTS RetiredAllocationMemory (
                AppTag TEXT NOT NULL,
                Signal TEXT NOT NULL,
                ProjectName TEXT NOT NULL,
                Hits INTEGER NOT NULL,
                UpdatedUtc TEXT NOT NULL,
                RetiredUtc TEXT NOT NULL,
                Reason TEXT NOT NULL,
                PRIMARY KEY (AppTag, Signal)
            )";
                    cmd.ExecuteNonQuery();
                }
                string retiredUtc = DateTime.UtcNow.ToString("o");
                foreach (var rule in unsafeRules)
                {
                    using (var cmd = Conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        // The Reason text separates these archive rows from the broad-rule ones.
                        // Because of OR IGNORE, a signal already archived under the other reason
                        // keeps its first Reason.
                        cmd.CommandText = @"INSERT OR IGNORE INTO RetiredAllocationMemory
                    (AppTag, Signal, ProjectName, Hits, UpdatedUtc, RetiredUtc, Reason)
                    VALUES (@t, @s, @p, @h, @u, @r, 'Client parent Outlook folder')";
                        cmd.Parameters.AddWithValue("@t", rule.Tag);
                        cmd.Parameters.AddWithValue("@s", rule.Signal);
                        cmd.Parameters.AddWithValue("@p", rule.Project);
                        cmd.Parameters.AddWithValue("@h", rule.Hits);
                        cmd.Parameters.AddWithValue("@u", rule.UpdatedUtc);
                        cmd.Parameters.AddWithValue("@r", retiredUtc);
                        cmd.ExecuteNonQuery();
                    }
                    using var del = Conn.CreateCommand();
                    del.Transaction = tx;
                    del.CommandText = "DELETE FROM AllocationMemory WHERE AppTag=@t AND Signal=@s";
                    del.Parameters.AddWithValue("@t", rule.Tag);
                    del.Parameters.AddWithValue("@s", rule.Signal);
                    del.ExecuteNonQuery();
                }
                // The ids come from the leaf-filtered scan, so only rows tied to a retired
                // client-parent leaf are reset here.
                foreach (long id in unsafeRows)
                {
                    using var cmd = Conn.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = @"UPDATE Activities
                                  SET ProjectName=NULL, Confidence='Unknown'
                                  WHERE Id=@id AND Confidence='Learned'";
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
                if (unsafeRules.Count > 0 || unsafeRows.Count > 0)
                    Helpers.Logger.Info($"[Realloc] retired {unsafeRules.Count} client-parent Outlook rule(s) and " +
                        $"un-stamped {unsafeRows.Count} raw activity row(s); confirmed timesheets unchanged.");
            }
            finally
            {
                tx?.Dispose();
            }
        }

        /// <summary>
        /// Runs RetirePersonKeyedAllocations under the _gate lock, while migration step v22 calls
        /// it directly inside a try/catch.
        /// </summary>
        public void RunPersonKeyedAllocationCleanup()
        {
            lock (_gate) RetirePersonKeyedAllocations();
        }
    }
}
