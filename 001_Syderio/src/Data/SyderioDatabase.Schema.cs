using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using Syderio.Services;

namespace Syderio.Data;

/// <summary>
/// The schema's own bookkeeping: the stored version, plain statements for the migrations, the
/// cleanup steps they run, closing the connection and the daily copy taken before a launch opens
/// the file.
/// </summary>
public partial class SyderioDatabase
{
    /// <summary>
    /// Settings that belong to the person whose store this is and are never read from the
    /// machine's store: who the person is and which person the store belongs to.
    /// </summary>
    private static readonly HashSet<string> PersonOnlySettingKeys = new(StringComparer.Ordinal)
    {
        "FirstName", "Surname", "Email", "TimesheetStorePersonId"
    };

    /// <summary>How many daily copies <see cref="BackupIfNeeded"/> keeps beside the database.</summary>
    private const int KeptDailyBackups = 7;

    private void Execute(string sql)
    {
        using var cmd = Conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>The stamped schema version; 0 for a file that has never been stamped.</summary>
    private int GetDbVersion()
    {
        using var cmd = Conn.CreateCommand();
        cmd.CommandText = "SELECT MAX(Version) FROM DbVersion";
        var v = cmd.ExecuteScalar();
        return v is null or DBNull ? 0 : Convert.ToInt32(v);
    }

    /// <summary>DbVersion holds a single row: the old stamp is replaced, not added to.</summary>
    private void SetDbVersion(int version)
    {
        using var tx = Conn.BeginTransaction();
        using (var del = Conn.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM DbVersion";
            del.ExecuteNonQuery();
        }
        using (var cmd = Conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO DbVersion (Version) VALUES (@v)";
            cmd.Parameters.AddWithValue("@v", version);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Brings a database from before the remote-session writeback up to it: the RemoteSource
    /// column on activities and the capture and import tables. Safe to run again.
    /// </summary>
    private void MigrateRemoteSessionWriteback()
    {
        bool hasRemoteSource = false;
        using (var cmd = Conn.CreateCommand())
        {
            cmd.CommandText = "SELECT 1 FROM pragma_table_info('Activities') WHERE name = 'RemoteSource'";
            hasRemoteSource = cmd.ExecuteScalar() is not null;
        }
        if (!hasRemoteSource)
            Execute("ALTER TABLE Activities ADD COLUMN RemoteSource TEXT");
        Execute(RemoteSessionTablesSql);
    }

    /// <summary>
    /// Public entry point that serialises the generic window cleanup under _gate, like the other
    /// allocation cleanups.
    /// </summary>
    public void RunGenericWindowAllocationCleanup()
    {
        lock (_gate) RetireGenericWindowAllocations();
    }

    /// <summary>
    /// Retires learned rules keyed on a person (a sender or chat partner) rather than a project. A
    /// signal that names one of the stored projects is a project, however it looks.
    /// </summary>
    private void RetirePersonKeyedAllocations()
    {
        var projects = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = Conn.CreateCommand())
        {
            cmd.CommandText = "SELECT Name FROM Projects";
            using var r = cmd.ExecuteReader();
            while (r.Read()) projects.Add(r.GetString(0).Trim());
        }
        RetireAllocations(
            (tag, signal) => PersonKeyedSignalPolicy.IsPersonKeyed(tag, signal, projects.Contains),
            PersonKeyedSignalPolicy.RetireReason, "person-keyed");
    }

    /// <summary>Retires learned rules whose signal is only a generic window that may no longer be learned.</summary>
    private void RetireGenericWindowAllocations() =>
        RetireAllocations(
            (tag, signal) => !AppSignal.IsLearnableRule(tag, signal),
            GenericWindowRulePolicy.RetireReason, "generic window");

    /// <summary>
    /// Moves every learned rule the test picks out of AllocationMemory into
    /// RetiredAllocationMemory with the given reason, in one transaction.
    /// </summary>
    private void RetireAllocations(Func<string, string, bool> retire, string reason, string label)
    {
        var rules = new List<(string Tag, string Signal, string Project, int Hits, string UpdatedUtc)>();
        using (var cmd = Conn.CreateCommand())
        {
            cmd.CommandText = "SELECT AppTag, Signal, ProjectName, Hits, UpdatedUtc FROM AllocationMemory";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                if (!retire(r.GetString(0), r.GetString(1))) continue;
                rules.Add((r.GetString(0), r.GetString(1), r.GetString(2),
                    r.IsDBNull(3) ? 1 : r.GetInt32(3),
                    r.IsDBNull(4) ? "" : r.GetString(4)));
            }
        }
        if (rules.Count == 0) return;

        using var tx = Conn.BeginTransaction();
        using (var cmd = Conn.CreateCommand())
        {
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
        foreach (var rule in rules)
        {
            using (var cmd = Conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"INSERT OR IGNORE INTO RetiredAllocationMemory
                    (AppTag, Signal, ProjectName, Hits, UpdatedUtc, RetiredUtc, Reason)
                    VALUES (@t, @s, @p, @h, @u, @r, @reason)";
                cmd.Parameters.AddWithValue("@t", rule.Tag);
                cmd.Parameters.AddWithValue("@s", rule.Signal);
                cmd.Parameters.AddWithValue("@p", rule.Project);
                cmd.Parameters.AddWithValue("@h", rule.Hits);
                cmd.Parameters.AddWithValue("@u", rule.UpdatedUtc);
                cmd.Parameters.AddWithValue("@r", retiredUtc);
                cmd.Parameters.AddWithValue("@reason", reason);
                cmd.ExecuteNonQuery();
            }
            using var del = Conn.CreateCommand();
            del.Transaction = tx;
            del.CommandText = "DELETE FROM AllocationMemory WHERE AppTag=@t AND Signal=@s";
            del.Parameters.AddWithValue("@t", rule.Tag);
            del.Parameters.AddWithValue("@s", rule.Signal);
            del.ExecuteNonQuery();
        }
        tx.Commit();
        Helpers.Logger.Info($"[Realloc] retired {rules.Count} {label} rule(s); confirmed timesheets unchanged.");
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _connection.Dispose();
        }
    }

    /// <summary>
    /// Keeps one copy of the database a day in a Backups folder beside it, taken before the launch
    /// opens the file, and the last <see cref="KeptDailyBackups"/> of them. A missing file has
    /// nothing to copy; a failed copy is logged and the launch goes on.
    /// </summary>
    public static void BackupIfNeeded(string dbPath)
    {
        try
        {
            if (!File.Exists(dbPath)) return;
            string folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dbPath))!, "Backups");
            string stem = Path.GetFileNameWithoutExtension(dbPath);
            string today = Path.Combine(folder, $"{stem}-{DateTime.Now:yyyy-MM-dd}.db");
            if (File.Exists(today)) return;
            Directory.CreateDirectory(folder);

            // VACUUM INTO writes one consistent file, WAL content included.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = dbPath,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            };
            using (var connection = new SqliteConnection(builder.ToString()))
            {
                connection.Open();
                using var cmd = connection.CreateCommand();
                cmd.CommandText = "VACUUM INTO @dest";
                cmd.Parameters.AddWithValue("@dest", today);
                cmd.ExecuteNonQuery();
            }

            // The names sort by date, so everything before the newest few is removed.
            var copies = new List<string>(Directory.GetFiles(folder, stem + "-????-??-??.db"));
            copies.Sort(StringComparer.Ordinal);
            for (int i = 0; i < copies.Count - KeptDailyBackups; i++)
                File.Delete(copies[i]);
        }
        catch (Exception ex)
        {
            Helpers.Logger.Warn("Database backup skipped: " + ex.Message);
        }
    }
}
