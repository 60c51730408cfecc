using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Syderio.Helpers;

namespace Syderio.Services;

public partial class TimesheetSync
{
    // The cloud time-entry table read by the seed, below the signed-in client's base address.
    private const string SeedTimeEntriesUrl = "/rest/v1/time_entries";

    /// <summary>
    /// Find the folder holding the newest Setup installer among the known
    /// installer folders, or null if none holds one.
    /// </summary>
    public string? GetUpdateFolder()
    {
        var folders = AppConstants.InstallerSearchFolders();
        string? fallback = null;
        var fallbackTime = DateTime.MinValue;
        foreach (var f in folders)
        {
            try
            {
                var candidate = Path.Combine(f, "Syderio-Setup.exe");
                if (!File.Exists(candidate)) continue;
                var t = File.GetLastWriteTime(candidate);
                // When several folders hold the installer, the one with the latest write time
                // wins; on equal times the first folder found is kept.
                if (fallback == null || t > fallbackTime)
                {
                    fallback = f;
                    fallbackTime = t;
                }
            }
            catch { }
        }
        return fallback;
    }

    // Line breaks are flattened first so a value never spans CSV rows.
    internal static string EscapeCsv(string value)
    {
        value = TimesheetCsvRecords.FlattenBreaks(value);
        // A value containing a comma, quote or newline is wrapped in quotes with each inner quote
        // doubled, e.g. say "hi" becomes "say ""hi""".
        if (value.IndexOfAny(new[] { ',', '"', '\n' }) >= 0)
        {
            // Double internal quotes
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
        return value;
    }

    /// <summary>
    /// Split one CSV line into fields, honouring quoted fields and doubled
    /// quotes inside them.
    /// </summary>
    internal static string[] ParseCsvLine(string line)
    {
        var fields = new List<string>();
        bool inQuotes = false;
        var current = new StringBuilder();
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (ch == '"')
            {
                // Inside quotes a doubled quote stands for one literal quote and the pair is
                // consumed; anywhere else a quote only toggles quoted mode.
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else
                {
                    inQuotes = !inQuotes;
                }
            }
            else if (ch == ',' && !inQuotes)
            {
                fields.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(ch);
            }
        }
        // The last field is added after the loop, so an empty line gives one empty field and a
        // trailing comma gives a final empty field.
        fields.Add(current.ToString());
        return fields.ToArray();
    }

