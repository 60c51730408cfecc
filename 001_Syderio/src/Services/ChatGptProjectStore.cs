/*
 * Looks up a chat title and returns a project name and working folder for it, or false when it
 * cannot tell. TryResolve checks its inputs and reads the catalogue rows that match the title from
 * the SQLite files under the folder's "sqlite" subfolder. Only if rows exist does it load app
 * state, built from a JSON state file and then a SQLite settings table; that state is cached per
 * folder for 60 seconds under a lock shared with ResetCacheForTests. Decide then maps each row to
 * a placement through Resolve and either accepts a single agreed placement or requires a clearly
 * freshest row. Every failure, including any exception, ends as false with empty outputs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Syderio.Services
{
    internal static class ChatGptProjectStore
    {
        internal static readonly TimeSpan ActiveChatWindow = TimeSpan.FromMinutes(20);

        private const string StateSqlite = ".codex-global-state.sqlite";
        private const string StateJson = ".codex-global-state.json";
        /// <summary>
        /// Files are read in this order. Rows for the same thread id in both files are merged,
        /// keeping the newer one.
        /// </summary>
        private static readonly string[] CatalogueFiles = ["codex.db", "codex-dev.db"];

        /// <summary>
        /// Guards the three cache fields below. Together they hold state for one folder at a time.
        /// </summary>
        private static readonly object CacheGate = new();
        private static string _cachedFolder = "";
        private static DateTime _cacheExpiresUtc;
        private static AppState? _cachedState;

        /// <summary>
        /// Nulling the state is enough to force a reload on the next call, whatever the expiry
        /// value.
        /// </summary>
        internal static void ResetCacheForTests()
        {
            lock (CacheGate)
            {
                _cachedState = null;
                _cachedFolder = "";
            }
        }

        /// <summary>
        /// Returns false for a blank or missing folder, a title that IsMeaningfulTaskTitle rejects,
        /// no matching rows, or any thrown exception. The outputs are set back to empty on every
        /// failure path.
        /// </summary>
        internal static bool TryResolve(string codexFolder, string title, DateTime utcNow,
            out string project, out string root)
        {
            project = "";
            root = "";
            try
            {
                if (string.IsNullOrWhiteSpace(codexFolder) || !Directory.Exists(codexFolder) ||
                    !CodexContextProvider.IsMeaningfulTaskTitle(title))
                {
                    return false;
                }

                // The title is trimmed before it is matched. The catalogue query compares it
                // case-insensitively.
                var rows = ReadThreadRows(Path.Combine(codexFolder, "sqlite"), title.Trim());
                if (rows.Count == 0)
                {
                    return false;
                }

                // State is loaded only once rows exist, so titles with no match never touch the
                // state files.
                var state = LoadStateCached(codexFolder, utcNow);
                return Decide(rows, state, utcNow, codexFolder, out project, out root);
            }
            catch
            {
                project = "";
                root = "";
                return false;
            }
        }

        internal static bool Decide(IReadOnlyList<ThreadRow> rows, AppState state, DateTime utcNow,
            string codexFolder, out string project, out string root)
        {
            project = "";
            root = "";
            if (rows == null || rows.Count == 0)
            {
                return false;
            }

            var resolved = rows
                .Select(row => (row, placement: Resolve(row, state, codexFolder)))
                .ToList();
            var distinct = resolved
                .Select(r => r.placement.Item1 + "\u0001" + r.placement.Item2)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            (string, string) chosen;
            if (distinct.Count == 1)
            {
                // All rows agree here, so the first row's placement stands for all of them.
                chosen = resolved[0].placement;
            }
            else
            {
                // At least two rows exist in this branch, because two distinct placements need two
                // rows, so ordered[1] is valid.
                var ordered = resolved.OrderByDescending(r => r.row.UpdatedAt).ToList();
                // UpdatedAt is in Unix seconds after ReadThreadRowsFrom scales it. Age may be up
                // to 120 s negative (a timestamp ahead of utcNow) and at most 1200 s (20 minutes).
                var age = (utcNow - DateTime.UnixEpoch).TotalSeconds - ordered[0].row.UpdatedAt;
                bool freshest = age is >= -120 and <= 1200;
                bool clear = ordered[0].row.UpdatedAt - ordered[1].row.UpdatedAt >= 60;
                if (!freshest || !clear)
                {
                    // Duplicate titles with different placements and no freshest winner stay uncertain.
                    return false;
                }

                chosen = ordered[0].placement;
            }

            project = chosen.Item1;
            root = chosen.Item2;
            // A placement with both parts empty counts as failure, even when it was unambiguous.
            return project.Length > 0 || root.Length > 0;
        }

        /// <summary>
        /// Picks the project id from the row itself, then from ThreadProject, then from the project
        /// whose root holds the row's folder. The name comes from the first alias that has one, and
        /// the root list from the first alias that has roots. The folder is the row's own usable
        /// folder, or else the first usable root.
        /// </summary>
        private static (string, string) Resolve(ThreadRow row, AppState state, string codexFolder)
        {
            var folder = UsableFolder(row.Folder, codexFolder);
            var projectId = row.ProjectId;
            if (projectId.Length == 0 && state.ThreadProject.TryGetValue(row.ThreadId, out var assigned))
            {
                projectId = assigned;
            }

            if (projectId.Length == 0 && folder.Length > 0)
            {
                projectId = ProjectHoldingFolder(state, folder);
            }

            string name = "";
            List<string>? roots = null;
            foreach (var id in IdAliases(projectId, state))
            {
                if (name.Length == 0 && state.ProjectNames.TryGetValue(id, out var n))
                {
                    name = n;
                }

                // ??= keeps the first list found, so a later alias fills roots only when earlier
                // ones had none.
                roots ??= state.ProjectRoots.TryGetValue(id, out var r) ? r : null;
            }

            if (folder.Length == 0 && roots != null)
            {
                folder = roots.Select(r => UsableFolder(r, codexFolder)).FirstOrDefault(r => r.Length > 0) ?? "";
            }

            return (name.Trim(), folder);
        }

        /// <summary>
        /// Yields nothing for a blank id, otherwise the id and then at most one OlderId entry. The
        /// chain is not followed further.
        /// </summary>
        private static IEnumerable<string> IdAliases(string projectId, AppState state)
        {
            if (string.IsNullOrWhiteSpace(projectId))
            {
                yield break;
            }

            yield return projectId;
            if (state.OlderId.TryGetValue(projectId, out var older))
            {
                yield return older;
            }
        }

        /// <summary>
        /// Picks the longest root that equals the folder or contains it at a backslash boundary.
        /// With roots "D:\src" and "D:\src\app", folder "D:\src\app\lib" gets the second; "D:\src2"
        /// never matches "D:\src".
        /// </summary>
        private static string ProjectHoldingFolder(AppState state, string folder)
        {
            string bestId = "";
            int bestLength = -1;
            var target = Normalise(folder);
            foreach (var (id, paths) in state.ProjectRoots)
            {
                foreach (var candidate in paths)
                {
                    var root = Normalise(candidate);
                    // A root shorter than four characters is skipped. "C:\" normalises to "C:",
                    // which would otherwise prefix every path on the drive.
                    if (root.Length < 4)
                    {
                        continue;
                    }

                    if ((target.Equals(root, StringComparison.OrdinalIgnoreCase) ||
                         target.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)) &&
                        root.Length > bestLength)
                    {
                        bestId = id;
                        bestLength = root.Length;
                    }
                }
            }

            return bestId;
        }

        private static string Normalise(string path)
        {
            // A null path becomes "". "C:/work/" becomes "C:\work", so comparisons elsewhere can
            // rely on backslashes and no trailing separator.
            return (path ?? "").Trim().Replace('/', '\\').TrimEnd('\\');
        }

        /// <summary>
        /// Returns the normalised folder, or "" when it is shorter than four characters, lies at or
        /// under codexFolder, or sits in a .codex directory or under Documents\Codex.
        /// </summary>
        internal static string UsableFolder(string folder, string codexFolder)
        {
            var value = Normalise(folder);
            if (value.Length < 4)
            {
                return "";
            }

            var codex = Normalise(codexFolder);
            if (codex.Length > 0 && (value.Equals(codex, StringComparison.OrdinalIgnoreCase) ||
                                     value.StartsWith(codex + "\\", StringComparison.OrdinalIgnoreCase)))
            {
                return "";
            }

            if (value.Contains("\\.codex\\", StringComparison.OrdinalIgnoreCase) ||
                value.EndsWith("\\.codex", StringComparison.OrdinalIgnoreCase) ||
                value.Contains("\\Documents\\Codex\\", StringComparison.OrdinalIgnoreCase) ||
                value.EndsWith("\\Documents\\Codex", StringComparison.OrdinalIgnoreCase))
            {
                return "";
            }

            return value;
        }

        /// <summary>
        /// Thread ids are compared ignoring case. On equal timestamps the row from the earlier file
        /// is kept, because only a strictly newer row replaces it. Missing files are skipped.
        /// </summary>
        internal static List<ThreadRow> ReadThreadRows(string sqliteFolder, string title)
        {
            var byThread = new Dictionary<string, ThreadRow>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in CatalogueFiles)
            {
                var path = Path.Combine(sqliteFolder, file);
                if (!File.Exists(path))
                {
                    continue;
                }

                foreach (var row in ReadThreadRowsFrom(path, title))
                {
                    if (!byThread.TryGetValue(row.ThreadId, out var current) || row.UpdatedAt > current.UpdatedAt)
                    {
                        byThread[row.ThreadId] = row;
                    }
                }
            }

            return byThread.Values.ToList();
        }

        /// <summary>
        /// Each file gives at most its 64 newest matches. The first pass selects project_id. A
        /// SqliteException moves to a second pass that selects NULL in its place, and if both
        /// passes fail the result is empty. Any other exception returns the rows read so far.
        /// </summary>
        private static List<ThreadRow> ReadThreadRowsFrom(string path, string title)
        {
            foreach (var withProject in new[] { true, false })
            {
                var rows = new List<ThreadRow>();
                try
                {
                    using var connection = OpenReadOnly(path);
                    using var command = connection.CreateCommand();
                    command.CommandText =
                        "SELECT thread_id, " + (withProject ? "project_id" : "NULL") + ", cwd, source_updated_at " +
                        "FROM local_thread_catalog WHERE display_title = $title COLLATE NOCASE " +
                        "ORDER BY source_updated_at DESC LIMIT 64";
                    command.Parameters.AddWithValue("$title", title);
                    using var reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        var threadId = Text(reader, 0);
                        if (threadId.Length == 0)
                        {
                            continue;
                        }

                        double updated = 0;
                        if (!reader.IsDBNull(3))
                        {
                            // If parsing fails, TryParse leaves updated at 0, which makes the row
                            // look very old in Decide.
                            double.TryParse(Convert.ToString(reader.GetValue(3),
                                    System.Globalization.CultureInfo.InvariantCulture),
                                System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out updated);
                        }

                        // Values above 1e11 are taken as milliseconds: 1,700,000,000,000 becomes
                        // 1,700,000,000 seconds.
                        if (updated > 100000000000)
                        {
                            updated /= 1000.0;
                        }

                        rows.Add(new ThreadRow(threadId, Text(reader, 1), Text(reader, 2), updated));
                    }

                    return rows;
                }
                catch (Microsoft.Data.Sqlite.SqliteException)
                {
                    continue;
                }
                catch
                {
                    return rows;
                }
            }

            return [];
        }

        /// <summary>
        /// Turns NULL into "" and any other value into its invariant-culture string, trimmed.
        /// </summary>
        private static string Text(Microsoft.Data.Sqlite.SqliteDataReader reader, int index)
        {
            return reader.IsDBNull(index)
                ? ""
                : (Convert.ToString(reader.GetValue(index),
                       System.Globalization.CultureInfo.InvariantCulture) ?? "").Trim();
        }

        /// <summary>
        /// Read-only and unpooled, with DefaultTimeout set to 1 second. The caller owns and
        /// disposes the returned open connection.
        /// </summary>
        private static Microsoft.Data.Sqlite.SqliteConnection OpenReadOnly(string path)
        {
            var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,
                Cache = Microsoft.Data.Sqlite.SqliteCacheMode.Shared,
                Pooling = false,
                DefaultTimeout = 1
            };
            var connection = new Microsoft.Data.Sqlite.SqliteConnection(builder.ToString());
            connection.Open();
            return connection;
        }

        /// <summary>
        /// A hit needs a cached state, utcNow before expiry, and the same folder ignoring case. The
        /// load runs outside the lock, so two concurrent misses may both load; the last one to
        /// finish is stored. Expiry is counted from the caller's utcNow, not the clock.
        /// </summary>
        private static AppState LoadStateCached(string codexFolder, DateTime utcNow)
        {
            lock (CacheGate)
            {
                if (_cachedState != null && utcNow < _cacheExpiresUtc &&
                    string.Equals(_cachedFolder, codexFolder, StringComparison.OrdinalIgnoreCase))
                {
                    return _cachedState;
                }
            }

            var loaded = LoadState(codexFolder);
            lock (CacheGate)
            {
                _cachedState = loaded;
                _cachedFolder = codexFolder;
                _cacheExpiresUtc = utcNow.AddSeconds(60);
            }

            return loaded;
        }

        /// <summary>
        /// The JSON file is applied first and the SQLite settings second. Names, roots and OlderId
        /// entries are assigned outright, so SQLite values replace JSON ones for the same id. Any
        /// read or parse failure silently leaves partially filled state.
        /// </summary>
        internal static AppState LoadState(string codexFolder)
        {
            var state = new AppState();
            var json = Path.Combine(codexFolder, StateJson);
            if (File.Exists(json))
            {
                try
                {
                    // ReadWrite and Delete sharing let the file be read while another process
                    // still has it open for writing.
                    using var stream = new FileStream(json, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete);
                    using var document = System.Text.Json.JsonDocument.Parse(stream);
                    WalkJsonState(document.RootElement, state, 0);
                }
                catch
                {
                }
            }

            // SQLite holds the same keys and is the authority when JSON lags it.
            var sqliteState = Path.Combine(codexFolder, StateSqlite);
            if (File.Exists(sqliteState))
            {
                try
                {
                    using var connection = OpenReadOnly(sqliteState);
                    using var command = connection.CreateCommand();
                    // ORDER BY key applies the settings alphabetically. Thread-project-assignments
                    // therefore comes after the sidebar and thread-order keys and overwrites what
                    // they added. Those earlier keys only fill gaps.
                    command.CommandText =
                        "SELECT key, value FROM settings WHERE key IN (" +
                        "'local-projects','thread-project-assignments','sidebar-project-thread-orders'," +
                        "'app-server-project-id-by-legacy-project-id-by-host'," +
                        "'chatgpt-sidebar-state-v1','chatgpt-sidebar-state-v2') ORDER BY key";
                    using var reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        var key = Text(reader, 0);
                        var payload = reader.IsDBNull(1) ? "" : reader.GetString(1);
                        if (payload.Length == 0)
                        {
                            continue;
                        }

                        try
                        {
                            using var value = System.Text.Json.JsonDocument.Parse(payload);
                            // A malformed value for one key is skipped, and the remaining keys are
                            // still applied.
                            ApplyKey(key, value.RootElement, state);
                        }
                        catch (System.Text.Json.JsonException)
                        {
                        }
                    }
                }
                catch
                {
                }
            }

            return state;
        }

        /// <summary>
        /// Searches nested objects down to depth 3 for the known keys. A known key's value is
        /// handed to ApplyKey and not searched further, and arrays are never entered.
        /// </summary>
        private static void WalkJsonState(System.Text.Json.JsonElement element, AppState state, int depth)
        {
            if (element.ValueKind != System.Text.Json.JsonValueKind.Object || depth > 3)
            {
                return;
            }

            foreach (var property in element.EnumerateObject())
            {
                if (IsKnownKey(property.Name))
                {
                    ApplyKey(property.Name, property.Value, state);
                }
                else if (property.Value.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    WalkJsonState(property.Value, state, depth + 1);
                }
            }
        }

        private static bool IsKnownKey(string key)
        {
            return key == "local-projects" || key == "thread-project-assignments" ||
                   key == "sidebar-project-thread-orders" ||
                   key == "app-server-project-id-by-legacy-project-id-by-host" ||
                   key == "chatgpt-sidebar-state-v1" || key == "chatgpt-sidebar-state-v2";
        }

        /// <summary>
        /// Handles only the six known keys; any other key is ignored. Each branch returns early
        /// when its value is not an object, and skips entries that are not objects.
        /// </summary>
        internal static void ApplyKey(string key, System.Text.Json.JsonElement value, AppState state)
        {
            if (key == "local-projects")
            {
                if (value.ValueKind != System.Text.Json.JsonValueKind.Object)
                {
                    return;
                }

                foreach (var project in value.EnumerateObject())
                {
                    if (project.Value.ValueKind != System.Text.Json.JsonValueKind.Object)
                    {
                        continue;
                    }

                    // The project id is the property name. Entries with a blank id are dropped
                    // even when they carry a name.
                    var id = project.Name.Trim();
                    var name = Str(project.Value, "name");
                    if (id.Length == 0)
                    {
                        continue;
                    }

                    if (name.Length > 0)
                    {
                        state.ProjectNames[id] = name;
                    }

                    if (project.Value.TryGetProperty("rootPaths", out var roots) &&
                        roots.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        var paths = roots.EnumerateArray()
                            .Where(r => r.ValueKind == System.Text.Json.JsonValueKind.String)
                            .Select(r => (r.GetString() ?? "").Trim())
                            .Where(r => r.Length > 0)
                            .ToList();
                        if (paths.Count > 0)
                        {
                            // A project whose rootPaths hold no non-empty strings keeps any roots
                            // it already had.
                            state.ProjectRoots[id] = paths;
                        }
                    }

                    if (project.Value.TryGetProperty("chatGptBacking", out var backing) &&
                        backing.ValueKind == System.Text.Json.JsonValueKind.Object)
                    {
                        var older = Str(backing, "projectId");
                        if (older.Length > 0)
                        {
                            // Maps the backing project id to the local id, so IdAliases given the
                            // backing id also yields the local id.
                            state.OlderId[older] = id;
                        }
                    }
                }

                return;
            }

            if (key == "thread-project-assignments")
            {
                if (value.ValueKind != System.Text.Json.JsonValueKind.Object)
                {
                    return;
                }

                foreach (var assignment in value.EnumerateObject())
                {
                    if (assignment.Value.ValueKind != System.Text.Json.JsonValueKind.Object)
                    {
                        continue;
                    }

                    var projectId = Str(assignment.Value, "projectId");
                    if (projectId.Length > 0)
                    {
                        // Direct assignments overwrite any earlier mapping for the thread.
                        state.ThreadProject[assignment.Name.Trim()] = projectId;
                    }
                }

                return;
            }

            if (key == "sidebar-project-thread-orders")
            {
                if (value.ValueKind != System.Text.Json.JsonValueKind.Object)
                {
                    return;
                }

                // Each property name is a project id whose threadIds list belongs to it. A thread
                // that is already assigned keeps its project, so the first order listing it wins.
                foreach (var order in value.EnumerateObject())
                {
                    if (order.Value.ValueKind != System.Text.Json.JsonValueKind.Object)
                    {
                        continue;
                    }

                    if (order.Value.TryGetProperty("threadIds", out var threads) &&
                        threads.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        foreach (var thread in threads.EnumerateArray())
                        {
                            var id = thread.ValueKind == System.Text.Json.JsonValueKind.String
                                ? (thread.GetString() ?? "").Trim()
                                : "";
                            if (id.Length > 0 && !state.ThreadProject.ContainsKey(id))
                            {
                                state.ThreadProject[id] = order.Name.Trim();
                            }
                        }
                    }
                }

                return;
            }

            if (key == "app-server-project-id-by-legacy-project-id-by-host")
            {
                if (value.ValueKind != System.Text.Json.JsonValueKind.Object)
                {
                    return;
                }

                // Per host, each legacy id maps to an app-server id. It is stored reversed (app id
                // to legacy id), and a later host overwrites the same app id.
                foreach (var host in value.EnumerateObject())
                {
                    if (host.Value.ValueKind != System.Text.Json.JsonValueKind.Object)
                    {
                        continue;
                    }

                    foreach (var remap in host.Value.EnumerateObject())
                    {
                        var app = remap.Value.ValueKind == System.Text.Json.JsonValueKind.String
                            ? (remap.Value.GetString() ?? "").Trim()
                            : "";
                        if (app.Length > 0)
                        {
                            state.OlderId[app] = remap.Name.Trim();
                        }
                    }
                }

                return;
            }

            if (key == "chatgpt-sidebar-state-v1" || key == "chatgpt-sidebar-state-v2")
            {
                CollectSidebar(value, state, 0);
            }
        }

        /// <summary>
        /// Walks arrays and objects down to depth 8. Any object with id and name supplies a project
        /// name, and any object with id, projectId and a title property is treated as a thread
        /// assignment. Both only fill missing entries, and one object can do both.
        /// </summary>
        private static void CollectSidebar(System.Text.Json.JsonElement element, AppState state, int depth)
        {
            if (depth > 8)
            {
                return;
            }

            if (element.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var item in element.EnumerateArray())
                {
                    CollectSidebar(item, state, depth + 1);
                }

                return;
            }

            if (element.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return;
            }

            var id = Str(element, "id");
            var name = Str(element, "name");
            if (id.Length > 0 && name.Length > 0 && !state.ProjectNames.ContainsKey(id))
            {
                state.ProjectNames[id] = name;
            }

            var projectId = Str(element, "projectId");
            if (id.Length > 0 && projectId.Length > 0 && element.TryGetProperty("title", out _) &&
                !state.ThreadProject.ContainsKey(id))
            {
                state.ThreadProject[id] = projectId;
            }

            foreach (var property in element.EnumerateObject())
            {
                var kind = property.Value.ValueKind;
                if (kind == System.Text.Json.JsonValueKind.Object ||
                    kind == System.Text.Json.JsonValueKind.Array)
                {
                    CollectSidebar(property.Value, state, depth + 1);
                }
            }
        }

        /// <summary>
        /// Gives the trimmed string value, or "" when the parent is not an object or the property
        /// is missing or not a string.
        /// </summary>
        private static string Str(System.Text.Json.JsonElement parent, string property)
        {
            return parent.ValueKind == System.Text.Json.JsonValueKind.Object &&
                   parent.TryGetProperty(property, out var value) &&
                   value.ValueKind == System.Text.Json.JsonValueKind.String
                ? (value.GetString() ?? "").Trim()
                : "";
        }

        /// <summary>
        /// UpdatedAt is Unix seconds, or 0 when unparseable. ProjectId is "" when the column is
        /// NULL or was not selected.
        /// </summary>
        internal sealed record ThreadRow(string ThreadId, string ProjectId, string Folder, double UpdatedAt);

        /// <summary>
        /// Every map ignores key case. ProjectNames maps an id to a name, ProjectRoots an id to
        /// root paths, ThreadProject a thread id to a project id, and OlderId one project id to its
        /// alternate.
        /// </summary>
        internal sealed class AppState
        {
            public readonly Dictionary<string, string> ProjectNames = new(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, List<string>> ProjectRoots = new(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, string> ThreadProject = new(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, string> OlderId = new(StringComparer.OrdinalIgnoreCase);
        }
    }
}
