/*
 * Persists work sessions in a work_sessions table inside syderio.db in the local application data
 * folder, opening a new SQLite connection for every operation. The constructor runs EnsureTable,
 * which creates the table once per process; if creation fails, the flag is reset so a later store
 * instance retries. List, Load, Save, Rename and Delete each log and swallow exceptions, returning
 * an empty list, null or nothing, so a failure looks to callers like an empty result. Save is an
 * upsert that stamps UpdatedAt and keeps the original CreatedAt of an existing row. Read maps
 * columns back by position, following the shared SELECT column order.
 */
using System.IO;
using Microsoft.Data.Sqlite;
using Syderio.Helpers;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// A saved work session — one per project the user is (or was) working on
/// together with Flo in the Work panel. Unlike a standalone chat thread these
/// carry much more context: the folder root, the session's staging dir, and
/// the serialized conversation, activity timeline and generated artifacts,
/// all of which survive a restart. Stored in SQLite in syderio.db.
/// </summary>
public sealed class WorkSession
{
    /// <summary>
    /// Each new instance gets a fresh GUID string. Save upserts on this value, so saving a session
    /// with an existing Id overwrites that row.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Title { get; set; } = "Work session";
    public string ProjectName { get; set; } = "";
    public string FolderRoot { get; set; } = "";
    public string StagingDir { get; set; } = "";
    /// <summary>
    /// Both timestamps start in UTC and are stored as round-trip ("o") strings.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>JSON array of { role, content } — the conversation history.</summary>
    public string ConversationJson { get; set; } = "[]";
    /// <summary>JSON array of serialized WorkActivity rows — the timeline.</summary>
    public string ActivityJson { get; set; } = "[]";
    /// <summary>JSON array of serialized WorkArtifact rows — generated outputs.</summary>
    public string ArtifactsJson { get; set; } = "[]";
    /// <summary>Last message text — for the picker list's preview line.</summary>
    public string Preview { get; set; } = "";
}

public sealed class WorkSessionStore
{
    /// <summary>
    /// Static, so all store instances share it: 0 means not yet attempted, 1 means creation has
    /// been claimed.
    /// </summary>
    private static int _ensured;

    private static string DbPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syderio", "syderio.db");

    public WorkSessionStore() => EnsureTable();

    private static SqliteConnection Open()
    {
        var c = new SqliteConnection("Data Source=" + DbPath);
        c.Open();
        using var pragma = c.CreateCommand();
        // WAL plus a five-second busy timeout lets other connections to the same syderio.db read
        // and write without immediate lock errors.
        pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000;";
        pragma.ExecuteNonQuery();
        return c;
    }

