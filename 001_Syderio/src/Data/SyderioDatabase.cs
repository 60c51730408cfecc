/*
 * Wraps one SQLite connection that the constructor opens, switches to WAL with a five-second busy
 * timeout, and then prepares by creating the schema and running migrations. Both data methods take
 * _gate before touching the connection, so calls from different threads reach it one at a time.
 * One method reads a day's activities in timestamp order. The other stamps project names from chat
 * rules in a single transaction, skipping idle rows, manual corrections and activity covered by
 * confirmed or additional-time main-lane blocks. After disposal, every access through Conn throws.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using Syderio.Models;

namespace Syderio.Data
{
    public partial class SyderioDatabase : IDisposable
    {
        /// <summary>
        /// The single connection every query uses; with pooling off, its lifetime is this object's
        /// lifetime.
        /// </summary>
        private readonly SqliteConnection _connection;
        /// <summary>
        /// Checked by Conn on every access; volatile so a disposal flagged on another thread is
        /// seen without taking _gate.
        /// </summary>
        private volatile bool _disposed;
        private const int CURRENT_DB_VERSION = 30;
        /// <summary>
        /// Lock object guarding _connection, which both data methods share.
        /// </summary>
        private readonly object _gate = new();
        /// <summary>
        /// NULL Lane counts as 'main' and the comparison is case-insensitive, so Lane NULL passes
        /// while 'Meeting' or 'MEETING' is excluded; the stamp update writes the same test inline.
        /// </summary>
        private const string MainLaneSql = "lower(coalesce(Lane, 'main')) <> 'meeting'";
        private SyderioDatabase? _settingsFallback;
        /// <summary>
        /// Fixed column order; any reader taking values by ordinal from a query built on this list
        /// must follow the same order.
        /// </summary>
        private const string FolderMappingColumns =
            "Id, OutlookPath, OutlookName, DiskPath, LastArchiveDate, IsResolved, IsOrphan, IsIgnored, Migrated";

        /// <summary>Settings key for the remote-session import cursor.</summary>
        public const string RemoteSessionImportCursorKey = "RemoteSession.ImportCursor";

        /// <summary>
        /// Matches Date as plain text, so the argument must use the stored Date format exactly; no
        /// matching rows gives an empty list, not null.
        /// </summary>
        public List<ActivityRecord> GetClaudeCarryActivities(string date)
        {
            lock (_gate)
            {
                var list = new List<ActivityRecord>();
                using var cmd = Conn.CreateCommand();
                // The GetXxx calls below read by ordinal, so the indices 0 to 7 depend on this
                // column order.
                cmd.CommandText = @"SELECT Id, Timestamp, Date, ProcessName, Detail, ProjectName, Confidence, IsIdle
                                FROM Activities WHERE Date = @date ORDER BY Timestamp";
                cmd.Parameters.AddWithValue("@date", date);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // DateTime.Parse uses the current culture and throws on text it cannot read. A
                    // NULL Confidence becomes "Unknown", and IsIdle is true only for the value 1,
                    // so NULL or 2 both read as not idle.
                    list.Add(new ActivityRecord
                    {
                        Id = reader.GetInt64(0),
                        Timestamp = DateTime.Parse(reader.GetString(1)),
                        Date = reader.GetString(2),
                        ProcessName = reader.GetString(3),
                        // A NULL Detail is read as an empty string.
                        Detail = reader.IsDBNull(4) ? "" : reader.GetString(4),
                        ProjectName = reader.IsDBNull(5) ? null : reader.GetString(5),
                        Confidence = reader.IsDBNull(6) ? "Unknown" : reader.GetString(6),
                        IsIdle = !reader.IsDBNull(7) && reader.GetInt64(7) == 1
                    });
                }
                return list;
            }
        }

        /// <summary>
        /// Applies chat-derived project stamps to activities. Blank projects are skipped;
        /// idle rows, manual corrections and activities covered by a confirmed or
        /// additional-time main-lane block are left untouched. Returns the ids that changed.
        /// </summary>
        public HashSet<long> ApplyChatProjectRuleStamps(IReadOnlyList<(long Id, string Project, string Stamp)> updates)
        {
            lock (_gate)
            {
                var changedIds = new HashSet<long>();
                // All updates share one transaction; if any statement throws, the transaction is
                // disposed without Commit, nothing is saved and no id set is returned.
                using var tx = Conn.BeginTransaction();
                foreach (var (id, project, stamp) in updates)
                {
                    // Whitespace-only or null projects leave the row untouched and never appear in
                    // the result.
                    if (string.IsNullOrWhiteSpace(project))
                        continue;
                    using var cmd = Conn.CreateCommand();
                    cmd.Transaction = tx;
                    // Never overwrite a manual correction, and never relabel activity that lies
                    // inside a confirmed or additional-time block (Start <= ts < End).
                    cmd.CommandText = @"UPDATE Activities SET ProjectName=@project, Confidence='Learned'
                    WHERE Id=@id AND IsIdle=0 AND lower(trim(IFNULL(Confidence,''))) NOT IN ('manual', @cleared)
                      AND NOT EXISTS (SELECT 1 FROM TimeBlocks b WHERE b.Date=Activities.Date
                        AND (b.IsConfirmed=1 OR b.IsAdditionalTime=1)
                        AND lower(coalesce(b.Lane, 'main')) <> 'meeting'
                        AND Activities.Timestamp >= b.StartTime AND Activities.Timestamp < b.EndTime)";
                    // The project is trimmed, so " Alpha " is stored as "Alpha".
                    cmd.Parameters.AddWithValue("@project", project.Trim());
                    // Confidence is trimmed and lowercased before comparing, so 'Manual', ' MANUAL
                    // ' and 'ManualClear' all protect the row, while NULL becomes '' and can be
                    // stamped.
                    cmd.Parameters.AddWithValue("@cleared", "ManualClear".Trim().ToLowerInvariant());
                    cmd.Parameters.AddWithValue("@id", id);
                    // A count of 0 means the id is missing, idle, protected or inside a covering
                    // block. A repeated id updates again, because 'Learned' is not protected, but
                    // the set holds it once.
                    if (cmd.ExecuteNonQuery() > 0) changedIds.Add(id);
                }
                // Until this commit, none of the stamps is visible to other connections.
                tx.Commit();
                return changedIds;
            }
        }

        /// <summary>
        /// Reads _connection directly rather than through Conn, so the path is still available
        /// after disposal.
        /// </summary>
        internal string DatabasePath => _connection.DataSource;

        /// <summary>
        /// The path goes straight into the connection string; Open creates the file if it is
        /// absent.
        /// </summary>
        public SyderioDatabase(string dbPath)
        {
            // Pooling=False: hold one persistent connection for the whole service
            // lifetime; every access is serialized on _gate.
            _connection = new SqliteConnection($"Data Source={dbPath};Pooling=False");
            _connection.Open();
            using (var cmd = _connection.CreateCommand())
            {
                // WAL lets readers continue while a write is in progress, and busy_timeout makes
                // SQLite wait up to 5000 ms for a lock before failing as busy.
                cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000;";
                cmd.ExecuteNonQuery();
            }
            // Tables must exist before migrations run, so this order matters.
            CreateTables();
            RunMigrations();
        }

        /// <summary>
        /// Every query reaches the connection through this check, so use after disposal raises
        /// ObjectDisposedException instead of touching a closed handle.
        /// </summary>
        private SqliteConnection Conn => _disposed ? throw new ObjectDisposedException(nameof(SyderioDatabase)) : _connection;

        /// <summary>
        /// RowId is UNIQUE, so a second capture with the same RowId fails to insert. The partial
        /// index covers only rows whose PublishedUtc is NULL, keeping pending-row lookups ordered
        /// by CapturedUtc.
        /// </summary>
        private const string RemoteSessionTablesSql = @"
            CREATE TABLE IF NOT EXISTS RemoteSessionCaptures (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                RowId TEXT NOT NULL UNIQUE,
                CapturedUtc TEXT NOT NULL,
                CapturedLocal TEXT NOT NULL,
                Date TEXT NOT NULL,
                ClientMachine TEXT NOT NULL DEFAULT '',
                SessionUser TEXT,
                SessionDomain TEXT,
                SessionId INTEGER,
                ProcessName TEXT NOT NULL,
                WindowTitle TEXT,
                Detail TEXT,
                PublishedUtc TEXT,
                Attempts INTEGER NOT NULL DEFAULT 0
            );
            CREATE INDEX IF NOT EXISTS idx_remotesessioncaptures_unpublished ON RemoteSessionCaptures(CapturedUtc) WHERE PublishedUtc IS NULL;
            CREATE INDEX IF NOT EXISTS idx_remotesessioncaptures_date ON RemoteSessionCaptures(Date);
            CREATE TABLE IF NOT EXISTS RemoteSessionImports (
                RowId TEXT PRIMARY KEY,
                ActivityId INTEGER,
                ImportedUtc TEXT NOT NULL,
                MarkedUtc TEXT
            );";

        /// <summary>
        /// IF NOT EXISTS makes this safe to run on every start, but it never alters an existing
        /// table, so columns added to an older database need a migration.
        /// </summary>
        private void CreateTables()
        {
            using var cmd = Conn.CreateCommand();
            // One command holds many statements, executed in order. The partial indexes match
            // filters such as unconfirmed, non-additional, non-idle blocks per date, and
            // AiBlockNotes and AiSlotOutcomes allow one row per Date, StartTime and EndTime.
            cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS DbVersion (
                Version INTEGER NOT NULL
            );

            CREATE TABLE IF NOT EXISTS Activities (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Timestamp TEXT NOT NULL,
                Date TEXT NOT NULL,
                ProcessName TEXT NOT NULL,
                WindowTitle TEXT,
                Detail TEXT,
                ProjectName TEXT,
                Confidence TEXT DEFAULT 'Unknown',
                IsIdle INTEGER DEFAULT 0,
                Machine TEXT,
                DeepContext TEXT,
                CaptureReason TEXT,
                RemoteSource TEXT
            );

            CREATE TABLE IF NOT EXISTS TimeBlocks (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Date TEXT NOT NULL,
                StartTime TEXT NOT NULL,
                EndTime TEXT NOT NULL,
                ProjectName TEXT,
                Confidence TEXT DEFAULT 'Unknown',
                IsConfirmed INTEGER DEFAULT 0,
                IsAdditionalTime INTEGER DEFAULT 0,
                AdditionalTimePercent REAL DEFAULT 0,
                AdditionalTimeReason TEXT,
                AdditionalTimeInstructor TEXT,
                AdditionalTimeDescription TEXT,
                IsIdle INTEGER DEFAULT 0,
                Description TEXT DEFAULT '',
                Stage INTEGER,
                Machine TEXT,
                LogicalBlockId TEXT,
                DecisionChainId TEXT
            );

            CREATE TABLE IF NOT EXISTS TimeBlockAllocationHistory (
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
                MetadataJson TEXT,
                Description TEXT
            );

            CREATE TABLE IF NOT EXISTS ConversationEvidence (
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
            );

            CREATE TABLE IF NOT EXISTS AiBlockNotes (
                Date TEXT NOT NULL,
                StartTime TEXT NOT NULL,
                EndTime TEXT NOT NULL,
                Description TEXT,
                ProjectName TEXT,
                Outcome TEXT,
                UpdatedUtc TEXT NOT NULL,
                PRIMARY KEY (Date, StartTime, EndTime)
            );

            CREATE TABLE IF NOT EXISTS AiSlotOutcomes (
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
            );

            CREATE TABLE IF NOT EXISTS Projects (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL UNIQUE,
                FolderRoot TEXT,
                Color TEXT DEFAULT '#4A90D9',
                IsManual INTEGER DEFAULT 0,
                UsageCount INTEGER DEFAULT 0
            );

            CREATE TABLE IF NOT EXISTS Settings (
                Key TEXT PRIMARY KEY,
                Value TEXT
            );

            CREATE TABLE IF NOT EXISTS ProjectRoots (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Path TEXT NOT NULL,
                Marker TEXT NOT NULL,
                ProjectName TEXT,
                RootType TEXT NOT NULL DEFAULT 'extract'
            );

            CREATE INDEX IF NOT EXISTS idx_activities_date ON Activities(Date);
            CREATE INDEX IF NOT EXISTS idx_conversation_evidence_date_process
                ON ConversationEvidence(Date, ProcessName, Timestamp);
            CREATE INDEX IF NOT EXISTS idx_timeblocks_date_start ON TimeBlocks(Date, StartTime);
            CREATE INDEX IF NOT EXISTS idx_timeblocks_project_date_end ON TimeBlocks(ProjectName, Date DESC, EndTime DESC);
            CREATE INDEX IF NOT EXISTS idx_timeblocks_project_additional_date_end ON TimeBlocks(ProjectName, Date DESC, EndTime DESC) WHERE IsAdditionalTime = 1;
            CREATE INDEX IF NOT EXISTS idx_timeblocks_unconfirmed_date ON TimeBlocks(Date) WHERE IsConfirmed = 0 AND IsAdditionalTime = 0 AND IsIdle = 0;
            CREATE INDEX IF NOT EXISTS idx_timeblocks_confirmed_date_start ON TimeBlocks(Date, StartTime) WHERE IsConfirmed = 1;
            CREATE INDEX IF NOT EXISTS idx_timeblock_history_chain_id ON TimeBlockAllocationHistory(DecisionChainId, Id);
            CREATE INDEX IF NOT EXISTS idx_timeblock_history_logical_id ON TimeBlockAllocationHistory(LogicalBlockId, Id);
            CREATE INDEX IF NOT EXISTS idx_timeblock_history_tx_group ON TimeBlockAllocationHistory(TxGroupId);
        ";
            // A failure in any statement throws out of the constructor, leaving the connection
            // open.
            cmd.ExecuteNonQuery();
        }
    }
}
