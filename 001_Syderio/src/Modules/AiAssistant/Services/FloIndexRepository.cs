using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using Syderio.Helpers;
using Syderio.Modules.AiAssistant.Models;

namespace Syderio.Modules.AiAssistant.Services
{
    /// <summary>
    /// Flo's local file index (flo-index.sqlite): the files of each project the indexing worker
    /// last walked completely, each project's run state, and the file decisions the user made.
    /// </summary>
    public sealed class FloIndexRepository : IDisposable
    {
        private readonly string _dbPath;

        public FloIndexRepository(string dbPath)
        {
            _dbPath = dbPath ?? throw new ArgumentNullException(nameof(dbPath));
            try
            {
                using var conn = Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS flo_index_files (
                    ProjectName   TEXT NOT NULL,
                    FullPath      TEXT NOT NULL COLLATE NOCASE,
                    RelativePath  TEXT NOT NULL,
                    SizeBytes     INTEGER NOT NULL,
                    ModifiedAt    TEXT NOT NULL,
                    Extension     TEXT NOT NULL,
                    OneLineNote   TEXT,
                    PRIMARY KEY (ProjectName, FullPath)
                );
                CREATE INDEX IF NOT EXISTS idx_flo_index_files_name ON flo_index_files(RelativePath);

                CREATE TABLE IF NOT EXISTS flo_index_state (
                    ProjectName        TEXT PRIMARY KEY,
                    IndexingEnabled    INTEGER NOT NULL DEFAULT 1,
                    LastSuccessfulRun  TEXT,
                    LastAttemptAt      TEXT,
                    LastAttemptError   TEXT,
                    FileCount          INTEGER NOT NULL DEFAULT 0,
                    ChangedCount       INTEGER NOT NULL DEFAULT 0,
                    DurationMs         INTEGER NOT NULL DEFAULT 0
                );

                CREATE TABLE IF NOT EXISTS flo_file_decisions (
                    Id           INTEGER PRIMARY KEY AUTOINCREMENT,
                    ProjectName  TEXT NOT NULL,
                    FullPath     TEXT NOT NULL,
                    Decision     TEXT NOT NULL,
                    Destination  TEXT,
                    Reason       TEXT,
                    DecidedAt    TEXT NOT NULL
                );";
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { Logger.Warn($"FloIndex.EnsureTables: {ex.Message}"); }
        }

        private SqliteConnection Open()
        {
            var conn = new SqliteConnection($"Data Source={_dbPath}");
            conn.Open();
            using (var pragma = conn.CreateCommand())
            {
                pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000;";
                pragma.ExecuteNonQuery();
            }
            return conn;
        }

        /// <summary>
        /// Each call opens and closes its own connection, but the pool keeps the file open after;
        /// clearing this file's pool lets the database be replaced or deleted at exit.
        /// </summary>
        public void Dispose()
        {
            using var conn = new SqliteConnection($"Data Source={_dbPath}");
            SqliteConnection.ClearPool(conn);
        }

        private static string Stamp(DateTime utc) => utc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

        private static DateTime ReadStamp(string value)
            => DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();

        private static FloIndexedFile ReadFile(SqliteDataReader r) => new()
        {
            ProjectName = r.GetString(0),
            FullPath = r.GetString(1),
            RelativePath = r.GetString(2),
            SizeBytes = r.GetInt64(3),
            ModifiedAt = ReadStamp(r.GetString(4)),
            Extension = r.GetString(5),
            OneLineNote = r.IsDBNull(6) ? null : r.GetString(6),
        };

        /// <summary>The project's stored files, newest first; Error is set when the read failed.</summary>
        public FloIndexReadResult<FloIndexedFile> ReadFilesWithStatus(string projectName)
        {
            try
            {
                using var conn = Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"SELECT ProjectName, FullPath, RelativePath, SizeBytes, ModifiedAt, Extension, OneLineNote
                                      FROM flo_index_files WHERE ProjectName = @p COLLATE NOCASE
                                  ORDER BY ModifiedAt DESC";
                cmd.Parameters.AddWithValue("@p", projectName);
                using var r = cmd.ExecuteReader();
                var files = new List<FloIndexedFile>();
                while (r.Read()) files.Add(ReadFile(r));
                return new FloIndexReadResult<FloIndexedFile>(files, null);
            }
            catch (Exception ex)
            {
                return new FloIndexReadResult<FloIndexedFile>(Array.Empty<FloIndexedFile>(), ex.Message);
            }
        }

        /// <summary>The projects that have stored files, by name.</summary>
        public FloIndexReadResult<string> ReadIndexedProjectsWithStatus()
        {
            try
            {
                using var conn = Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT DISTINCT ProjectName FROM flo_index_files ORDER BY ProjectName COLLATE NOCASE";
                using var r = cmd.ExecuteReader();
                var names = new List<string>();
                while (r.Read()) names.Add(r.GetString(0));
                return new FloIndexReadResult<string>(names, null);
            }
            catch (Exception ex)
            {
                return new FloIndexReadResult<string>(Array.Empty<string>(), ex.Message);
            }
        }

        /// <summary>Files in any project whose name is the given file name, newest first.</summary>
        public IReadOnlyList<FloIndexedFile> FindFilesByName(string fileName, int limit)
        {
            var files = new List<FloIndexedFile>();
            if (string.IsNullOrWhiteSpace(fileName)) return files;
            try
            {
                using var conn = Open();
                using var cmd = conn.CreateCommand();
                // The relative path ends in the name, after a folder separator or as the whole path.
                cmd.CommandText = @"SELECT ProjectName, FullPath, RelativePath, SizeBytes, ModifiedAt, Extension, OneLineNote
                                      FROM flo_index_files
                                     WHERE RelativePath = @n COLLATE NOCASE OR RelativePath LIKE @suffix ESCAPE '\'
                                  ORDER BY ModifiedAt DESC LIMIT @limit";
                var name = fileName.Trim();
                cmd.Parameters.AddWithValue("@n", name);
                cmd.Parameters.AddWithValue("@suffix", "%/" + name.Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_"));
                cmd.Parameters.AddWithValue("@limit", Math.Max(1, limit));
                using var r = cmd.ExecuteReader();
                while (r.Read()) files.Add(ReadFile(r));
            }
            catch (Exception ex) { Logger.Warn($"FloIndex.FindFilesByName: {ex.Message}"); }
            return files;
        }

        /// <summary>
        /// Replaces the project's stored files with a complete scan, in one transaction, and returns
        /// how many rows were written.
        /// </summary>
        public int ReplaceFiles(string projectName, IReadOnlyList<FloIndexedFile> files)
        {
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            using (var del = conn.CreateCommand())
            {
                del.Transaction = tx;
                del.CommandText = "DELETE FROM flo_index_files WHERE ProjectName = @p COLLATE NOCASE";
                del.Parameters.AddWithValue("@p", projectName);
                del.ExecuteNonQuery();
            }
            int stored = 0;
            using (var ins = conn.CreateCommand())
            {
                ins.Transaction = tx;
                ins.CommandText = @"INSERT OR REPLACE INTO flo_index_files
                    (ProjectName, FullPath, RelativePath, SizeBytes, ModifiedAt, Extension, OneLineNote)
                    VALUES (@p, @f, @r, @s, @m, @e, @n)";
                var p = ins.Parameters.Add("@p", SqliteType.Text);
                var f = ins.Parameters.Add("@f", SqliteType.Text);
                var rel = ins.Parameters.Add("@r", SqliteType.Text);
                var s = ins.Parameters.Add("@s", SqliteType.Integer);
                var m = ins.Parameters.Add("@m", SqliteType.Text);
                var e = ins.Parameters.Add("@e", SqliteType.Text);
                var n = ins.Parameters.Add("@n", SqliteType.Text);
                foreach (var file in files)
                {
                    p.Value = projectName;
                    f.Value = file.FullPath;
                    rel.Value = file.RelativePath;
                    s.Value = file.SizeBytes;
                    m.Value = Stamp(file.ModifiedAt);
                    e.Value = file.Extension;
                    n.Value = (object?)file.OneLineNote ?? DBNull.Value;
                    stored += ins.ExecuteNonQuery();
                }
            }
            tx.Commit();
            return stored;
        }

        /// <summary>The project's run state; a project never indexed reads as enabled with no run.</summary>
        public FloIndexStateResult GetDetailedState(string projectName)
        {
            try
            {
                using var conn = Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"SELECT IndexingEnabled, LastSuccessfulRun, LastAttemptError
                                      FROM flo_index_state WHERE ProjectName = @p COLLATE NOCASE";
                cmd.Parameters.AddWithValue("@p", projectName);
                using var r = cmd.ExecuteReader();
                if (!r.Read()) return new FloIndexStateResult();
                return new FloIndexStateResult
                {
                    IndexingEnabled = r.GetInt64(0) != 0,
                    LastSuccessfulRun = r.IsDBNull(1) ? null : ReadStamp(r.GetString(1)),
                    LastAttemptError = r.IsDBNull(2) ? null : r.GetString(2),
                };
            }
            catch (Exception ex)
            {
                return new FloIndexStateResult { ReadError = ex.Message };
            }
        }

        /// <summary>Records a completed run: it becomes the last successful run and clears the last attempt's error.</summary>
        public void RecordRun(string projectName, int fileCount, int changedCount, long durationMs, string? error)
        {
            var now = Stamp(DateTime.UtcNow);
            Upsert(projectName, @"INSERT INTO flo_index_state
                    (ProjectName, LastSuccessfulRun, LastAttemptAt, LastAttemptError, FileCount, ChangedCount, DurationMs)
                    VALUES (@p, @now, @now, @err, @files, @changed, @ms)
                ON CONFLICT(ProjectName) DO UPDATE SET LastSuccessfulRun = @now, LastAttemptAt = @now,
                    LastAttemptError = @err, FileCount = @files, ChangedCount = @changed, DurationMs = @ms",
                cmd =>
                {
                    cmd.Parameters.AddWithValue("@now", now);
                    cmd.Parameters.AddWithValue("@err", string.IsNullOrWhiteSpace(error) ? DBNull.Value : error);
                    cmd.Parameters.AddWithValue("@files", fileCount);
                    cmd.Parameters.AddWithValue("@changed", changedCount);
                    cmd.Parameters.AddWithValue("@ms", durationMs);
                });
        }

        /// <summary>Records a failed attempt; the last successful run and its files are kept.</summary>
        public void RecordFailedAttempt(string projectName, long durationMs, string error)
        {
            Upsert(projectName, @"INSERT INTO flo_index_state (ProjectName, LastAttemptAt, LastAttemptError, DurationMs)
                    VALUES (@p, @now, @err, @ms)
                ON CONFLICT(ProjectName) DO UPDATE SET LastAttemptAt = @now, LastAttemptError = @err, DurationMs = @ms",
                cmd =>
                {
                    cmd.Parameters.AddWithValue("@now", Stamp(DateTime.UtcNow));
                    cmd.Parameters.AddWithValue("@err", string.IsNullOrWhiteSpace(error) ? "indexing failed" : error);
                    cmd.Parameters.AddWithValue("@ms", durationMs);
                });
        }

        /// <summary>Remembers what the user decided about a file ("moved" or "ignored"), so Flo does not ask again.</summary>
        public void RecordFileDecision(string projectName, string fullPath, string decision, string? destination, string? reason)
        {
            try
            {
                using var conn = Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"INSERT INTO flo_file_decisions (ProjectName, FullPath, Decision, Destination, Reason, DecidedAt)
                                    VALUES (@p, @f, @d, @dest, @r, @at)";
                cmd.Parameters.AddWithValue("@p", projectName);
                cmd.Parameters.AddWithValue("@f", fullPath);
                cmd.Parameters.AddWithValue("@d", decision);
                cmd.Parameters.AddWithValue("@dest", (object?)destination ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@r", (object?)reason ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@at", Stamp(DateTime.UtcNow));
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { Logger.Warn($"FloIndex.RecordFileDecision: {ex.Message}"); }
        }

        private void Upsert(string projectName, string sql, Action<SqliteCommand> bind)
        {
            try
            {
                using var conn = Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("@p", projectName);
                bind(cmd);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { Logger.Warn($"FloIndex.RecordState: {ex.Message}"); }
        }
    }
}