    private static void EnsureTable()
    {
        // Only the caller that flips 0 to 1 runs the CREATE. Later callers return at once without
        // waiting for the first to finish.
        if (System.Threading.Interlocked.CompareExchange(ref _ensured, 1, 0) != 0) return;
        try
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                CREATE TABLE IF NOT EXISTS work_sessions (
                    Id TEXT PRIMARY KEY,
                    Title TEXT NOT NULL,
                    ProjectName TEXT NOT NULL DEFAULT '',
                    FolderRoot TEXT NOT NULL DEFAULT '',
                    StagingDir TEXT NOT NULL DEFAULT '',
                    CreatedAt TEXT NOT NULL,
                    UpdatedAt TEXT NOT NULL,
                    ConversationJson TEXT NOT NULL DEFAULT '[]',
                    ActivityJson TEXT NOT NULL DEFAULT '[]',
                    ArtifactsJson TEXT NOT NULL DEFAULT '[]',
                    Preview TEXT NOT NULL DEFAULT ''
                );
                """;
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            // Resetting to 0 lets the next constructor call try the CREATE again after a failure.
            System.Threading.Interlocked.Exchange(ref _ensured, 0);
            Logger.Warn("WorkSessionStore.Ensure: " + ex.Message);
        }
    }

    public List<WorkSession> List()
    {
        var list = new List<WorkSession>();
        try
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // All UpdatedAt values are written as UTC round-trip strings of the same length, so
            // the text ordering matches time order and the most recently touched session comes
            // first.
            cmd.CommandText = "SELECT Id,Title,ProjectName,FolderRoot,StagingDir,CreatedAt,UpdatedAt,ConversationJson,ActivityJson,ArtifactsJson,Preview FROM work_sessions ORDER BY UpdatedAt DESC";
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(Read(r));
        }
        catch (Exception ex) { Logger.Warn("WorkSessionStore.List: " + ex.Message); }
        // If an exception is thrown mid-read, the rows already read are still returned.
        return list;
    }

    public WorkSession? Load(string id)
    {
        try
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Id,Title,ProjectName,FolderRoot,StagingDir,CreatedAt,UpdatedAt,ConversationJson,ActivityJson,ArtifactsJson,Preview FROM work_sessions WHERE Id=$id";
            cmd.Parameters.AddWithValue("$id", id);
            using var r = cmd.ExecuteReader();
            // Id is the primary key, so at most one row can match, and an unknown id returns null.
            return r.Read() ? Read(r) : null;
        }
        catch (Exception ex) { Logger.Warn("WorkSessionStore.Load: " + ex.Message); return null; }
    }

    public void Save(WorkSession s)
    {
        try
        {
            // The caller's object is stamped before the write, so its UpdatedAt changes even if
            // the write then fails.
            s.UpdatedAt = DateTime.UtcNow;
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // The UPDATE branch leaves CreatedAt out, so re-saving an existing session keeps the
            // creation time from its first insert.
            cmd.CommandText = """
                INSERT INTO work_sessions (Id,Title,ProjectName,FolderRoot,StagingDir,CreatedAt,UpdatedAt,ConversationJson,ActivityJson,ArtifactsJson,Preview)
                VALUES ($id,$t,$p,$f,$s,$c,$u,$conv,$act,$art,$prev)
                ON CONFLICT(Id) DO UPDATE SET
                    Title=$t, ProjectName=$p, FolderRoot=$f, StagingDir=$s, UpdatedAt=$u,
                    ConversationJson=$conv, ActivityJson=$act, ArtifactsJson=$art, Preview=$prev;
                """;
            cmd.Parameters.AddWithValue("$id", s.Id);
            cmd.Parameters.AddWithValue("$t", s.Title);
            cmd.Parameters.AddWithValue("$p", s.ProjectName);
            cmd.Parameters.AddWithValue("$f", s.FolderRoot);
            cmd.Parameters.AddWithValue("$s", s.StagingDir);
            cmd.Parameters.AddWithValue("$c", s.CreatedAt.ToString("o"));
            cmd.Parameters.AddWithValue("$u", s.UpdatedAt.ToString("o"));
            cmd.Parameters.AddWithValue("$conv", s.ConversationJson);
            cmd.Parameters.AddWithValue("$act", s.ActivityJson);
            cmd.Parameters.AddWithValue("$art", s.ArtifactsJson);
            cmd.Parameters.AddWithValue("$prev", s.Preview);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) { Logger.Warn("WorkSessionStore.Save: " + ex.Message); }
    }

    public void Rename(string id, string title)
    {
        try
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // Renaming also bumps UpdatedAt, which moves the session to the top of List.
            cmd.CommandText = "UPDATE work_sessions SET Title=$t, UpdatedAt=$u WHERE Id=$id";
            cmd.Parameters.AddWithValue("$t", title);
            cmd.Parameters.AddWithValue("$u", DateTime.UtcNow.ToString("o"));
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) { Logger.Warn("WorkSessionStore.Rename: " + ex.Message); }
    }

    public void Delete(string id)
    {
        try
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // Deleting an id that does not exist affects no rows and raises no error.
            cmd.CommandText = "DELETE FROM work_sessions WHERE Id=$id";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) { Logger.Warn("WorkSessionStore.Delete: " + ex.Message); }
    }

    /// <summary>
    /// Column ordinals must match the SELECT order used in List and Load. DateTime.Parse turns the
    /// stored UTC "Z" strings into local-time values, and only Preview is checked for NULL.
    /// </summary>
    private static WorkSession Read(SqliteDataReader r) => new()
    {
        Id = r.GetString(0),
        Title = r.GetString(1),
        ProjectName = r.GetString(2),
        FolderRoot = r.GetString(3),
        StagingDir = r.GetString(4),
        CreatedAt = DateTime.Parse(r.GetString(5)),
        UpdatedAt = DateTime.Parse(r.GetString(6)),
        ConversationJson = r.GetString(7),
        ActivityJson = r.GetString(8),
        ArtifactsJson = r.GetString(9),
        Preview = r.IsDBNull(10) ? "" : r.GetString(10),
    };
}
