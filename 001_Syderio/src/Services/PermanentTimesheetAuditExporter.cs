using Syderio;
using Syderio.Helpers;
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Syderio.Services;

/// <summary>
/// Writes one additive per-user, per-computer, per-database copy to the shared Syderio drive.
/// Capture history is kept in append-only per-day CSVs: rows are only ever added to a day's
/// file, so growing the history can never rewrite older evidence. Older captures and
/// months written under an earlier monthly layout are left as they are, and both layouts together
/// are the complete record. Rows are never removed. No conversation bodies, secrets, Settings or
/// unrelated tables are read.
/// </summary>
public sealed class PermanentTimesheetAuditExporter : IDisposable
{
    private readonly string _database, _user, _machine, _localRoot;
    private readonly string? _sharedRootOverride;
    private readonly string? _olderSharedRootOverride;
    private string _sharedRoot;
    private string? _olderSharedRoot;
    private Timer? _timer;
    private int _running;
    private volatile bool _disposed;
    internal string? LastError { get; private set; }
    private const string Readme = """
PERMANENT TIMESHEET AUDIT — original evidence, not additional billable hours

Captures and decisions are saved as one append-only file per work day
(YYYY-MM-DD-captures.csv and YYYY-MM-DD-decisions.csv). Rows are only ever added to a
day's file, never rewritten. Older months may still hold one monthly YYYY-MM file of each
kind, and both layouts together are the full record. These files have no automatic age or
row-count cutoff. Completing, clearing, resizing or correcting a timesheet does not
remove archived captures or decisions. Repeated exports merge by RecordId.
Files are separated by person, computer and database identity. A new database has a
new identity; earlier folders remain. manifest.json records file counts and SHA-256.

Capture Timestamp/Date is the work time; PreservedUtc is when the immutable record
was saved. EvidenceOrigin=captured preserves the initial project/confidence.
legacy_capture_original_allocation_unknown preserves older activity details but
leaves initial project/confidence blank: edits may have happened before this archive.

Decisions are the full available local block history, including old months and later
corrections. Date is the work day, OccurredUtc is the time of the decision. Follow
DecisionChainId/LogicalBlockId and SupersedesHistoryId; ActorType identifies a user,
system or AI decision. Confidence=Auto on a user-confirmed row does not prove an
automatic success. Migration/legacy_snapshot decisions are not measured accuracy.
Description is the block's description at the time of that decision, so the automatic
or AI description survives later user edits. It is blank for months archived earlier.

Official monthly timesheet CSVs remain the source for reportable totals. Audit rows
must NEVER be summed as extra time. Conversation bodies, credentials, Settings,
unrelated application tables and free-form decision metadata are not exported.
Potential Excel formula cells are prefixed with an apostrophe for safe opening.

Original capture preservation is transactional at capture time. CSV export begins
about 30 seconds after startup and repeats every 5 minutes. If the shared drive is
unavailable, local CSVs and source evidence remain and shared publishing retries.
Keep backups of this folder. Retention here does not protect against manual deletion,
disk failure or changes made before the original evidence was preserved.
""";
    private readonly Dictionary<string, CompletedMonth> _completed =
        new(StringComparer.Ordinal);       // key: "YYYY-MM-captures"/"YYYY-MM-decisions"
    private DateTime _lastFullCheck = DateTime.MinValue;
    private readonly Dictionary<string, string> _qualityCompleted = new();
    // Memoises the identity, row count and hash of each immutable archived file so that each
    // export only reads the one file being written, instead of re-reading every archived CSV.
    // Keyed by path and invalidated by length or last-write time.
    private readonly Dictionary<string, DescribedFile> _described =
        new(StringComparer.Ordinal);

    private sealed record DescribedFile(long Length, long Mtime, int Rows, string Hash);

    private sealed record CompletedMonth(string Signature, string LocalFiles, string SharedFiles);

    private sealed record AuditFile(string Month, string Kind, string[] Header,
                                   List<string[]> Rows, string? Signature = null,
                                   bool Unchanged = false);

    private static readonly string[] CaptureHeader =
    {
        "RecordId","DatabaseId","User","ActivityId","Timestamp","Date","Application",
        "WindowTitle","Detail","ProjectAtCapture","ConfidenceAtCapture","IsIdle",
        "Machine","CaptureReason","EvidenceOrigin","PreservedUtc"
    };
    private static readonly string[] DecisionHeader =
    {
        "RecordId","DatabaseId","User","HistoryId","LogicalBlockId","DecisionChainId",
        "SupersedesHistoryId","TransactionId","OccurredUtc","MutationKind","EventSource",
        "ActorType",
        "BasisType","Date","StartTime","EndTime","ProjectName","Confidence","IsConfirmed",
        "PhysicalBlockRowId","Description"
    };
    private static readonly string[] LegacyDecisionHeader =
        DecisionHeader[..^1];   // archived files written before the Description column

