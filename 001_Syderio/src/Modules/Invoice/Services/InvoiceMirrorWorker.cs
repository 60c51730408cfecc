/*
 * Keeps a durable SQLite queue of invoice and sub-consultant payout changes and replays them into
 * one CSV per table inside each project's linked invoices folder. Callers enqueue a JSON snapshot
 * of the row. A 30-second dispatcher timer, plus one immediate run from Start, drains up to 100
 * queued rows per pass on the thread pool. For each row the target CSV is read in full, the row is
 * replaced by its Id, and the file is rewritten through a temporary file. A queued row is removed
 * only after its CSV write succeeds, and every command on the single shared SQLite connection runs
 * under one lock.
 */
using Syderio.Helpers;
using Syderio.Modules.Invoice.Models;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Syderio.Modules.Invoice.Services
{
    /// <summary>
    /// Mirrors project-scoped invoice + payout rows to the matched
    /// project's invoices folder as CSV sidecars.
    ///
    /// One file per project, never per invoice:
    ///   {project's invoices folder}/invoices.csv         ← all invoice rows
    ///   {project's invoices folder}/sub_consultant_payouts.csv
    ///
    /// Failure of any single mirror doesn't block the UI; the row stays
    /// queued and is retried on the next drain.
    /// </summary>
    public sealed class InvoiceMirrorWorker : IDisposable
    {
        private readonly string _backupRoot;
        private readonly ProjectNameLookup _projectLookup;
        /// <summary>
        /// Held open for the worker's lifetime and used from both the caller's thread and the drain
        /// thread, which is why each command on it is issued inside a lock on _enqueueLock.
        /// </summary>
        private readonly SqliteConnection _queue;
        /// <summary>
        /// The timer belongs to the dispatcher of the thread that built the worker, so Tick runs
        /// there and DrainAsync has to push the real work onto the thread pool.
        /// </summary>
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(30) };
        private readonly object _enqueueLock = new();
        /// <summary>
        /// True for the length of one pass, so a tick that fires while a pass is still running
        /// returns at once instead of starting another.
        /// </summary>
        private bool _draining;
        private bool _disposed;
        /// <summary>
        /// Keyset cursor over (enqueued_at, id) holding the last row of the previous full batch;
        /// see the worked example in DrainAsync.
        /// </summary>
        private string _cursorEnqueuedAt = "";
        private long _cursorId;

        public InvoiceMirrorWorker(ProjectNameLookup projectLookup)
        {
            _projectLookup = projectLookup;
            var db = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Syderio", "invoice-mirror-queue.db");
            // SQLite creates the database file but not missing folders, so the directory is made
            // first.
            Directory.CreateDirectory(Path.GetDirectoryName(db)!);
            _queue = new SqliteConnection($"Data Source={db}");
            _queue.Open();
            // The table must exist before any Enqueue or drain runs; because the statements use IF
            // NOT EXISTS, reopening an existing queue keeps its pending rows.
            EnsureSchema();
            _backupRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Prilebex Consulting", "Sensitive - Documents",
                "Syderio Sensitive Data", "Invoices-Backup");
        }

        public void Start()
        {
            // The IsEnabled check stops a second call from attaching another Tick handler, which
            // would double the drains.
            if (_disposed || _timer.IsEnabled) return;
            _timer.Tick += async (_, _) => await DrainAsync();
            _timer.Start();
            // Runs one pass right away instead of waiting for the first 30-second tick.
            _ = Task.Run(DrainAsync);
            Logger.Info("InvoiceMirrorWorker started.");
        }

        // ----- Enqueue -----

        public void EnqueueInvoiceUpsert(Models.Invoice inv)      => Enqueue("invoices", inv.Id, inv.ProjectId, "UPSERT", inv);
        /// <summary>
        /// Deletes are queued with the full row snapshot as well; the drain writes that snapshot
        /// the same way as an upsert, so the row stays in the CSV carrying whatever DeletedAt the
        /// snapshot holds.
        /// </summary>
        public void EnqueueInvoiceDelete(Models.Invoice inv)      => Enqueue("invoices", inv.Id, inv.ProjectId, "DELETE", inv);
        public void EnqueuePayoutUpsert(Models.SubConsultantPayout p) => Enqueue("sub_consultant_payouts", p.Id, p.ProjectId, "UPSERT", p);
        public void EnqueuePayoutDelete(Models.SubConsultantPayout p) => Enqueue("sub_consultant_payouts", p.Id, p.ProjectId, "DELETE", p);

        /// <summary>
        /// The payload is serialized here, so the queued JSON reflects the object as it was at
        /// enqueue time, not any later edits.
        /// </summary>
        private void Enqueue(string table, Guid rowId, Guid projectId, string op, object payload)
        {
            try
            {
                lock (_enqueueLock)
                {
                    using var cmd = _queue.CreateCommand();
                    cmd.CommandText = @"INSERT INTO pending_mirrors
                    (table_name, row_id, project_id, operation, payload_json, enqueued_at)
                    VALUES ($t, $r, $p, $o, $j, $now)";
                    cmd.Parameters.AddWithValue("$t",   table);
                    cmd.Parameters.AddWithValue("$r",   rowId.ToString());
                    cmd.Parameters.AddWithValue("$p",   projectId.ToString());
                    cmd.Parameters.AddWithValue("$o",   op);
                    cmd.Parameters.AddWithValue("$j",   JsonSerializer.Serialize(payload));
                    // Round-trip UTC timestamps all have the same width, so sorting them as text
                    // in the drain query matches time order.
                    cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // A failed insert is only logged: the change never enters the queue and reaches
                // the CSV only if the same row is enqueued again later.
                Logger.Warn($"InvoiceMirrorWorker enqueue failed: {ex.Message}");
            }
        }

        // ----- Drain tick -----

        private async Task DrainAsync()
        {
            if (_draining || _disposed) return;
            _draining = true;
            try
            {
                // The whole pass, file I/O included, runs on the thread pool so timer ticks on the
                // dispatcher don't block the UI.
                await Task.Run(() =>
                {
                    List<(long id, string table, string rowId, string projectId, string op, string payload)> batch;
                    lock (_enqueueLock)
                    {
                        using var cmd = _queue.CreateCommand();
                        // Oldest first from a cursor, capped at 100 rows per drain; the next
                        // 30-second tick continues after the last row read, and a short batch
                        // starts the cursor again from the oldest row.
                        cmd.CommandText = @"SELECT id, table_name, row_id, project_id, operation, payload_json, enqueued_at
                                       FROM pending_mirrors
                                       WHERE enqueued_at > $e OR (enqueued_at = $e AND id > $i)
                                       ORDER BY enqueued_at, id LIMIT 100";
                        // The WHERE clause resumes strictly after the cursor row; the id tie-break
                        // keeps rows that share one enqueued_at value from being skipped or read
                        // twice.
                        cmd.Parameters.AddWithValue("$e", _cursorEnqueuedAt);
                        cmd.Parameters.AddWithValue("$i", _cursorId);
                        batch = new List<(long, string, string, string, string, string)>();
                        string lastAt = "";
                        long lastId = 0;
                        using var r = cmd.ExecuteReader();
                        while (r.Read())
                        {
                            batch.Add((r.GetInt64(0), r.GetString(1), r.GetString(2),
                                       r.GetString(3), r.GetString(4), r.GetString(5)));
                            lastAt = r.GetString(6);
                            lastId = r.GetInt64(0);
                        }
                        // Example: with 250 rows queued, passes read 100, 100, then 50. The first
                        // two move the cursor to their last row, and the short third one resets
                        // it, so the fourth pass starts again at the oldest row still queued and
                        // picks up rows that failed earlier.
                        if (batch.Count < 100) { _cursorEnqueuedAt = ""; _cursorId = 0; }
                        else { _cursorEnqueuedAt = lastAt; _cursorId = lastId; }
                    }

                    int drained = 0;
                    // Each row has its own try, so one failing row doesn't stop the rest of the
                    // batch.
                    foreach (var (id, table, rowId, projectId, op, payloadJson) in batch)
                    {
                        try
                        {
                            var pid = Guid.Parse(projectId);
                            var projectName = _projectLookup.GetName(pid);
                            // Resolve the linked invoices folder; skip if not linked.
                            var app = Application.Current as App;
                            // ResolvePathForWrite gives null when the project has no linked
                            // invoices folder.
                            var invDir = app?.FolderTemplates?.ResolvePathForWrite(projectName, "invoices", pid);
                            if (invDir == null)
                            {
                                Logger.Warn($"[Invoice] {projectName} — invoices folder not linked, skipped (link via Settings → Projects → Filing structure)");
                                // This skip neither deletes the row nor bumps attempts, so the row
                                // stays queued and is tried on each later pass until a folder is
                                // linked.
                                continue;
                            }

                            // The file name comes from the table name: invoices.csv or
                            // sub_consultant_payouts.csv.
                            var filePath = Path.Combine(invDir, $"{table}.csv");
                            // The operation column doesn't choose the write path: UPSERT and
                            // DELETE rows both go through the upsert of their payload.
                            if (table == "invoices")
                            {
                                var inv = JsonSerializer.Deserialize<Models.Invoice>(payloadJson) ?? throw new InvalidOperationException("Null invoice payload");
                                UpsertInvoiceCsv(filePath, inv);
                            }
                            else if (table == "sub_consultant_payouts")
                            {
                                var p = JsonSerializer.Deserialize<Models.SubConsultantPayout>(payloadJson) ?? throw new InvalidOperationException("Null payout payload");
                                UpsertPayoutCsv(filePath, p);
                            }
                            else throw new InvalidOperationException($"Unknown table {table}");

                            // The queue row is deleted only after the CSV write has returned. If
                            // the process stops between the write and this delete, the same row is
                            // written again on a later pass, and the Id-keyed upsert just replaces
                            // it.
                            lock (_enqueueLock)
                            {
                                using var dcmd = _queue.CreateCommand();
                                dcmd.CommandText = "DELETE FROM pending_mirrors WHERE id = $id";
                                dcmd.Parameters.AddWithValue("$id", id);
                                dcmd.ExecuteNonQuery();
                            }
                            drained++;
                        }
                        catch (Exception ex)
                        {
                            Logger.Warn($"InvoiceMirrorWorker drain failed for row {rowId} ({op} on {table}): {ex.Message}");
                            try
                            {
                                lock (_enqueueLock)
                                {
                                    using var pcmd = _queue.CreateCommand();
                                    // The row is kept; attempts and last_error only record the
                                    // failure, and the row comes back on a later pass.
                                    pcmd.CommandText = @"UPDATE pending_mirrors
                                                  SET attempts = attempts + 1, last_error = $err
                                                  WHERE id = $id";
                                    pcmd.Parameters.AddWithValue("$err", ex.Message);
                                    pcmd.Parameters.AddWithValue("$id",  id);
                                    pcmd.ExecuteNonQuery();
                                }
                            }
                            catch (Exception updateEx)
                            {
                                Logger.Warn($"InvoiceMirrorWorker attempts-bump failed: {updateEx.Message}");
                            }
                        }
                    }
                    if (drained > 0) Logger.Info($"InvoiceMirrorWorker: mirrored {drained} row(s).");
                });
            }
            catch (Exception ex)
            {
                Logger.Warn($"InvoiceMirrorWorker drain outer: {ex.Message}");
            }
            finally { _draining = false; }
        }

        // ----- CSV upsert helpers (read-merge-write per project folder) -----

        private static void UpsertInvoiceCsv(string file, Models.Invoice inv)
        {
            // Read existing rows, overwrite by PK (row_id), rewrite file.
            var rows = ReadAllInvoiceRows(file);
            // Keyed by Id, so an existing row is replaced and a new one is added, while every
            // other row read from the file is kept.
            rows[inv.Id] = inv;
            WriteInvoiceCsv(file, rows);
        }

        private static void UpsertPayoutCsv(string file, Models.SubConsultantPayout p)
        {
            var rows = ReadAllPayoutRows(file);
            rows[p.Id] = p;
            WritePayoutCsv(file, rows);
        }

        /// <summary>
        /// Rows are rebuilt only from the _json column. The other columns are a readable copy and
        /// are never parsed back.
        /// </summary>
        private static Dictionary<Guid, Models.Invoice> ReadAllInvoiceRows(string file)
        {
            var dict = new Dictionary<Guid, Models.Invoice>();
            if (!File.Exists(file)) return dict;
            var lines = File.ReadAllLines(file);
            // An empty file, or one holding only a header, gives no rows.
            if (lines.Length < 2) return dict;
            var header = SplitCsv(lines[0]);
            int jsonIdx = Array.IndexOf(header, "_json");
            // With no _json column nothing is read back, so the next write holds only the incoming
            // row.
            if (jsonIdx < 0) return dict;
            for (int i = 1; i < lines.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i])) continue;
                var f = SplitCsv(lines[i]);
                if (f.Length <= jsonIdx) continue;
                try
                {
                    // A line whose JSON fails to parse is skipped, and because the file is
                    // rewritten from this dictionary, that line is not carried into the next
                    // write.
                    var inv = JsonSerializer.Deserialize<Models.Invoice>(f[jsonIdx]);
                    if (inv != null) dict[inv.Id] = inv;
                }
                catch { /* corrupt line — skip */ }
            }
            return dict;
        }

        /// <summary>
        /// Follows the same rules as ReadAllInvoiceRows, for payout rows.
        /// </summary>
        private static Dictionary<Guid, Models.SubConsultantPayout> ReadAllPayoutRows(string file)
        {
            var dict = new Dictionary<Guid, Models.SubConsultantPayout>();
            if (!File.Exists(file)) return dict;
            var lines = File.ReadAllLines(file);
            if (lines.Length < 2) return dict;
            var header = SplitCsv(lines[0]);
            int jsonIdx = Array.IndexOf(header, "_json");
            if (jsonIdx < 0) return dict;
            for (int i = 1; i < lines.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i])) continue;
                var f = SplitCsv(lines[i]);
                if (f.Length <= jsonIdx) continue;
                try
                {
                    var p = JsonSerializer.Deserialize<Models.SubConsultantPayout>(f[jsonIdx]);
                    if (p != null) dict[p.Id] = p;
                }
                catch { }
            }
            return dict;
        }

        private static void WriteInvoiceCsv(string file, Dictionary<Guid, Models.Invoice> rows)
        {
            // Writes to a sibling .tmp file and then moves it over the target, so the CSV is
            // replaced in one step and is not left half-written if writing throws.
            var tmp = file + ".tmp";
            using (var sw = new StreamWriter(tmp, false, Encoding.UTF8))
            {
                sw.WriteLine("invoice_number,date_invoiced,amount_excl_vat,amount_incl_vat,date_paid,project_id,id,deleted_at,_json");
                // Rows are sorted by invoice number on every write, so file order doesn't follow
                // queue order.
                foreach (var inv in rows.Values.OrderBy(i => i.InvoiceNumber))
                {
                    // Amounts use the invariant culture, so the decimal mark is always a dot and
                    // can't add a comma that would split the field. The JSON column is quoted
                    // because it contains commas and quotes.
                    sw.WriteLine(string.Join(",",
                        inv.InvoiceNumber,
                        inv.DateInvoiced.ToString("yyyy-MM-dd"),
                        inv.AmountExclVat.ToString("F2", CultureInfo.InvariantCulture),
                        inv.AmountInclVat.ToString("F2", CultureInfo.InvariantCulture),
                        inv.DatePaid?.ToString("yyyy-MM-dd") ?? "",
                        inv.ProjectId,
                        inv.Id,
                        inv.DeletedAt?.ToString("o") ?? "",
                        EscapeCsvField(JsonSerializer.Serialize(inv))));
                }
            }
            File.Move(tmp, file, overwrite: true);
        }

        private static void WritePayoutCsv(string file, Dictionary<Guid, Models.SubConsultantPayout> rows)
        {
            var tmp = file + ".tmp";
            using (var sw = new StreamWriter(tmp, false, Encoding.UTF8))
            {
                sw.WriteLine("date_received,vendor_name,amount_excl_vat,amount_incl_vat,date_paid,invoice_id,project_id,id,deleted_at,_json");
                // Payout rows are ordered by DateReceived. VendorName is quoted below because it
                // is free text.
                foreach (var p in rows.Values.OrderBy(p => p.DateReceived))
                {
                    sw.WriteLine(string.Join(",",
                        p.DateReceived.ToString("yyyy-MM-dd"),
                        EscapeCsvField(p.VendorName),
                        p.AmountExclVat.ToString("F2", CultureInfo.InvariantCulture),
                        p.AmountInclVat.ToString("F2", CultureInfo.InvariantCulture),
                        p.DatePaid?.ToString("yyyy-MM-dd") ?? "",
                        p.InvoiceId?.ToString() ?? "",
                        p.ProjectId,
                        p.Id,
                        p.DeletedAt?.ToString("o") ?? "",
                        EscapeCsvField(JsonSerializer.Serialize(p))));
                }
            }
            File.Move(tmp, file, overwrite: true);
        }

        /// <summary>
        /// Always wraps the value in quotes and doubles any inner quote, so a"b becomes "a""b",
        /// which SplitCsv turns back into a"b. Null becomes an empty quoted field.
        /// </summary>
        private static string EscapeCsvField(string? s)
        {
            if (s == null) s = "";
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Splits on commas outside quotes, and a doubled quote inside quotes yields one quote
        /// character. For example, x,"y ""z""",w gives x, then y "z", then w. A line ending in a
        /// comma gives a trailing empty field.
        /// </summary>
        private static string[] SplitCsv(string line)
        {
            var result = new List<string>();
            var cur = new StringBuilder();
            bool inQuote = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (inQuote)
                {
                    if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                    else if (c == '"') inQuote = false;
                    else cur.Append(c);
                }
                else
                {
                    if (c == ',') { result.Add(cur.ToString()); cur.Clear(); }
                    else if (c == '"') inQuote = true;
                    else cur.Append(c);
                }
            }
            result.Add(cur.ToString());
            return result.ToArray();
        }

        private static string SanitiseFolder(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "_unknown";
            var bad = Path.GetInvalidFileNameChars();
            var s = name;
            foreach (var b in bad) s = s.Replace(b, '_');
            return s;
        }

        /// <summary>
        /// Runs once from the constructor. The index on enqueued_at serves the drain query's cursor
        /// filter and its ordering.
        /// </summary>
        private void EnsureSchema()
        {
            using var cmd = _queue.CreateCommand();
            // attempts defaults to 0, so Enqueue's insert needn't set it, and last_error stays
            // null until a drain fails.
            cmd.CommandText = @"CREATE TABLE IF NOT EXISTS pending_mirrors (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            table_name TEXT NOT NULL,
            row_id TEXT NOT NULL,
            project_id TEXT NOT NULL,
            operation TEXT NOT NULL,
            payload_json TEXT NOT NULL,
            enqueued_at TEXT NOT NULL,
            attempts INTEGER NOT NULL DEFAULT 0,
            last_error TEXT
        );
        CREATE INDEX IF NOT EXISTS idx_pm_enqueued ON pending_mirrors(enqueued_at);";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// _disposed is set first so later drain calls return early. The connection is then
        /// disposed under the lock, so it isn't closed while another thread holds that lock for a
        /// command.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try { _timer.Stop(); } catch { }
            // After this, any Enqueue fails inside its own try and is only logged.
            try { lock (_enqueueLock) _queue.Dispose(); } catch { }
        }
    }
}