    /// <summary>
    /// When the current month's local CSV is missing, pull the signed-in
    /// user's time entries from the cloud (only months after the newest local
    /// CSV) and write each month that has no local file yet.
    /// </summary>
    public async Task SeedLocalFromCloudAsync(SupabaseClient supabase, Syderio.Modules.Invoice.Services.ProjectNameLookup projectLookup)
    {
        if (supabase == null || !supabase.IsSignedIn) return;
        try
        {
            var localFolder = GetPersonFolder(_userName);
            // The seed runs only when the current month's file is missing; any earlier month
            // missing on its own is not filled here.
            if (File.Exists(Path.Combine(localFolder, $"{DateTime.Today:yyyy-MM}.csv")))
            {
                Logger.Info("[Seed] Local timesheet cache already present — skipping Supabase seed.");
                return;
            }
            Logger.Info("[Seed] Local timesheet cache absent — seeding from Supabase.");

            var uidStr = supabase.CurrentUser?.Id;
            // The user id goes straight into the query string, so anything that is not a GUID
            // stops the seed.
            if (!Guid.TryParse(uidStr, out _)) return;

            using var http = supabase.CreateAuthenticatedHttp();

            // The file names are zero-padded yyyy-MM, so ordinal ordering is also date ordering
            // and the last one is the newest month.
            var lastLocalMonth = Directory.EnumerateFiles(localFolder, "????-??.csv")
                .Select(f => Path.GetFileNameWithoutExtension(f))
                .Where(n => n != null && n.Length == 7)
                .OrderBy(n => n, StringComparer.Ordinal)
                .LastOrDefault();

            var dateFilter = "";
            // Pulling starts from the month after the newest local CSV, e.g. "2024-03" gives
            // entry_date >= 2024-04-01; with no local CSV the filter stays empty and every entry
            // is requested.
            if (lastLocalMonth != null && DateTime.TryParse(lastLocalMonth + "-01", out var monthStart))
            {
                var from = monthStart.AddMonths(1).ToString("yyyy-MM-dd");
                dateFilter = "&entry_date=gte." + from;
                Logger.Info($"[Seed] Local CSVs present up to {lastLocalMonth} — pulling only {from} onward.");
            }

            const int pageSize = 1000;
            var rows = new List<JsonElement>();
            var offset = 0;
            while (true)
            {
                var url = SeedTimeEntriesUrl + "?user_id=eq." + uidStr + dateFilter
                    + "&order=entry_date.asc,start_time.asc&select=entry_date,start_time,end_time,project_id,description,confidence,is_additional_work,additional_pct,additional_reason,additional_instructor,additional_work_description,stage,machine"
                    + $"&limit={pageSize}&offset={offset}";
                using var resp = await http.GetAsync(url).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    Logger.Warn($"[Seed] Supabase GET failed {(int)resp.StatusCode}.");
                    // Any failed page abandons the seed without writing anything, so no month is
                    // created from a partial pull.
                    return;
                }
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
                // Elements are cloned because the JsonDocument is disposed at the end of each loop
                // pass.
                var page = doc.RootElement.EnumerateArray().Select(e => e.Clone()).ToList();
                rows.AddRange(page);
                // A page shorter than pageSize is the last one; a full page of exactly 1000 rows
                // costs one more request that comes back empty.
                if (page.Count < pageSize) break;
                offset += pageSize;
            }

            if (rows.Count == 0)
            {
                Logger.Info("[Seed] Nothing missing locally — no cloud rows to seed.");
                return;
            }

            static string Text(JsonElement row, string name)
                => row.TryGetProperty(name, out var el) && el.ValueKind != JsonValueKind.Null ? el.GetString() ?? "" : "";

            var byMonth = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var row in rows)
            {
                var entryDate = row.TryGetProperty("entry_date", out var dateEl) ? dateEl.GetString() : null;
                if (string.IsNullOrWhiteSpace(entryDate)) continue;
                // The first seven characters of an entry_date such as "2024-03-15" give "2024-03",
                // which names the monthly CSV file the row belongs to.
                var month = entryDate.Substring(0, 7);

                // Only the leading HH:mm of a stored time is kept, so "08:30:00" becomes "08:30";
                // a value shorter than five characters throws and the whole seed ends in the catch
                // below.
                var start = row.TryGetProperty("start_time", out var startEl) && startEl.ValueKind != JsonValueKind.Null
                    ? (startEl.GetString() ?? "").Substring(0, 5) : "";
                var end = row.TryGetProperty("end_time", out var endEl) && endEl.ValueKind != JsonValueKind.Null
                    ? (endEl.GetString() ?? "").Substring(0, 5) : "";
                // Rows missing either time are dropped rather than written with a blank start or
                // end.
                if (string.IsNullOrEmpty(start) || string.IsNullOrEmpty(end)) continue;

                var project = "";
                if (row.TryGetProperty("project_id", out var projEl) && projEl.ValueKind != JsonValueKind.Null
                    && Guid.TryParse(projEl.GetString(), out var projectId))
                {
                    project = projectLookup.GetName(projectId);
                }
                // Rows whose project id is absent, not a GUID, or unknown to the lookup are
                // dropped, so a seeded file never holds a blank project.
                if (string.IsNullOrWhiteSpace(project)) continue;

                var isAdditional = row.TryGetProperty("is_additional_work", out var addEl) && addEl.ValueKind == JsonValueKind.True;
                // The percentage is written with no decimals in invariant culture, so 12.5 becomes
                // "12" or "13" and never uses a comma separator.
                var pct = row.TryGetProperty("additional_pct", out var pctEl) && pctEl.ValueKind == JsonValueKind.Number ? pctEl.GetDouble() : 0d;
                var stage = row.TryGetProperty("stage", out var stageEl) && stageEl.ValueKind == JsonValueKind.Number ? stageEl.GetInt32().ToString() : "";

                var line = string.Join(",", new[]
                {
                    entryDate,
                    start,
                    end,
                    EscapeCsv(project),
                    EscapeCsv(Text(row, "description")),
                    Text(row, "confidence"),
                    isAdditional ? "Yes" : "No",
                    pct.ToString("F0", CultureInfo.InvariantCulture),
                    EscapeCsv(Text(row, "additional_reason")),
                    EscapeCsv(Text(row, "additional_instructor")),
                    EscapeCsv(Text(row, "additional_work_description")),
                    stage,
                    EscapeCsv(Text(row, "machine")),
                });

                if (!byMonth.TryGetValue(month, out var lines))
                {
                    lines = new List<string> { MonthlyCsvHeader };
                    byMonth[month] = lines;
                }
                lines.Add(line);
            }

