/*
 * Stores assistant conversations in a SQLite file as a threads table and a messages table keyed by
 * thread Id. Every public method opens its own connection through Open, runs its statements, and
 * catches any exception. On failure it logs a warning and returns whatever it has built so far, or
 * a default. Schema creation runs on the first construction in the process, before any query.
 * AddMessage keeps each thread's UpdatedAt and Preview in step with its newest message, which
 * ListThreads and DeleteEmptyThreads order by. HistoryEndingAtCurrentTurn turns a loaded
 * transcript into provider context without touching the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;
using Syderio.Helpers;
using Syderio.Modules.AiAssistant.Models;


namespace Syderio.Modules.AiAssistant.Services
{
    /// <summary>
    /// SQLite-backed persistence for Assistant conversations.
    /// </summary>
    public sealed class AssistantHistoryRepository
    {
        /// <summary>
        /// Passed verbatim into the connection string's Data Source; never null after construction.
        /// </summary>
        private readonly string _dbPath;
        /// <summary>
        /// Holds 0 until a construction wins the CompareExchange, then 1, and is reset to 0 if
        /// creation throws. Being static, the first successful run covers later instances whatever
        /// their dbPath.
        /// </summary>
        private static int _tablesEnsured;   // one-shot schema init, not once per repository instance

        public AssistantHistoryRepository(string dbPath)
        {
            _dbPath = dbPath ?? throw new ArgumentNullException(nameof(dbPath));
            EnsureTablesOnce();
        }

        private SqliteConnection Open()
        {
            var conn = new SqliteConnection($"Data Source={_dbPath}");
            conn.Open();
            // WAL permits readers concurrently with a writer; busy_timeout converts any
            // other transient contention into a bounded wait instead of an error dialog.
            using (var pragma = conn.CreateCommand())
            {
                pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=5000;";
                pragma.ExecuteNonQuery();
            }
            return conn;
        }

        // Creates the schema once per process; a failure resets the flag so a later construction retries.
        private void EnsureTablesOnce()
        {
            // Only the caller that swaps 0 to 1 proceeds. Every other construction returns at
            // once, including one that races a creation still in progress.
            if (Interlocked.CompareExchange(ref _tablesEnsured, 1, 0) != 0) return;
            try
            {
                using var conn = Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS assistant_threads (
                    Id          TEXT PRIMARY KEY,
                    Title       TEXT NOT NULL,
                    CreatedAt   TEXT NOT NULL,
                    UpdatedAt   TEXT NOT NULL,
                    Preview     TEXT NOT NULL DEFAULT ''
                );

                CREATE TABLE IF NOT EXISTS assistant_messages (
                    Id          INTEGER PRIMARY KEY AUTOINCREMENT,
                    ThreadId    TEXT NOT NULL,
                    Role        TEXT NOT NULL,
                    Content     TEXT NOT NULL,
                    CreatedAt   TEXT NOT NULL,
                    FOREIGN KEY (ThreadId) REFERENCES assistant_threads(Id) ON DELETE CASCADE
                );

                CREATE INDEX IF NOT EXISTS idx_assistant_messages_thread
                    ON assistant_messages(ThreadId, Id);
            ";
                // The IF NOT EXISTS clauses make a rerun after a reset harmless on an existing
                // database.
                cmd.ExecuteNonQuery();

                // Lightweight migrations are additive; existing code continues to work
                // when the new column remains null.
                try
                {
                    using var migrationCmd = conn.CreateCommand();
                    // SQLite has no ADD COLUMN IF NOT EXISTS, so once the column exists this
                    // statement throws and the empty catch swallows it. ListThreads reads this
                    // column as column 5.
                    migrationCmd.CommandText = "ALTER TABLE assistant_threads ADD COLUMN ProjectName TEXT";
                    migrationCmd.ExecuteNonQuery();
                }
                catch { }
            }
            catch (Exception ex) { Interlocked.Exchange(ref _tablesEnsured, 0); Logger.Warn($"AssistantHistory.EnsureTables: {ex.Message}"); }
        }

        // MARK: Threads

        public List<AssistantThread> ListThreads()
        {
            var list = new List<AssistantThread>();
            try
            {
                using var conn = Open();
                using var cmd = conn.CreateCommand();
                // Newest activity first. UpdatedAt is stored as a round-trip "o" string, so text
                // order matches time order while all rows share the same format and offset.
                cmd.CommandText = @"SELECT Id, Title, CreatedAt, UpdatedAt, Preview, ProjectName
                                  FROM assistant_threads
                              ORDER BY UpdatedAt DESC";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // DateTime.Parse converts a stored value ending in Z to local time. A row that
                    // fails to parse ends the loop, and the catch returns the threads read before
                    // it.
                    list.Add(new AssistantThread
                    {
                        Id = reader.GetString(0),
                        Title = reader.GetString(1),
                        CreatedAt = DateTime.Parse(reader.GetString(2)),
                        UpdatedAt = DateTime.Parse(reader.GetString(3)),
                        Preview = reader.IsDBNull(4) ? "" : reader.GetString(4),
                        ProjectName = reader.IsDBNull(5) ? null : reader.GetString(5)
                    });
                }
            }
            catch (Exception ex) { Logger.Warn($"AssistantHistory.ListThreads: {ex.Message}"); }
            return list;
        }

        public AssistantThread CreateThread(string title = "New conversation")
        {
            // Id, CreatedAt and UpdatedAt come from the AssistantThread defaults, and ProjectName
            // stays null, so the thread counts for DeleteEmptyThreads. The object is returned even
            // if the insert fails, so the result does not show whether it was stored.
            var thread = new AssistantThread { Title = title };
            try
            {
                using var conn = Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"INSERT INTO assistant_threads (Id, Title, CreatedAt, UpdatedAt, Preview)
                                VALUES ($id, $title, $created, $updated, '')";
                cmd.Parameters.AddWithValue("$id", thread.Id);
                cmd.Parameters.AddWithValue("$title", thread.Title);
                cmd.Parameters.AddWithValue("$created", thread.CreatedAt.ToString("o"));
                cmd.Parameters.AddWithValue("$updated", thread.UpdatedAt.ToString("o"));
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { Logger.Warn($"AssistantHistory.CreateThread: {ex.Message}"); }
            return thread;
        }

        public void RenameThread(string threadId, string newTitle)
        {
            try
            {
                using var conn = Open();
                using var cmd = conn.CreateCommand();
                // Bumping UpdatedAt moves the thread to the top of ListThreads. An unknown
                // threadId updates no rows and raises nothing.
                cmd.CommandText = "UPDATE assistant_threads SET Title=$t, UpdatedAt=$u WHERE Id=$id";
                cmd.Parameters.AddWithValue("$t", newTitle);
                cmd.Parameters.AddWithValue("$u", DateTime.UtcNow.ToString("o"));
                cmd.Parameters.AddWithValue("$id", threadId);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { Logger.Warn($"AssistantHistory.RenameThread: {ex.Message}"); }
        }

        public void SetThreadProject(string threadId, string projectName)
        {
            try
            {
                using var conn = Open();
                using var cmd = conn.CreateCommand();
                // Unlike RenameThread this leaves UpdatedAt alone, so list order is unchanged. A
                // non-null project name exempts an empty thread from DeleteEmptyThreads.
                cmd.CommandText = "UPDATE assistant_threads SET ProjectName=$p WHERE Id=$id";
                // The cast lets a null name be stored as SQL NULL through DBNull.Value.
                cmd.Parameters.AddWithValue("$p", (object)projectName ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$id", threadId);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { Logger.Warn($"AssistantHistory.SetThreadProject: {ex.Message}"); }
        }

        public void DeleteThread(string threadId)
        {
            try
            {
                using var conn = Open();
                // Messages are deleted explicitly before their thread, so this path does not rely
                // on the cascade clause. If either delete throws, the transaction is disposed
                // uncommitted and both deletes roll back.
                using var tx = conn.BeginTransaction();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "DELETE FROM assistant_messages WHERE ThreadId=$id";
                    cmd.Parameters.AddWithValue("$id", threadId);
                    cmd.ExecuteNonQuery();
                }
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "DELETE FROM assistant_threads WHERE Id=$id";
                    cmd.Parameters.AddWithValue("$id", threadId);
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
            catch (Exception ex) { Logger.Warn($"AssistantHistory.DeleteThread: {ex.Message}"); }
        }

        public int DeleteEmptyThreads(bool keepNewest = true)
        {
            int removed = 0;
            try
            {
                using var conn = Open();
                var emptyIds = new List<string>();
                using (var select = conn.CreateCommand())
                {
                    // The LEFT JOIN leaves m.Id NULL only for threads with no messages, and
                    // threads with a project are skipped even when empty. Newest first, so index 0
                    // is the most recently updated empty thread.
                    select.CommandText = @"SELECT t.Id
                                     FROM assistant_threads t
                                LEFT JOIN assistant_messages m ON m.ThreadId = t.Id
                                    WHERE m.Id IS NULL
                                      AND t.ProjectName IS NULL
                                 ORDER BY t.UpdatedAt DESC";
                    using var reader = select.ExecuteReader();
                    while (reader.Read()) emptyIds.Add(reader.GetString(0));
                }

                // Example: three empty threads with keepNewest true delete indices 1 and 2 and
                // return 2; with keepNewest false all three go. The deletes share no transaction,
                // so a failure partway keeps earlier deletions and returns their count.
                int startIndex = keepNewest ? 1 : 0;
                for (int i = startIndex; i < emptyIds.Count; i++)
                {
                    using var delete = conn.CreateCommand();
                    delete.CommandText = "DELETE FROM assistant_threads WHERE Id=$id";
                    delete.Parameters.AddWithValue("$id", emptyIds[i]);
                    removed += delete.ExecuteNonQuery();
                }
            }
            catch (Exception ex) { Logger.Warn($"AssistantHistory.DeleteEmptyThreads: {ex.Message}"); }
            return removed;
        }

        public void DeleteAll()
        {
            try
            {
                using var conn = Open();
                using var cmd = conn.CreateCommand();
                // Both statements run from one command text, messages first, without a
                // transaction.
                cmd.CommandText = "DELETE FROM assistant_messages; DELETE FROM assistant_threads;";
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { Logger.Warn($"AssistantHistory.DeleteAll: {ex.Message}"); }
        }

        // MARK: Messages

        public List<AssistantMessage> ListMessages(string threadId)
        {
            var list = new List<AssistantMessage>();
            try
            {
                using var conn = Open();
                using var cmd = conn.CreateCommand();
                // Id order is insertion order because Id is an AUTOINCREMENT key. An unknown
                // threadId yields an empty list.
                cmd.CommandText = @"SELECT Id, ThreadId, Role, Content, CreatedAt
                                  FROM assistant_messages
                                 WHERE ThreadId=$id
                              ORDER BY Id ASC";
                cmd.Parameters.AddWithValue("$id", threadId);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    list.Add(new AssistantMessage
                    {
                        Id = reader.GetInt64(0),
                        ThreadId = reader.GetString(1),
                        Role = reader.GetString(2),
                        Content = reader.GetString(3),
                        CreatedAt = DateTime.Parse(reader.GetString(4))
                    });
                }
            }
            catch (Exception ex) { Logger.Warn($"AssistantHistory.ListMessages: {ex.Message}"); }
            return list;
        }

        public List<AssistantMessage> ListRecentMessages(string threadId, int limit = 30)
        {
            var list = new List<AssistantMessage>();
            try
            {
                using var conn = Open();
                using var cmd = conn.CreateCommand();
                // The inner query takes the newest rows by descending Id, and the outer query puts
                // them back in chronological order. Example: 50 messages with limit 30 return the
                // 30 highest Ids, oldest first.
                cmd.CommandText = @"SELECT Id, ThreadId, Role, Content, CreatedAt
                                  FROM (
                                        SELECT Id, ThreadId, Role, Content, CreatedAt
                                          FROM assistant_messages
                                         WHERE ThreadId=$id
                                      ORDER BY Id DESC
                                         LIMIT $limit
                                       ) recent
                              ORDER BY Id ASC";
                cmd.Parameters.AddWithValue("$id", threadId);
                // Example: a limit of 0 or less becomes 1, and 500 becomes 200.
                cmd.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 200));
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    list.Add(new AssistantMessage
                    {
                        Id = reader.GetInt64(0),
                        ThreadId = reader.GetString(1),
                        Role = reader.GetString(2),
                        Content = reader.GetString(3),
                        CreatedAt = DateTime.Parse(reader.GetString(4))
                    });
                }
            }
            catch (Exception ex) { Logger.Warn($"AssistantHistory.ListRecentMessages: {ex.Message}"); }
            return list;
        }

        /// <summary>
        /// Builds provider context from an already loaded transcript so that it starts
        /// with a user turn and ends with the current user text.
        /// </summary>
        internal static List<AssistantChatMessage> HistoryEndingAtCurrentTurn(
            IEnumerable<AssistantMessage> history, string currentText)
        {
            // A null history is treated as empty.
            var context = (history ?? Array.Empty<AssistantMessage>())
                .Select(m => new AssistantChatMessage(m.Role, m.Content))
                .ToList();
            // Drop leading non-user messages so the context opens with a user turn.
            while (context.Count > 0 && context[0].Role != "user") context.RemoveAt(0);
            // The role check above is exact and case-sensitive; this one ignores case. The current
            // text is appended unless the last message is already a user turn with exactly that
            // content, as when the user message was saved before the transcript was loaded.
            // Example: [assistant "hi", user "q1", assistant "a1"] with "q2" gives [user "q1",
            // assistant "a1", user "q2"].
            if (context.Count == 0 || !string.Equals(context[^1].Role, "user", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(context[^1].Content, currentText, StringComparison.Ordinal))
                context.Add(new AssistantChatMessage("user", currentText));
            return context;
        }

        public AssistantMessage AddMessage(string threadId, string role, string content)
        {
            // CreatedAt is UTC now and also becomes the thread's UpdatedAt, so a new message moves
            // its thread to the top of ListThreads.
            var msg = new AssistantMessage
            {
                ThreadId = threadId,
                Role = role,
                Content = content,
                CreatedAt = DateTime.UtcNow
            };
            try
            {
                using var conn = Open();
                using var tx = conn.BeginTransaction();
                long newId;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"INSERT INTO assistant_messages (ThreadId, Role, Content, CreatedAt)
                                    VALUES ($t, $r, $c, $at);
                                    SELECT last_insert_rowid();";
                    cmd.Parameters.AddWithValue("$t", threadId);
                    cmd.Parameters.AddWithValue("$r", role);
                    cmd.Parameters.AddWithValue("$c", content);
                    cmd.Parameters.AddWithValue("$at", msg.CreatedAt.ToString("o"));
                    // The INSERT produces no result set, so ExecuteScalar returns the SELECT's
                    // value: the new row's Id on this same connection. The ?? 0L only guards a
                    // null result.
                    newId = (long)(cmd.ExecuteScalar() ?? 0L);
                }
                msg.Id = newId;

                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Runs in the same transaction as the insert, so the message and the thread's
                    // UpdatedAt and Preview commit together or not at all.
                    cmd.CommandText = @"UPDATE assistant_threads
                                       SET UpdatedAt=$at,
                                           Preview=$prev
                                     WHERE Id=$id";
                    cmd.Parameters.AddWithValue("$at", msg.CreatedAt.ToString("o"));
                    // Preview keeps at most 60 characters plus an ellipsis. A 100-character
                    // message stores its first 60 characters followed by "…", and a 60-character
                    // one is stored whole.
                    cmd.Parameters.AddWithValue("$prev", content.Length > 60 ? content.Substring(0, 60) + "…" : content);
                    cmd.Parameters.AddWithValue("$id", threadId);
                    cmd.ExecuteNonQuery();
                }

                tx.Commit();
            }
            catch (Exception ex) { Logger.Warn($"AssistantHistory.AddMessage: {ex.Message}"); }
            // On failure the message is still returned, with Id left unset if the insert never
            // completed.
            return msg;
        }
    }
}