    public PermanentTimesheetAuditExporter(
        string database, string user, string? machine = null,
        string? localRoot = null, string? sharedRoot = null,
        string? olderSharedRoot = null)
    {
        _database = database; _user = user; _machine = machine ?? Environment.MachineName;
        _localRoot = localRoot ?? Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "Syderio", "Timesheet Audit");
        _sharedRootOverride = sharedRoot;
        _olderSharedRootOverride = olderSharedRoot;
        (_sharedRoot, _olderSharedRoot) = ResolveSharedRoots();
    }

    private (string Current, string? Older) ResolveSharedRoots()
    {
        if (_sharedRootOverride is not null)
            return (_sharedRootOverride, _olderSharedRootOverride);
        var current = AppConstants.SharedDataPath("Timesheet Audit");
        string? older = _olderSharedRootOverride;
        if (older is null)
        {
            // Archives folder: the location the data lived in before the shared root moved
            // down into this drive's Syderio folder.
            try
            {
                var legacy = AppConstants.SharedLocations.GeneralPath("Timesheet Audit");
                if (!string.Equals(Path.GetFullPath(legacy).TrimEnd('\\'),
                    Path.GetFullPath(current).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    older = legacy;
            }
            catch { older = null; }
        }
        return (current, older);
    }

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _timer ??= new Timer(_ => ExportNow(), null, TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(5));
    }

    /// <summary>Exports now and returns true only when the shared copy is current.</summary>
    internal bool ExportNow()
    {
        if (_disposed) return false;
        // Only one export runs at a time; a timer tick that arrives while a manual export is
        // running returns false at once rather than waiting, and the flag is cleared in the
        // finally block.
        if (Interlocked.Exchange(ref _running, 1) != 0) return false;
        try
        {
            LastError = null;
            (_sharedRoot, _olderSharedRoot) = ResolveSharedRoots();
            // Once a day the completed-month cache is dropped, so every month is re-read and
            // re-merged against disk at least that often.
            if (DateTime.UtcNow - _lastFullCheck > TimeSpan.FromHours(24))
            { _completed.Clear(); _lastFullCheck = DateTime.UtcNow; }
            var machineFolder = Path.Combine(_localRoot, Segment(_user), Segment(_machine));
            Directory.CreateDirectory(machineFolder);
            // The exclusive handle on export.lock serialises exports for this user and machine
            // across processes. A second process fails to open it, and that failure is reported as
            // an export error.
            using var exportLock = new FileStream(Path.Combine(machineFolder, "export.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            var (identity, files) = ReadEvidence();
            var localFolder = Path.Combine(machineFolder, identity);
            var sharedFolder = Path.Combine(_sharedRoot, Segment(_user), Segment(_machine), identity);
            Directory.CreateDirectory(localFolder);
            // A missing drive root is treated as "shared drive unavailable" rather than as an
            // error. The local copy is still written.
            var sharedReady = Directory.Exists(Path.GetPathRoot(_sharedRoot)!);
            if (sharedReady)
            {
                try { Directory.CreateDirectory(sharedFolder); }
                catch (Exception ex) { sharedReady = false; LastError = ex.Message; }
            }
            else LastError = "Shared audit drive unavailable; CSV evidence is retained locally.";
            foreach (var path in Directory.EnumerateFiles(localFolder, "*.csv"))
                AddArchivedMonth(files, Path.GetFileName(path));
            if (sharedReady)
                foreach (var path in Directory.EnumerateFiles(sharedFolder, "*.csv"))
                    AddArchivedMonth(files, Path.GetFileName(path));
            // Archives folder: captures for this identity and machine written before the shared
            // root moved. A copy there that is newer than the current one replaces it.
            var olderSharedFolder = _olderSharedRoot is null ? null :
                Path.Combine(_olderSharedRoot, Segment(_user), Segment(_machine), identity);
            if (sharedReady && olderSharedFolder is not null && Directory.Exists(olderSharedFolder))
            {
                foreach (var path in Directory.EnumerateFiles(olderSharedFolder, "*.csv"))
                {
                    var file = Path.GetFileName(path);
                    if (!TryParseName(file, out _, out var fileKind)
                        || fileKind is not ("captures" or "decisions")) continue;
                    var target = Path.Combine(sharedFolder, file);
                    // A file in the older archives folder only overwrites a shared copy that
                    // already exists and is older. A file with no shared copy is left where it is
                    // and read through ReadOlderMonthFiles.
                    if (File.Exists(target)
                        && File.GetLastWriteTimeUtc(path) > File.GetLastWriteTimeUtc(target))
                    {
                        File.Copy(path, target, true);
                        // The copied file keeps the source's write time, so the next run's
                        // comparison does not copy it again.
                        File.SetLastWriteTimeUtc(target, File.GetLastWriteTimeUtc(path));
                    }
                    AddArchivedMonth(files, file);
                }
            }
            else olderSharedFolder = null;
            foreach (var (key, archive) in files.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                // Unchanged months are skipped only while the shared drive is reachable. Otherwise
                // every month is reprocessed so that the local side stays complete.
                if (archive.Unchanged && sharedReady) continue;
                var unreadable = new HashSet<string>(StringComparer.Ordinal);
                var sharedUnreadable = new HashSet<string>(StringComparer.Ordinal);
                var dailyEvidence = ReadMonthFiles(localFolder, archive.Month, archive.Kind,
                    archive.Header, unreadable);
                var dailyShared = sharedReady
                    ? ReadMonthFiles(sharedFolder, archive.Month, archive.Kind,
                        archive.Header, sharedUnreadable)
                    : new Dictionary<string, Dictionary<string, string[]>>(StringComparer.Ordinal);
                // Rows from every copy are merged by RecordId.
                var merged = new Dictionary<string, string[]>(StringComparer.Ordinal);
                foreach (var rows in dailyEvidence.Values)
                    Merge(merged, rows.Values);
                foreach (var rows in dailyShared.Values)
                    Merge(merged, rows.Values);
                // Older captures live in the archives folder when they were written before the
                // shared root moved while these files already existed there. Anything already
                // copied forward appears in the shared folder above and must not be read twice.
                foreach (var rows in ReadOlderMonthFiles(olderSharedFolder, sharedFolder,
                             archive.Month, archive.Kind, archive.Header).Values)
                    Merge(merged, rows.Values);
                // Database rows are merged last. A conflict with archived evidence throws here,
                // before anything in this month is written.
                Merge(merged, archive.Rows);
                ApplyToFolder(localFolder, archive, dailyEvidence, unreadable, merged);
                if (sharedReady)
                {
                    try { ApplyToFolder(sharedFolder, archive, dailyShared, sharedUnreadable, merged); }
                    catch (Exception ex) { sharedReady = false; LastError = ex.Message; }
                }
                // A month is marked complete only after the shared copy is written. The file
                // signatures are taken after the writes, so they match what the next run sees on
                // disk.
                if (sharedReady && archive.Signature is not null)
                    _completed[key] = new CompletedMonth(archive.Signature,
                        FilesSignature(localFolder, archive.Month, archive.Kind),
                        FilesSignature(sharedFolder, archive.Month, archive.Kind));
            }
            var published = new List<object>();
            byte[] ManifestBytes() => JsonSerializer.SerializeToUtf8Bytes(
                new { Schema = 1, User = _user, Machine = _machine, DatabaseId = identity,
                      Updated = DateTime.UtcNow, SharedDriveAvailable = sharedReady,
                      Error = LastError, Retention =
                          "No automatic deletion; original captures and allocation decisions survive timesheet edits.",
                      Files = published }, new JsonSerializerOptions { WriteIndented = true });
            foreach (var path in Directory.EnumerateFiles(localFolder, "*.csv").OrderBy(p => p, StringComparer.Ordinal))
            {
                // Quality summaries are left out of the manifest because they are derived from the
                // evidence and are not evidence themselves.
                if (!TryParseName(Path.GetFileName(path), out _, out var kind) || kind == "quality") continue;
                var info = Describe(path, HeaderFor(kind));
                published.Add(new { File = Path.GetFileName(path), Rows = info.Rows, Hash = info.Hash });
            }
            // Quality summary: one CSV per month that has capture or decision evidence.
            // Evidence is read from the full history, nothing is inferred, and a summary is
            // rewritten only when that month's evidence has changed.
            foreach (var month in files.Values.Select(f => f.Month).Distinct()
                         .OrderBy(m => m, StringComparer.Ordinal))
            {
                var qualityFile = month + "-quality.csv";
                var evidenceSignature = FilesSignature(localFolder, month, "captures")
                    + "||" + FilesSignature(localFolder, month, "decisions");
                // The summary is skipped only when the same evidence has already been published to
                // both drives. If the shared drive is down, the summary is rebuilt every run.
                if (_qualityCompleted.TryGetValue(month, out var done)
                    && done == evidenceSignature
                    && File.Exists(Path.Combine(localFolder, qualityFile))
                    && sharedReady && File.Exists(Path.Combine(sharedFolder, qualityFile)))
                    continue;
                var captures = new Dictionary<string, string[]>(StringComparer.Ordinal);
                // The summary reads only local files, which at this point already hold the merged
                // rows for every changed month.
                foreach (var rows in ReadMonthFiles(localFolder, month, "captures", CaptureHeader)
                             .Values)
                    Merge(captures, rows.Values);
                var captureRows = captures.Values.ToList();
                var decisions = new Dictionary<string, string[]>(StringComparer.Ordinal);
                foreach (var rows in ReadMonthFiles(localFolder, month, "decisions", DecisionHeader)
                             .Values)
                    Merge(decisions, rows.Values);
                var decisionRows = decisions.Values.ToList();
                // Capture rows are written in capture order, decisions in occurrence order,
                // both ties broken by RecordId.
                var summaryRows = TimesheetQualitySummary.Build(
                    captureRows.OrderBy(r => r[4], StringComparer.Ordinal)
                               .ThenBy(r => r[0], StringComparer.Ordinal),
                    decisionRows.OrderBy(r => r[8], StringComparer.Ordinal)
                                .ThenBy(r => r[0], StringComparer.Ordinal));
                var bytes = WriteCsv(TimesheetQualitySummary.Header, summaryRows);
                // The local copy must be current even when the shared drive is down.
                WriteAtomicallyIfChanged(Path.Combine(localFolder, qualityFile), bytes);
                if (sharedReady)
                {
                    try
                    {
                        WriteAtomicallyIfChanged(Path.Combine(sharedFolder, qualityFile), bytes);
                        _qualityCompleted[month] = evidenceSignature;
                    }
                    catch (Exception ex) { sharedReady = false; LastError = ex.Message; }
                }
            }
            var readmeBytes = Encoding.UTF8.GetBytes(Readme + "\n"
                + "Monthly -quality.csv files count original results and later user actions separately. "
                + "Originally matched means the software chose a project, not independently proven accuracy. "
                + "Older captures have unknown original results. "
                + "User actions count saves per block, not minutes spent fixing. "
                + "Closely spaced captures are a diagnostic clue, not proof of duplication.\n");
            WriteAtomicallyIfChanged(Path.Combine(localFolder, "README.txt"), readmeBytes);
            if (sharedReady)
            {
                try { WriteAtomicallyIfChanged(Path.Combine(sharedFolder, "README.txt"), readmeBytes); }
                catch (Exception ex) { sharedReady = false; LastError = ex.Message; }
            }
            var manifestBytes = ManifestBytes();
            WriteAtomicallyIfChanged(Path.Combine(localFolder, "manifest.json"), manifestBytes);
            if (sharedReady)
            {
                try
                {
                    WriteAtomicallyIfChanged(Path.Combine(sharedFolder, "manifest.json"),
                        manifestBytes);
                }
                catch (Exception ex)
                {
                    sharedReady = false; LastError = ex.Message;
                    // The local manifest is rewritten so that it records the shared failure and
                    // its error message.
                    WriteAtomicallyIfChanged(Path.Combine(localFolder, "manifest.json"),
                        ManifestBytes());
                }
            }
            Logger.Info($"[TimesheetAudit] retained {published.Count} CSV files for {_user}@{_machine}; shared={sharedReady}.");
            return sharedReady;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            Logger.Warn("[TimesheetAudit] export failed; existing evidence retained: " + ex.Message);
            return false;
        }
        finally { Volatile.Write(ref _running, 0); }
    }

    private (string Id, Dictionary<string, AuditFile> Files) ReadEvidence()
    {
        using var connection = new SqliteConnection(
            new SqliteConnectionStringBuilder
            { DataSource = _database, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        connection.Open();
        // A single read transaction means the day signatures and the rows are read from the same
        // snapshot, so a signature cannot describe rows the export never saw.
        using var transaction = connection.BeginTransaction(deferred: true);
        using var identityCommand = connection.CreateCommand();
        identityCommand.Transaction = transaction;
        identityCommand.CommandText = "SELECT DatabaseId FROM TimesheetAuditIdentity WHERE Singleton=1";
        var identity = Convert.ToString(identityCommand.ExecuteScalar()) ?? "";
        // The identity names the per-database folder, so anything other than a 32-digit hex GUID
        // stops the export before any path is built.
        if (!Guid.TryParseExact(identity, "N", out _))
            throw new InvalidDataException("Audit database identity is unavailable.");
        var files = new Dictionary<string, AuditFile>(StringComparer.Ordinal);
        // Rows whose activity is now in the project 'Private work' have WindowTitle and Detail
        // masked when they are read. The project is looked up at export time, not at capture time.
        var activeProject = "(SELECT a.ProjectName FROM Activities a WHERE a.Id = ActivityCaptureAudit.ActivityId) = 'Private work'";
        Export("ActivityCaptureAudit", "AuditId", $"""
SELECT AuditId, ActivityId, Timestamp, Date, ProcessName,
       CASE WHEN {activeProject} THEN '(private work)' ELSE WindowTitle END,
       CASE WHEN {activeProject} THEN '(private work)' ELSE Detail END,
       ProjectAtCapture, ConfidenceAtCapture, IsIdle, Machine, CaptureReason,
       EvidenceOrigin, PreservedUtc FROM ActivityCaptureAudit
""", "captures", CaptureHeader, 3);
        // Description exists only once the column has been migrated; until then it is
        // exported blank.
        var hasDescription = false;
        using (var columnCommand = connection.CreateCommand())
        {
            columnCommand.Transaction = transaction;
            columnCommand.CommandText = "SELECT 1 FROM pragma_table_info('TimeBlockAllocationHistory') WHERE name='Description'";
            hasDescription = columnCommand.ExecuteScalar() is not null;
        }
        Export("TimeBlockAllocationHistory", "TxGroupId", $"""
SELECT TxGroupId || ':' || Id, Id, LogicalBlockId, DecisionChainId, SupersedesHistoryId,
       TxGroupId, OccurredUtc, MutationKind, EventSource, ActorType, BasisType,
       Date, StartTime, EndTime, ProjectName, Confidence, IsConfirmed, PhysicalBlockRowId,
       {(hasDescription ? "Description" : "''")}
FROM TimeBlockAllocationHistory
""", "decisions", DecisionHeader, 11);
        transaction.Commit();
        return (identity, files);

        void Export(string table, string identityColumn, string sql, string kind,
            string[] header, int dateOrdinal)
        {
            var monthCounts = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            var days = new List<(string Date, long Rows, long LastRow)>();
            using (var dayCommand = connection.CreateCommand())
            {
                dayCommand.Transaction = transaction;
                // substr(Date,1,10) groups rows by day even when Date carries a time part. Each
                // day key is then checked against yyyy-MM-dd before it is used.
                dayCommand.CommandText = "SELECT substr(Date,1,10), COUNT(*), MAX(rowid) FROM "
                    + table + " GROUP BY 1";
                using var reader = dayCommand.ExecuteReader();
                while (reader.Read())
                    days.Add((reader.GetString(0), reader.GetInt64(1), reader.GetInt64(2)));
            }
            foreach (var day in days.OrderBy(d => d.Date, StringComparer.Ordinal))
            {
                if (!DateTime.TryParseExact(day.Date, "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                    throw new InvalidDataException("Invalid audit date.");
                using var rowCommand = connection.CreateCommand();
                rowCommand.Transaction = transaction;
                rowCommand.CommandText = $"SELECT {identityColumn} FROM {table} WHERE rowid=@row";
                rowCommand.Parameters.AddWithValue("@row", day.LastRow);
                var month = day.Date[..7];
                if (!monthCounts.TryGetValue(month, out var parts))
                    monthCounts[month] = parts = new List<string>();
                // The day signature is its row count, its highest rowid and that row's identity
                // value. For example "2024-05-03=12|8841|<id>" changes whenever a row is added, or
                // when the last row is replaced under the same rowid.
                parts.Add($"{day.Date}={day.Rows}|{day.LastRow}|{rowCommand.ExecuteScalar()}");
            }
            foreach (var (month, parts) in monthCounts)
            {
                var first = DateTime.ParseExact(month, "yyyy-MM", CultureInfo.InvariantCulture);
                var signature = string.Join(";", parts);
                var monthKey = month + "-" + kind;
                // A month is reusable only when its CSVs themselves still match the database.
                // Losing a local file is not repaired by the state of the other drive.
                var unchanged = _completed.TryGetValue(monthKey, out var prior)
                    && prior.Signature == signature
                    && prior.LocalFiles == FilesSignature(Path.Combine(_localRoot,
                        Segment(_user), Segment(_machine), identity), month, kind)
                    && prior.SharedFiles == FilesSignature(Path.Combine(_sharedRoot,
                        Segment(_user), Segment(_machine), identity), month, kind);
                var monthFile = new AuditFile(month, kind, header, new(), signature, unchanged);
                files[monthKey] = monthFile;
                if (unchanged) continue;
                using var rowsCommand = connection.CreateCommand();
                rowsCommand.Transaction = transaction;
                // The half-open range runs from the first of the month up to the first of the
                // next; for example 2024-05-01 up to 2024-06-01 covers all of May. ORDER BY rowid
                // keeps the source insertion order.
                rowsCommand.CommandText = sql + " WHERE Date >= @first AND Date < @next ORDER BY rowid";
                rowsCommand.Parameters.AddWithValue("@first", first.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                rowsCommand.Parameters.AddWithValue("@next", first.AddMonths(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                using var rowsReader = rowsCommand.ExecuteReader();
                while (rowsReader.Read())
                {
                    // A bad work date fails here, before any CSV is replaced.
                    var dayText = rowsReader.GetString(dateOrdinal);
                    if (!DateTime.TryParseExact(dayText, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                            DateTimeStyles.None, out _))
                        throw new InvalidDataException(
                            "An audit record has an invalid work date; no CSV was replaced.");
                    // Column 0 of the query becomes RecordId. DatabaseId and User are inserted
                    // after it, so query field i lands at CSV column i+2. This is why the date
                    // ordinals are 3 and 11, matching CSV columns 5 and 13.
                    var row = new List<string> { rowsReader.GetString(0), identity, SafeCell(_user) };
                    for (var i = 1; i < rowsReader.FieldCount; i++)
                        row.Add(SafeCell(rowsReader.IsDBNull(i)
                            ? ""
                            : Convert.ToString(rowsReader.GetValue(i), CultureInfo.InvariantCulture) ?? ""));
                    monthFile.Rows.Add(row.ToArray());
                }
            }
        }
    }

    private static string[] HeaderFor(string kind) =>
        kind == "captures" ? CaptureHeader : DecisionHeader;

    /// <summary>Column holding the row's time, used to order rows within a file.</summary>
    private static int TimeColumn(string kind) => kind == "captures" ? 4 : 8;

    /// <summary>Column holding the row's own date: the File.Month partition key.</summary>
    private static int DateColumn(string kind) => kind == "captures" ? 5 : 13;

    private static bool TryParseName(string name, out string month, out string kind)
    {
        month = kind = "";
        // The shortest accepted name is "YYYY-MM-x.csv", 13 characters. Daily names,
        // "YYYY-MM-DD-kind", have their day stripped. A trailing ".N" part number is also
        // stripped, so "2024-05-03-captures.2.csv" yields kind "captures".
        if (!name.EndsWith(".csv", StringComparison.Ordinal) || name.Length < 13
            || name[7] != '-' || !DateTime.TryParseExact(name[..7], "yyyy-MM",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            return false;
        var suffix = name[8..^4];
        if (suffix.Length > 3 && char.IsAsciiDigit(suffix[0]) && char.IsAsciiDigit(suffix[1])
            && suffix[2] == '-')
        {
            if (!DateTime.TryParseExact(name[..10], "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                return false;
            suffix = suffix[3..];
        }
        var dot = suffix.LastIndexOf('.');
        // Only an all-digit suffix after the last dot counts as a part number; anything else stays
        // in the kind and is rejected later.
        if (dot > 0 && dot < suffix.Length - 1
            && suffix[(dot + 1)..].All(char.IsAsciiDigit))
            suffix = suffix[..dot];
        month = name[..7];
        kind = suffix;
        return true;
    }

    /// <summary>All of a month's files of one kind: monthly, daily and part files.</summary>
    private static List<string> MonthFiles(string folder, string month, string kind)
    {
        var paths = new List<string>();
        if (!Directory.Exists(folder)) return paths;
        foreach (var path in Directory.EnumerateFiles(folder, "*.csv"))
            if (TryParseName(Path.GetFileName(path), out var fileMonth, out var fileKind)
                && fileMonth == month && fileKind == kind)
                paths.Add(path);
        paths.Sort(StringComparer.Ordinal);
        return paths;
    }

    private static string FilesSignature(string folder, string month, string kind) =>
        string.Join("|", MonthFiles(folder, month, kind)
            .Select(p => { var f = new FileInfo(p); return f.Name + ":" + f.Length + ":" + f.LastWriteTimeUtc.Ticks; }));

    /// <summary>
    /// This test is only about shape: any name whose characters 8 and 9 are digits followed by '-'
    /// is treated as a daily file.
    /// </summary>
    private static bool IsDailyName(string name) =>
        name.Length > 11 && name[7] == '-' && char.IsAsciiDigit(name[8])
        && char.IsAsciiDigit(name[9]) && name[10] == '-';

    private static Dictionary<string, Dictionary<string, string[]>> ReadMonthFiles(
        string folder, string month, string kind, string[] header,
        HashSet<string>? unreadable = null)
    {
        var result = new Dictionary<string, Dictionary<string, string[]>>(StringComparer.Ordinal);
        foreach (var path in MonthFiles(folder, month, kind))
        {
            // A daily file is this package's own live output and may hold the tail of a
            // write that was interrupted, so an incomplete final row is recovered. A
            // monthly file belongs to an older layout and is strict: it is never rewritten.
            var daily = IsDailyName(Path.GetFileName(path));
            try
            {
                // A daily file with a torn last row is truncated before it is parsed, so rows
                // written completely before an interruption are kept.
                if (daily && !EndsWithCompleteRow(path)) TruncateTornTail(path);
                result[path] = ReadCsv(path, header);
            }
            catch (Exception ex) when (ex is System.IO.InvalidDataException
                || ex is Microsoft.VisualBasic.FileIO.MalformedLineException)
            {
                var repaired = false;
                if (daily && TruncateTornTail(path))
                    try { result[path] = ReadCsv(path, header); repaired = true; }
                    catch (Exception again) when (again is System.IO.InvalidDataException
                        || again is Microsoft.VisualBasic.FileIO.MalformedLineException) { ex = again; }
                if (repaired) continue;
                // A monthly file from the older layout that cannot be read stops the export rather
                // than being worked around.
                if (!daily) throw;
                // An unreadable current file never blocks the rest of the export: its
                // published evidence was only ever read here, so leaving it untouched and
                // continuing into a separate part file cannot lose a row.
                Logger.Warn("[TimesheetAudit] unreadable audit file left untouched, using a part file: " + path + ": " + ex.Message);
                (unreadable ??= new HashSet<string>(StringComparer.Ordinal)).Add(path);
            }
        }
        return result;
    }

    /// <summary>
    /// Reads a month's files that live only in the archives folder. Once a file has been
    /// copied into the shared folder the shared copy is authoritative, so nothing is read
    /// twice. Unreadable or unfinished files are skipped rather than blocking the export.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string[]>> ReadOlderMonthFiles(
        string? folder, string shared, string month, string kind, string[] header)
    {
        var result = new Dictionary<string, Dictionary<string, string[]>>(StringComparer.Ordinal);
        if (folder is null) return result;
        foreach (var path in MonthFiles(folder, month, kind))
        {
            // A file that also exists in the shared folder is skipped here, because the shared
            // copy has already been merged.
            if (File.Exists(Path.Combine(shared, Path.GetFileName(path)))) continue;
            try
            {
                result[path] = ReadCsv(path, header);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                || ex is System.IO.InvalidDataException
                || ex is Microsoft.VisualBasic.FileIO.MalformedLineException)
            {
                Logger.Warn("[TimesheetAudit] an older shared audit file could not be read " +
                    "and was skipped: " + path + ": " + ex.Message);
            }
        }
        return result;
    }

    /// <summary>
    /// True when the file ends with a complete row, that is with a carriage return and
    /// line feed.
    /// </summary>
    private static bool EndsWithCompleteRow(string path)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // A file shorter than two bytes cannot end in CRLF and is treated as torn.
        if (file.Length < 2) return false;
        var tail = new byte[2];
        file.Seek(-2, SeekOrigin.End);
        file.ReadExactly(tail);
        return tail[0] == (byte)'\r' && tail[1] == (byte)'\n';
    }

    /// <summary>
    /// Removes the incomplete final row of a daily file. Only ever applied to this
    /// package's own file, never to an archived monthly file.
    /// </summary>
    private static bool TruncateTornTail(string path)
    {
        var bytes = File.ReadAllBytes(path);
        var lastRowEnd = 0;
        var inQuotes = false;
        for (var i = 0; i < bytes.Length; i++)
        {
            // Quote toggling treats a doubled quote as two toggles, so an escaped quote inside a
            // field leaves the state unchanged. A CRLF inside a quoted field is therefore never
            // mistaken for the end of a row.
            if (bytes[i] == (byte)'"') inQuotes = !inQuotes;
            else if (bytes[i] == (byte)'\n' && !inQuotes && i > 0 && bytes[i - 1] == (byte)'\r')
                lastRowEnd = i + 1;
        }
        // Nothing recognisable to recover to: leave the file alone rather than emptying
        // it, and let the export fail with the original error.
        if (lastRowEnd == 0 || lastRowEnd == bytes.Length) return false;
        // FileShare.Read lets readers continue while the file is cut back to its last complete
        // row.
        using var file = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.Read);
        file.SetLength(lastRowEnd);
        file.Flush(true);
        Logger.Warn($"[TimesheetAudit] removed {bytes.Length - lastRowEnd} bytes of an incomplete last row from {path}.");
        return true;
    }

    private static void ApplyToFolder(string folder, AuditFile file,
        Dictionary<string, Dictionary<string, string[]>> existing, HashSet<string> unreadable,
        Dictionary<string, string[]> merged)
    {
        var timeColumn = TimeColumn(file.Kind);
        // An existing file whose rows were refined by the merge is rewritten with its merged rows.
        foreach (var (path, rows) in existing)
            if (!rows.All(r => merged[r.Key].SequenceEqual(r.Value)))
                WriteAtomicallyIfChanged(path, WriteCsv(file.Header,
                    rows.Keys.Select(id => merged[id]).OrderBy(r => r[timeColumn], StringComparer.Ordinal)
                        .ThenBy(r => r[0], StringComparer.Ordinal)));
        // Every RecordId already in a readable file of this folder counts as present, so a row is
        // never appended to a second day.
        var present = new HashSet<string>(existing.Values.SelectMany(r => r.Keys), StringComparer.Ordinal);
        // Every additional row is written to its own day's file, and only that file ever
        // grows. Days that already have a file are touched only when a row they lack has
        // arrived, so on a full export a cross-file re-merge can never change the bytes of
        // an older day's rows. Each file keeps its restricted header and UTF-8 BOM.
        var additions = merged
            .Where(p => !present.Contains(p.Key))
            .Select(p => p.Value)
            .OrderBy(r => r[timeColumn], StringComparer.Ordinal)
            .ThenBy(r => r[0], StringComparer.Ordinal)
            .ToList();
        foreach (var day in additions.GroupBy(r => r[DateColumn(file.Kind)], StringComparer.Ordinal))
        {
            // Grouping uses the row's own date column, and a date outside this file's month throws
            // before anything is appended.
            if (!DateTime.TryParseExact(day.Key, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out _) || day.Key[..7] != file.Month)
                throw new InvalidDataException(
                    "An audit record has an invalid work date; no CSV was replaced.");
            var path = Path.Combine(folder, day.Key + "-" + file.Kind + ".csv");
            // A day whose own file could not be read is never appended to or replaced; its
            // new rows go to a part file so the rest of the export can continue.
            for (var part = 2; unreadable.Contains(path); part++)
                path = Path.Combine(folder, day.Key + "-" + file.Kind + "." + part.ToString(CultureInfo.InvariantCulture) + ".csv");
            AppendRows(path, file.Header, day);
        }
    }

    /// <summary>
    /// Adds rows to a day's CSV without rewriting it. A brand-new file gets the usual atomic
    /// write and byte-order mark; an existing one is appended to directly, so every day that
    /// already has a file keeps its bytes exactly as they were.
    /// </summary>
    private static void AppendRows(string path, string[] header, IEnumerable<string[]> rows)
    {
        if (!File.Exists(path))
        {
            WriteAtomicallyIfChanged(path, WriteCsv(header, rows));
            return;
        }
        // Exclusive with another running copy of the audit, which could append to the same
        // open set concurrently and corrupt it; the export lock already serialises ours.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
        var tail = new byte[2];
        // Appending only after a complete CRLF row prevents new rows from being glued onto a torn
        // line.
        if (stream.Length < 2) throw new InvalidDataException("Audit CSV is damaged: " + path);
        stream.Seek(-2, SeekOrigin.End);
        stream.ReadExactly(tail);
        if (tail[0] != (byte)'\r' || tail[1] != (byte)'\n')
            throw new InvalidDataException("Audit CSV does not end on a complete row: " + path);
        stream.Seek(0, SeekOrigin.End);
        // Appended bytes carry no header and no BOM; the file's original BOM and header stay at
        // the start.
        stream.Write(WriteCsv(header, rows, append: true));
        stream.Flush(true);
    }

    private DescribedFile Describe(string path, string[] header)
    {
        var info = new FileInfo(path);
        if (_described.TryGetValue(path, out var cached)
            && cached.Length == info.Length && cached.Mtime == info.LastWriteTimeUtc.Ticks)
            return cached;
        // A row count of -1 means the file could not be parsed. The hash is still of the raw
        // bytes.
        var described = new DescribedFile(info.Length, info.LastWriteTimeUtc.Ticks,
            RowCountOrUnknown(path, header), Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))));
        _described[path] = described;
        return described;
    }

    private static int RowCountOrUnknown(string path, string[] header)
    {
        try { return ReadCsv(path, header).Count; }
        // A file this export cannot read is reported rather than allowed to stop the publish
        // of every other file; the count is unavailable rather than falsely zero.
        catch (Exception ex) when (ex is System.IO.InvalidDataException || ex is Microsoft.VisualBasic.FileIO.MalformedLineException)
        { return -1; }
    }

    private static void AddArchivedMonth(Dictionary<string, AuditFile> files, string name)
    {
        // Every archived month found on disk takes part in the export, even without
        // rows in the database.
        if (!TryParseName(name, out var month, out var kind)) throw new InvalidDataException("Unrecognised archived month.");
        if (kind == "quality") return;           // companion summaries are derived, not evidence
        if (kind is not ("captures" or "decisions")) throw new InvalidDataException("Unrecognised audit CSV.");
        var key = month + "-" + kind;
        if (!files.ContainsKey(key))
            files[key] = new AuditFile(month, kind, HeaderFor(kind), new());
    }

    internal static Dictionary<string, string[]> ReadCsv(string path, string[] expectedHeader)
    {
        var rows = new Dictionary<string, string[]>(StringComparer.Ordinal);
        if (!File.Exists(path)) return rows;
        using var parser = new Microsoft.VisualBasic.FileIO.TextFieldParser(
            path, Encoding.UTF8, true)
        {
            TextFieldType = Microsoft.VisualBasic.FileIO.FieldType.Delimited,
            HasFieldsEnclosedInQuotes = true,
            TrimWhiteSpace = false
        };
        parser.SetDelimiters(",");
        var header = parser.ReadFields();
        var legacyDecisions = header != null && expectedHeader == DecisionHeader
            && header.SequenceEqual(LegacyDecisionHeader);
        if (header == null || !(legacyDecisions
                || header.SequenceEqual(expectedHeader)))
            throw new InvalidDataException("Audit CSV header is damaged or incompatible: " + path);
        while (!parser.EndOfData)
        {
            var fields = parser.ReadFields();
            // An older decision row is exactly one field short of the current header
            // and never carried a Description: its missing value is blank, not inferred.
            if (fields != null && legacyDecisions && fields.Length == header.Length)
                fields = [..fields, ""];
            if (fields == null || fields.Length != expectedHeader.Length || string.IsNullOrWhiteSpace(fields[0]))
                throw new InvalidDataException("Audit CSV row is damaged: " + path);
            Merge(rows, new[] { fields });
        }
        return rows;
    }

    private static void Merge(Dictionary<string, string[]> rows, IEnumerable<string[]> incoming)
    {
        foreach (var row in incoming)
        {
            // A row that repeats an existing RecordId must be identical, except that a decision
            // row whose last field, Description, is blank may be replaced by the same row with a
            // Description filled in. Any other difference throws, so no evidence row is ever
            // silently replaced.
            if (rows.TryGetValue(row[0], out var existing) && !existing.SequenceEqual(row)
                && !(existing.Length == DecisionHeader.Length && row.Length == existing.Length
                    && existing[^1].Length == 0 && existing[..^1].SequenceEqual(row[..^1])))
                // Only the discovered old-schema refinement is accepted.  A RecordId
                // collision must never silently replace historical evidence.
                throw new InvalidDataException("Conflicting audit event; preserved archive was not overwritten: " + row[0]);
            rows[row[0]] = row;
        }
    }

    private static string SafeCell(string value)
    {
        var trimmed = value.TrimStart();
        // A cell starting, after leading whitespace, with =, +, - or @, or starting with a tab or
        // CR, gets an apostrophe so spreadsheets treat it as text. For example "-5" becomes "'-5".
        return trimmed.Length > 0 && "=+-@".Contains(trimmed[0]) || value.StartsWith('\t') || value.StartsWith('\r')
            ? "'" + value : value;
    }

    private static byte[] WriteCsv(string[] header, IEnumerable<string[]> rows, bool append = false)
    {
        var text = new StringBuilder();
        // Every field is quoted and embedded quotes are doubled, which is the form TextFieldParser
        // reads back.
        static string Quote(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
        void Line(IEnumerable<string> values) => text.AppendJoin(',', values.Select(Quote)).Append("\r\n");
        if (!append) Line(header);
        foreach (var row in rows) Line(row);
        var bytes = Encoding.UTF8.GetBytes(text.ToString());
        return append ? bytes : Encoding.UTF8.GetPreamble().Concat(bytes).ToArray();
    }

    private static void WriteAtomicallyIfChanged(string path, byte[] bytes)
    {
        // Identical bytes are not rewritten, so the write time is kept and the file signatures
        // stay stable.
        if (File.Exists(path) && File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes)) return;
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes); stream.Flush(true);
            }
            // The replacement is written and flushed to a unique temp file and then moved over the
            // target, so a reader sees either the old file or the new one, never a partial one.
            File.Move(temp, path, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    internal static string SharedMachineFolder(string user, string machine,
        string? sharedRoot = null) => Path.Combine(sharedRoot ?? AppConstants.SharedDataPath("Timesheet Audit"),
        Segment(user), Segment(machine));

    private static string Segment(string value)
    {
        var safe = new string(value.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)
            .ToArray()).Trim().TrimEnd('.');
        // Empty names, or names made only of dots, map to "Unknown" so they cannot form a path
        // that escapes the folder or collapses into it.
        return string.IsNullOrWhiteSpace(safe) || safe is "." or ".." ? "Unknown" : safe;
    }
    public void Dispose() { _disposed = true; _timer?.Dispose(); }
}