            foreach (var (month, lines) in byMonth)
            {
                var path = Path.Combine(localFolder, month + ".csv");
                // A month that already has a local file is never overwritten; only months with no
                // file at all are created from the cloud rows.
                if (!File.Exists(path))
                    WriteCsvWithLock(path, lines);
            }
            Logger.Info($"[Seed] Seeded {rows.Count} rows across {byMonth.Count} month(s) to local cache.");
        }
        catch (Exception ex)
        {
            Logger.Warn("[Seed] SeedLocalFromCloudAsync failed: " + ex.Message);
        }
    }

    /// <summary>Shared-drive path of a person's capture settings file.</summary>
    public string GetSharedCaptureSettingsPath(string personName)
    {
        return SharedWrite(Path.Combine("Personel", personName.Trim(), CaptureSettingsFileName));
    }

    private string OwnCaptureSettingsCachePath => Path.Combine(_sharedCacheFolder, "capture-settings.cache.json");

    /// <summary>Read the signed-in person's own settings file from the Shared
    /// folder. Null when it can't be read — callers fall back to the local
    /// stub. Also stores the result as a local last-known-good cache.</summary>
    public CaptureSettingsFile? ReadOwnCaptureSettings()
    {
        var path = GetSharedCaptureSettingsPath(_userName);
        try
        {
            if (File.Exists(path))
            {
                var parsed = CaptureSettingsPolicy.Parse(ReadTextWithRetry(path));
                if (parsed != null)
                {
                    // Keep a local last-known-good copy for offline startup.
                    try
                    {
                        Directory.CreateDirectory(_sharedCacheFolder);
                        // The copy is made only after a successful parse, so the cache never holds
                        // an unreadable file.
                        File.Copy(path, OwnCaptureSettingsCachePath, true);
                    }
                    catch (Exception cacheEx)
                    {
                        Logger.Warn("[CaptureSettings] cache refresh failed: " + cacheEx.Message);
                    }
                    return parsed;
                }
                // Present but unreadable: use the cached last-known-good copy.
                Logger.Warn("[CaptureSettings] unreadable file at " + path + " — using the cached copy if any.");
                return ReadCachedCaptureSettings();
            }
            // A not-yet-downloaded placeholder means "hydrating", not
            // "deleted": keep the cache and use it.
            if (IsUndownloadedPlaceholder(path))
            {
                Logger.Info("[CaptureSettings] settings file still downloading — using the cached copy if any.");
                return ReadCachedCaptureSettings();
            }

            // File is absent. While the person folder is missing or still
            // empty, fall back to the cache; once the folder has content but
            // the file is gone, the settings were removed: clear the cache.
            var dir = Path.GetDirectoryName(path)!;
            // A missing or empty person folder is taken as not yet synced, so the cached copy is
            // kept and used.
            if (!Directory.Exists(dir) || PersonFolderIsEmpty(dir))
                return ReadCachedCaptureSettings();
            // The folder has content but no settings file, so the settings count as removed and
            // the cache is dropped so it cannot bring them back.
            try { File.Delete(OwnCaptureSettingsCachePath); } catch { }
            return null;
        }
        catch (Exception ex)
        {
            Logger.Warn("[CaptureSettings] read failed: " + ex.Message + " — using the cached copy if any.");
            return ReadCachedCaptureSettings();
        }
    }

    // True when the person's own folder has no synced content yet.
    private static bool PersonFolderIsEmpty(string personFolder)
        => !Directory.EnumerateFileSystemEntries(personFolder).Any();

    private CaptureSettingsFile? ReadCachedCaptureSettings()
    {
        try
        {
            if (!File.Exists(OwnCaptureSettingsCachePath)) return null;
            var cached = CaptureSettingsPolicy.Parse(File.ReadAllText(OwnCaptureSettingsCachePath));
            if (cached != null)
                Logger.Info("[CaptureSettings] using the last-known-good cached settings.");
            return cached;
        }
        catch { return null; }
    }

    /// <summary>Write a person's capture settings to the Shared folder via a
    /// temp file that replaces the live one. Pass null to delete the settings
    /// file and any legacy .rsls file. Returns false (with error) when the
    /// write fails — callers surface it instead of silently dropping.</summary>
    public bool WriteCaptureSettings(string personName, CaptureSettingsFile? settings, out string? error)
    {
        error = null;
        var path = GetSharedCaptureSettingsPath(personName);
        try
        {
            if (settings == null)
            {
                // Deleting is done through File.Exists checks, so deleting settings that are
                // already absent still reports success.
                if (File.Exists(path)) File.Delete(path);
                // Drop a legacy encrypted settings file so it can't confuse readers.
                var rsls = path + ".rsls";
                if (File.Exists(rsls)) File.Delete(rsls);
                return true;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a temp file and then moving it over the live path means readers see
            // either the old or the new whole file.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, CaptureSettingsPolicy.Serialize(settings));
            File.Move(tmp, path, overwrite: true);
            Syderio.Modules.FloSync.Services.FloSyncWrites.Written(path);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            Logger.Warn("[CaptureSettings] write for " + personName + " failed: " + ex.Message);
            return false;
        }
    }

    // OneDrive-hydrated settings file can be briefly locked while syncing.
    private static string ReadTextWithRetry(string path)
    {
        // Up to three attempts with 200 ms pauses; only the first two IOExceptions are retried,
        // and a third one propagates to the caller.
        for (int i = 0; i < 3; i++)
        {
            try
            {
                // FileShare.ReadWrite lets the read go ahead while another process holds the file
                // open for writing.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = new StreamReader(fs);
                return reader.ReadToEnd();
            }
            catch (IOException) when (i < 2) { Thread.Sleep(200); }
        }
        // This is reached only after three IOExceptions, the last of which propagates first, so it
        // is not a normal result.
        return "";
    }

    /// <summary>Every active project name from the shared project list.</summary>
    public IEnumerable<string> SharedProjectNames()
        => _sharedProjects.Where(p => p.Active).Select(p => p.Name);

    /// <summary>
    /// Project names from the loaded shared project list (active only unless
    /// <paramref name="includeInactive"/>), case-insensitively distinct and in
    /// file order. Returns whether the last load succeeded, with the load
    /// error in <paramref name="error"/> when it did not.
    /// </summary>
    public bool TryGetSharedProjectNames(out List<string> names, out string? error,
        bool includeInactive = false)
    {
        names = _sharedProjects
            .Where(p => includeInactive || p.Active)
            .Select(p => p.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The names reflect the last loaded list even when that load failed, so callers should
        // check the return value.
        error = _projectsLoadSucceeded ? null : _projectsLoadError;
        return _projectsLoadSucceeded;
    }

    /// <summary>All ACTIVE employee names from the shared file.</summary>
    public IEnumerable<string> EmployeeNames()
        => _employees.Where(e => e.Active).Select(e => e.Name);

    /// <summary>Is this person present and ACTIVE in the shared file?</summary>
    public bool IsActivePerson(string name)
        => !string.IsNullOrWhiteSpace(name) && _employees.Any(e => e.Active && e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    // Write gates for assignment and project writes.
    private static readonly object AssignmentWriteGate = new object();
    private static readonly object ProjectWriteGate = new object();

    // Orphan CSVs that share a summary month CSV prefix. Matches
    //   YYYY-MM-<something>.csv
    //   YYYY-MM_<something>.csv
    //   YYYY-MM (<something>).csv
    private static readonly System.Text.RegularExpressions.Regex OrphanCsvPattern =
        new System.Text.RegularExpressions.Regex(
            @"^(\d{4}-\d{2})[-_ (].+\.csv$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Get a person's folder path. The signed-in person's folder lives in the
    /// local data folder; anyone else's is resolved on the shared folder.
    /// The folder is created if missing.
    /// </summary>
    public string GetPersonFolder(string personName)
    {
        // Names match case-insensitively, so the signed-in person always gets the local folder
        // however the name is cased.
        var localPath = personName.Equals(_userName, StringComparison.OrdinalIgnoreCase) ? _localDataFolder : null;
        var path = localPath != null ? Path.Combine(localPath, "Personel", personName) : SharedWrite(Path.Combine("Personel", personName));

        Directory.CreateDirectory(path);
        return path;
    }

    internal sealed record CsvAddResult(
        List<Syderio.Models.TimeBlock> Added,
        List<Syderio.Models.TimeBlock> MonthCsvMissing,
        List<string> FailedMonths);

    internal enum UnallocatedRows
    {
        Exclude = 0,
        Only = 1,
        PrivateWorkOnly = 2,
    }
}

/// <summary>
/// A project from the authoritative shared project list. 'Active' takes a
/// project out of service without deleting it; the other fields are metadata
/// carried alongside the name.
/// </summary>
public class SharedProject
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Department { get; set; } = "";
    public bool Active { get; set; } = true;
    public string Company { get; set; } = "";
    public string ProjectManager { get; set; } = "";
}

/// <summary>
/// One employee from the shared employee register.
/// </summary>
public class EmployeeInfo
{
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string Department { get; set; } = "";
    public string Role { get; set; } = "";
    public bool Active { get; set; } = true;
}

public class HistoricHoursEntry
{
    public string Employee { get; set; } = "";
    public string Project { get; set; } = "";
    public double Hours { get; set; }
    public bool IsAdditional { get; set; }
    public string AdditionalDescription { get; set; } = "";
    public DateTime AsOfDate { get; set; }
}

/// <summary>
/// One company/department pairing.
/// </summary>
public class CompanyDepartment
{
    public string Company { get; set; } = "";
    public string Department { get; set; } = "";
}

public class TimesheetEntry
{
    public DateTime Date { get; set; }
    public string Start { get; set; } = "";
    public string End { get; set; } = "";
    public string Project { get; set; } = "";
    public string Description { get; set; } = "";
    public double Hours { get; set; }
    public string Confidence { get; set; } = "";
    public string Employee { get; set; } = "";
    public bool IsAdditionalTime { get; set; }
    public double AdditionalPct { get; set; }
    public string AdditionalReason { get; set; } = "";
    public string AdditionalInstructor { get; set; } = "";
    public string AdditionalDescription { get; set; } = "";
    // Defaults to "main".
    public string Lane { get; set; } = "main";
    // null means unset — older rows don't carry these values.
    public int? Stage { get; set; }
    public string? Machine { get; set; }
}

/// <summary>
/// One unallocated day surfaced from a monthly CSV.
/// </summary>
public class UnallocatedDay
{
    public DateTime Date { get; set; }
    public string Employee { get; set; } = "";
    public string Reason { get; set; } = "No time logged";
    public string DayName => Date.ToString("ddd");
    public string DateStr => Date.ToString("yyyy-MM-dd");
    /// <summary>
    /// Uses the date part only, so a date later than today gives a negative count and falls through
    /// to the "days ago" wording.
    /// </summary>
    public int DaysAgo => (DateTime.Today - Date.Date).Days;
    public string AgeText => DaysAgo == 0 ? "Today" : DaysAgo == 1 ? "Yesterday" : $"{DaysAgo} days ago";
    public string Status => Reason + " · " + AgeText;
}
