/*
 * Builds a one-off backup folder named by local time and fills it in a fixed order. It takes a
 * filtered copy of the local SQLite database, then the shared Global and personnel CSV folders,
 * then JSON dumps of Supabase tables when signed in, and finally a manifest. One BackupResult
 * passes through every step, and each step adds file counts, byte totals, warnings and errors to
 * it. Most steps catch their own exceptions, so a failed source does not stop the rest. The
 * manifest is written last because it serialises that accumulated result.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Syderio.Data;
using Syderio.Helpers;
using Microsoft.Data.Sqlite;
namespace Syderio.Services;
/// <summary>
/// Manual backup: captures local SQLite + TimesheetSync CSVs + Supabase tables into a timestamped
/// folder under OneDrive. No scheduler, no rotation,
/// no restore — "right now" snapshots only, kept until the user deletes them.
/// </summary>
public sealed class BackupService
{
    private readonly SyderioDatabase _db;
    private readonly TimesheetSync _sync;
    private readonly SupabaseClient _supabase;
    // Supabase tables to back up. Order isn't significant; we dump each to a JSON file.
    // Tenant-scoped tables filter by current tenant_id; cross-tenant aggregates use false.
    private static readonly (string Table, bool TenantScoped)[] SupabaseBackupTables =
    {
        ("tenants",                  false),
        ("profiles",                 true),
        ("companies",                true),
        ("departments",              true),
        ("projects",                 true),
        ("project_departments",      true),
        ("project_memberships",      true),
        ("project_meta",             true),
        ("user_role_assignments",    true),
        ("syderio_role_assignments", true),
        ("tenant_app_subscriptions", true),
        ("tenant_cost_codes",        true),
        ("global_cost_codes",        false),
        ("timesheets",               true),
        ("time_entries",             true),
        ("planner_tasks",            true),
        ("invoices",                 true),
        ("sub_consultant_payouts",   true),
        ("invoice_counter",          true),
        ("invoice_number_gaps",      true),
        ("diary_targets",            true),
        ("diary_user_targets",       true),
        ("diary_entries",            true),
        ("diary_photos",             true),
        ("diary_settings",           true),
        ("diary_project_settings",   true),
        ("diary_field_definitions",  true),
        ("diary_templates",          true),
        ("diary_site_visits",        true),
        ("diary_instructions",       true),
        ("diary_instruction_recipients", false),  // no tenant_id column — child of diary_instructions
        ("diary_ncrs",               true),
        ("diary_approvals",          true),
        ("diary_audio_notes",        true),
        ("diary_logsheet_periods",   true),
        ("diary_pdf_artifacts",      true),
        ("diary_ref_counters",       false),      // no tenant_id — per-project counter row
        ("livestock_animals",                 true),
        ("livestock_events",                  true),
        ("livestock_weight_records",          true),
        ("livestock_medical_records",         true),
        ("livestock_breeding_records",        true),
        ("livestock_breeding_offspring",      false),
        ("livestock_batch_treatments",        true),
        ("livestock_batch_treatment_animals", false),
    };
    public BackupService(SyderioDatabase db, TimesheetSync sync, SupabaseClient supabase)
    {
        _db = db;
        _sync = sync;
        _supabase = supabase;
    }
    /// <summary>
    /// Performs a full backup. Throws on fatal errors. Returns a result describing what was copied.
    /// </summary>
    public async Task<BackupResult> CreateBackupAsync(IProgress<string>? progress = null)
    {
        var result = new BackupResult();
        var root = ResolveBackupRoot();
        Directory.CreateDirectory(root);
        // The name has minute resolution, so a run at 14:05 lands in a folder ending -1405. Two
        // runs within the same minute share the folder, and the later one overwrites same-named
        // files.
        string folder = Path.Combine(root, DateTime.Now.ToString("yyyy-MM-dd-HHmm"));
        Directory.CreateDirectory(folder);
        result.BackupFolder = folder;
        // 1. Local SQLite DB
        progress?.Report("Snapshotting local database...");
        BackupLocalDb(folder, result);
        // 2. Shared CSV directories: Global/ and the personnel folders.
        progress?.Report("Snapshotting shared CSVs...");
        BackupGlobalCsvs(folder, result);
        progress?.Report("Snapshotting personnel timesheets...");
        BackupAllPersonnel(folder, result);
        // 3. Supabase tables → JSON dumps (best effort; skipped if offline)
        if (_supabase != null && _supabase.IsSignedIn)
        {
            // A signed-in user with no current tenant still gets only a warning from inside this
            // call.
            await BackupSupabaseTablesAsync(folder, result, progress);
        }
        else
        {
            result.Warnings.Add("Skipped Supabase tables — not signed in.");
        }
        // 4. Write a small manifest so the folder is self-describing for future reference
        progress?.Report("Writing manifest...");
        WriteManifest(folder, result);
        return result;
    }
    /// <summary>
    /// Resolves where new backups should be written. Priority:
    ///   1) `Backup.Location` in app_settings (user override via BackupWindow folder picker)
    ///   2) Default: {HOME}\Quantra Consulting\Sensitive - Documents\Syderio Sensitive Data\Backups
    /// </summary>
    public static string ResolveBackupRoot()
    {
        // If there is no running App, or reading the setting fails, or the setting is blank, the
        // default under the user profile is used. A stored value is returned as is, without
        // checking that it exists.
        try
        {
            if (System.Windows.Application.Current is App app && app.Database is { } db)
            {
                var stored = db.GetSetting("Backup.Location");
                if (!string.IsNullOrWhiteSpace(stored)) return stored!;
            }
        }
        catch { }
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Prilebex Consulting", "Sensitive - Documents",
            "Syderio Sensitive Data", "Backups");
    }
    private void BackupLocalDb(string folder, BackupResult result)
    {
        try
        {
            // The source is read from the fixed LocalApplicationData\Syderio path.
            var dbDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syderio");
            var src = Path.Combine(dbDir, "syderio.db");
            if (!File.Exists(src))
            {
                result.Warnings.Add("Local DB not found at " + src);
                return;
            }
            var dest = Path.Combine(folder, "syderio.db");
            CreateFilteredLocalDbSnapshot(src, dest);
            result.FilesCopied++;
            // This counts the filtered snapshot, which can be smaller than the source because
            // evidence rows are removed and the file is vacuumed.
            result.BytesCopied += new FileInfo(dest).Length;
        }
        catch (Exception ex)
        {
            result.Errors.Add("Local DB: " + ex.Message);
        }
    }

    internal static void CreateFilteredLocalDbSnapshot(string sourcePath, string destinationPath)
    {
        string sourceFull = Path.GetFullPath(sourcePath);
        string destinationFull = Path.GetFullPath(destinationPath);
        // Full paths are compared case-insensitively, so writing the snapshot over the live
        // database is refused.
        if (string.Equals(sourceFull, destinationFull, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(
                "The local database backup must have a separate destination.",
                nameof(destinationPath));

        // Filtering works on a temp copy, so its deletes never touch the source. The staged file
        // beside the destination lets the final Move replace any existing file in one step.
        string temporaryPath = Path.Combine(
            Path.GetTempPath(), $"SyderioBackup-{Guid.NewGuid():N}.db");
        string stagedPath = destinationFull + $".{Guid.NewGuid():N}.filtered.tmp";
        try
        {
            // VACUUM INTO produces a single transactionally consistent database.
            try
            {
                // The database is opened read-only with pooling off, so no pooled handle keeps the
                // source open after this block.
                var builder = new SqliteConnectionStringBuilder
                {
                    DataSource = sourceFull,
                    Mode = SqliteOpenMode.ReadOnly,
                    Pooling = false
                };
                using var connection = new SqliteConnection(builder.ToString());
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText = "VACUUM INTO @dest";
                command.Parameters.AddWithValue("@dest", temporaryPath);
                command.ExecuteNonQuery();
            }
            catch
            {
                // On any failure, partial output is removed and the main file is copied raw.
                // File.Copy takes only that file, not any -wal or -shm companion.
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
                File.Copy(sourceFull, temporaryPath, overwrite: true);
            }

            // Filtering happens before the copy into the backup folder, so evidence rows never
            // reach the destination.
            FilterEphemeralEvidenceFromBackup(temporaryPath);
            Directory.CreateDirectory(Path.GetDirectoryName(destinationFull)!);
            // The staged name carries its own GUID, so overwrite: false cannot replace another
            // run's file.
            File.Copy(temporaryPath, stagedPath, overwrite: false);
            File.Move(stagedPath, destinationFull, overwrite: true);
        }
        finally
        {
            // Both temp files are cleaned up even when a step throws. Delete failures are
            // swallowed so they cannot mask the original exception. After a successful Move, the
            // staged file no longer exists.
            try
            {
                if (File.Exists(stagedPath)) File.Delete(stagedPath);
            }
            catch { }
            try
            {
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
            catch { }
        }
    }

    private static void FilterEphemeralEvidenceFromBackup(string databasePath)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false
        };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using (var command = connection.CreateCommand())
        {
            // The checkpoint and the DELETE journal mode fold any WAL content into the main file.
            // secure_delete makes SQLite overwrite freed content with zeros, so deleted evidence
            // does not linger in free pages.
            command.CommandText =
                "PRAGMA wal_checkpoint(TRUNCATE); " +
                "PRAGMA journal_mode=DELETE; " +
                "PRAGMA secure_delete=ON;";
            command.ExecuteNonQuery();
        }
        using var transaction = connection.BeginTransaction();
        foreach (string table in new[] { "DocumentEvidence", "ConversationEvidence" })
        {
            using var exists = connection.CreateCommand();
            exists.Transaction = transaction;
            exists.CommandText =
                "SELECT 1 FROM sqlite_master WHERE type='table' AND name=@name LIMIT 1";
            exists.Parameters.AddWithValue("@name", table);
            if (exists.ExecuteScalar() is null) continue;

            using var delete = connection.CreateCommand();
            delete.Transaction = transaction;
            // Identifiers cannot be bound as parameters, so the name from the fixed array is
            // quoted into the SQL text.
            delete.CommandText = "DELETE FROM \"" + table + "\"";
            delete.ExecuteNonQuery();
        }
        transaction.Commit();
        // VACUUM cannot run inside a transaction, so it comes after Commit. It rebuilds the file
        // so that removed rows leave no free pages behind.
        using (var vacuum = connection.CreateCommand())
        {
            vacuum.CommandText = "VACUUM;";
            vacuum.ExecuteNonQuery();
        }
        connection.Close();
        // Close comes first so nothing holds the side files. Removing them leaves the single .db
        // file complete on its own.
        foreach (string suffix in new[] { "-wal", "-shm", "-journal" })
        {
            string companion = databasePath + suffix;
            if (File.Exists(companion)) File.Delete(companion);
        }
    }
    internal void BackupGlobalCsvs(string folder, BackupResult result)
    {
        try
        {
            // Several source folders may come back. They are merged flat into one Global folder,
            // and the first file seen for each name wins, with names compared case-insensitively.
            // Per-file errors are recorded and copying continues.
            var sources = _sync.SharedDirectories("Global");
            if (sources.Count == 0)
            {
                result.Warnings.Add("Global folder not found at " +
                    Path.Combine(_sync.TimesheetsFolder, "Global"));
                return;
            }
            string dest = Path.Combine(folder, "Global");
            Directory.CreateDirectory(dest);
            var copiedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var source in sources)
                foreach (var file in Directory.GetFiles(source))
            {
                try
                {
                    var name = Path.GetFileName(file);
                    if (IsOneDriveConflictOrStaleBackup(name)) continue;
                    if (copiedFiles.Contains(name)) continue;
                    File.Copy(file, Path.Combine(dest, name), overwrite: true);
                    copiedFiles.Add(name);
                    result.FilesCopied++;
                    result.BytesCopied += new FileInfo(file).Length;
                }
                catch (Exception ex)
                {
                    result.Errors.Add($"Global/{Path.GetFileName(file)}: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            result.Errors.Add("Global folder: " + ex.Message);
        }
    }
    /// <summary>
    /// .bak is matched case-insensitively, but the other three markers are case-sensitive. For
    /// example, "hours-LAPTOP-2.csv" and "report.BAK" are skipped, while "report - copy.csv" is
    /// kept.
    /// </summary>
    private static bool IsOneDriveConflictOrStaleBackup(string fileName)
    {
        if (fileName.EndsWith(".bak", StringComparison.OrdinalIgnoreCase))
            return true;
        if (fileName.Contains(" - Copy")) return true;
        if (fileName.Contains("-DESKTOP-")) return true;
        if (fileName.Contains("-LAPTOP-")) return true;
        return false;
    }
    /// <summary>
    /// Copies one level deep: the files of each user subfolder, not nested folders. The dedup key
    /// is user folder plus file name, so the same name under different users is kept. Across
    /// sources, the first copy wins.
    /// </summary>
    internal void BackupAllPersonnel(string folder, BackupResult result)
    {
        try
        {
            var sources = _sync.SharedDirectories("Personel");
            if (sources.Count == 0)
            {
                result.Warnings.Add("Personnel folder not found at " +
                    Path.Combine(_sync.TimesheetsFolder, "Personel"));
                return;
            }
            string dest = Path.Combine(folder, "Personel");
            Directory.CreateDirectory(dest);
            var copiedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var source in sources)
            foreach (var userDir in Directory.GetDirectories(source))
            {
                var dirName = Path.GetFileName(userDir);
                if (dirName.StartsWith("_") || dirName.StartsWith(".")) continue; // _annual, .inactive_users
                string userDest = Path.Combine(dest, dirName);
                // The user folder is created even when every file in it is later skipped.
                Directory.CreateDirectory(userDest);
                foreach (var file in Directory.GetFiles(userDir))
                {
                    try
                    {
                        var name = Path.GetFileName(file);
                        if (IsOneDriveConflictOrStaleBackup(name)) continue;
                        string relative = dirName + "\\" + name;
                        if (copiedFiles.Contains(relative)) continue;
                        File.Copy(file, Path.Combine(userDest, name), overwrite: true);
                        copiedFiles.Add(relative);
                        result.FilesCopied++;
                        result.BytesCopied += new FileInfo(file).Length;
                    }
                    catch (Exception ex)
                    {
                        result.Errors.Add($"Personnel/{dirName}/{Path.GetFileName(file)}: {ex.Message}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            result.Errors.Add("Personnel folder: " + ex.Message);
        }
    }
    private async Task BackupSupabaseTablesAsync(string folder, BackupResult result,
        IProgress<string>? progress)
    {
        var dest = Path.Combine(folder, "Supabase");
        Directory.CreateDirectory(dest);
        // This check runs after the Supabase folder is created, so a run without a tenant leaves
        // that folder empty.
        Guid? tenantNullable = TenantContext.Current;
        if (!tenantNullable.HasValue)
        {
            result.Warnings.Add("Skipped Supabase tables: not signed in to a company yet.");
            return;
        }
        var tenant = tenantNullable.Value.ToString();
        var http = _supabase.CreateAuthenticatedHttp();
        try
        {
            // Tables are fetched one after another with the same client. A failed table is
            // recorded and the loop moves on, so SupabaseTablesBackedUp lists only the files
            // actually written.
            foreach (var (table, tenantScoped) in SupabaseBackupTables)
            {
                progress?.Report("Snapshotting Supabase " + table + "...");
                try
                {
                    var rows = await FetchAllRowsAsync(http, table, tenantScoped ? tenant : null);
                    var path = Path.Combine(dest, table + ".json");
                    await File.WriteAllTextAsync(path, rows);
                    result.FilesCopied++;
                    result.BytesCopied += new FileInfo(path).Length;
                    result.SupabaseTablesBackedUp.Add(table);
                }
                catch (Exception ex)
                {
                    result.Errors.Add($"Supabase {table}: {ex.Message}");
                }
            }
        }
        finally
        {
            http?.Dispose();
        }
    }
    // Pages through a Postgrest table in 1000-row chunks. Returns the full result as a JSON array string.
    private static async Task<string> FetchAllRowsAsync(HttpClient http, string table, string? tenant)
    {
        const int pageSize = 1000;
        int offset = 0;
        var sb = new System.Text.StringBuilder();
        sb.Append('[');
        bool first = true;
        while (true)
        {
            var url = $"/rest/v1/{table}?select=*&limit={pageSize}&offset={offset}";
            // The tenant GUID is added as a PostgREST equality filter on tenant_id.
            if (tenant != null) url += "&tenant_id=eq." + tenant;
            using var resp = await http.GetAsync(url);
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                throw new Exception($"HTTP {(int)resp.StatusCode}: {body}");
            using var doc = JsonDocument.Parse(body);
            int rowsInPage = 0;
            // EnumerateArray throws if the body is not a JSON array. That exception surfaces as an
            // error for this table.
            foreach (var element in doc.RootElement.EnumerateArray())
            {
                if (!first) sb.Append(',');
                // Raw element text is appended, so rows keep the server's exact JSON without being
                // re-serialised.
                sb.Append(element.GetRawText());
                first = false;
                rowsInPage++;
            }
            // A short page ends the loop. 2,500 rows give pages of 1000, 1000 and 500, then it
            // stops. Exactly 2,000 rows need a third request that returns an empty page.
            if (rowsInPage < pageSize) break;
            offset += pageSize;
        }
        sb.Append(']');
        return sb.ToString();
    }
    private void WriteManifest(string folder, BackupResult result)
    {
        var manifest = new
        {
            TimestampUtc = DateTime.UtcNow,
            TimestampLocal = DateTime.Now,
            AppVersion = App.AppVersion,
            Computer = _sync.UserName,
            MachineName = Environment.MachineName,
            Tenant = TenantContext.Current,
            FilesCopied = result.FilesCopied,
            BytesCopied = result.BytesCopied,
            SupabaseTables = result.SupabaseTablesBackedUp,
            Warnings = result.Warnings,
            Errors = result.Errors,
        };
        // A manifest failure is only logged. It is not added to the result, and the backup still
        // returns normally.
        try
        {
            var path = Path.Combine(folder, "manifest.json");
            File.WriteAllText(path, JsonSerializer.Serialize(manifest,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            Logger.Warn("manifest write failed: " + ex.Message);
        }
    }
}
/// <summary>
/// A mutable accumulator shared by every backup step. Errors hold failures, and Warnings hold
/// skipped or missing sources. BackupFolder is set before any copying starts.
/// </summary>
public sealed class BackupResult
{
    public string BackupFolder { get; set; } = "";
    public int FilesCopied { get; set; }
    public long BytesCopied { get; set; }
    public List<string> Errors { get; } = new();
    public List<string> Warnings { get; } = new();
    public List<string> SupabaseTablesBackedUp { get; } = new();
}
