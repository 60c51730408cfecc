using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Syderio.Helpers;

namespace Syderio.Services;

/// <summary>
/// What the one-time repair of the monthly timesheet files did
/// </summary>
/// <param name="Status">How the run ended.</param>
/// <param name="FilesRepaired">Monthly files repaired and rewritten.</param>
/// <param name="FilesAborted">Files that had to be left untouched
/// (the reason is in the report).</param>
/// <param name="RowsBefore">Dated hours rows before the repair, to
/// cross-check against the finished files.</param>
/// <param name="RowsAfter">Dated hours rows after the repair, to cross-check.</param>
/// <param name="BackupFolder">One folder of copies of what was
/// rewritten, or none when nothing had to change.</param>
/// <param name="ReportPath">The per day totals report, or none when nothing was reported.</param>
public sealed record CsvRepairResult(
    string Status, // "AlreadyDone" | "NothingToRepair" | "Repaired" |
    // "Partial" (some repaired, some had to be left) | "Failed" (could
    // not run at all - nothing decided and the flag is not set).
    int FilesRepaired,
    int FilesAborted,
    int RowsBefore,
    int RowsAfter,
    string? BackupFolder,
    string? ReportPath);
/// <summary>
/// The one-time repair of the monthly timesheet files (YYYY-MM.csv) in the
/// user's folder.
///
/// SAFETY
///   A file is rewritten only when its parsed form keeps the same dated rows
///   with no hours lost: at least the same dated row count and at least the
///   same total hours per day. Any doubt leaves the original byte for byte.
///   The original is copied to one backup folder first, the rewritten file is
///   read back and checked, and on any doubt the backup copy is restored.
///
/// FLAG
///   The done flag is set only when no file had to be left unrepaired, so one
///   locked file does not end the chance to run - the next start simply tries again.
/// </summary>
public sealed class TimesheetCsvRepair
{
    /// <summary>
    /// The local settings entry that records that the repair has run.
    /// </summary>
    public const string DoneSettingKey = "CsvRepair_20261008_Done";

    /// <summary>
    /// Name prefix shared by the backup folder and the report file, one per run.
    /// </summary>
    public const string ReportPrefix = "csv-repair";

    /// <summary>
    /// First line of the report.
    /// </summary>
    public const string ReportHeader
        = "File,Day,RowsBefore,RowsAfter,HoursBefore,HoursAfter," +
          "LooseLinesDropped,OpenQuoteRowsClosed,MultiLineRowsJoined,Result";

    /// <summary>
    /// Hours may differ between the two readings by this much and still be the
    /// same. Only reading noise, never a whole row.
    /// </summary>
    private const double HoursTolerance = 0.000001;

    /// <summary>
    /// The timesheet sync that owns the user's folder.
    /// </summary>
    private readonly TimesheetSync _sync;

    /// <summary>
    /// The per machine local backup root, <see cref="DefaultBackupRoot"/> in production.
    /// </summary>
    private readonly string _backupRoot;

    /// <summary>
    /// Clock used for file naming, injectable in unit tests.
    /// </summary>
    private readonly Func<DateTime> _now;

    /// <summary>
    /// Machine name for the per machine audit subfolder.
    /// </summary>
    private readonly string _machine;

    /// <summary>
    /// Shared audit root override, or null for production.
    /// </summary>
    private readonly string? _sharedRoot;

    /// <summary>
    /// New instance bound to the user's timesheet sync and local backup root.
    /// </summary>
    public TimesheetCsvRepair(TimesheetSync sync, string backupRoot,
        Func<DateTime>? now = null, string? machine = null, string? sharedRoot = null)
    {
        _sync = sync;
        _backupRoot = backupRoot;
        _now = now ?? (() => DateTime.Now);
        _machine = machine ?? Environment.MachineName;
        // Under a test host the shared audit root points at a temp folder so tests never write to
        // the real audit share.
        _sharedRoot = sharedRoot ?? (Logger.IsTestHost(Process.GetCurrentProcess().ProcessName)
            ? Path.Combine(Path.GetTempPath(), "syderio-test-audit")
            : null);
    }

    /// <summary>
    /// Backup root used at runtime.
    /// </summary>
    public static string DefaultBackupRoot()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Syderio",
            "Backups");
    }

    /// <summary>
    /// The startup hook.
    /// </summary>
    /// <param name="getFlag">Reads the <see cref="DoneSettingKey"/> entry ("true").</param>
    /// <param name="setFlagDone">Sets it to "true" - called only when nothing
    /// was left unrepaired, so a file that was busy today is tried again next
    /// start.</param>
    public CsvRepairResult Run(Func<string?> getFlag, Action<string> setFlagDone)
    {
        // Only the exact text "true", in any letter case, counts as done; null or any other value
        // runs the repair.
        if (string.Equals(getFlag(), "true", StringComparison.OrdinalIgnoreCase))
            return new CsvRepairResult("AlreadyDone", 0, 0, 0, 0, null, null);
        var result = RepairAll();
        // A Failed run or any aborted file leaves the flag unset, so the whole repair runs again
        // on the next start.
        if (result.FilesAborted == 0 && result.Status != "Failed")
            setFlagDone("true");
        return result;
    }

    /// <summary>
    /// Every canonical YYYY-MM.csv already on disk, oldest first, repaired where
    /// the joined form proves it, left alone otherwise.
    /// </summary>
    internal CsvRepairResult RepairAll()
    {
        var report = new List<string>();
        string? backupFolder = null;
        var filesRepaired = 0;
        var filesAborted = 0;
        var rowsBefore = 0;
        var rowsAfter = 0;
        try
        {
            // Ordinal path order so a backup run is repeatable across systems
            // whose locales sort file names differently.
            var files = Directory.GetFiles(_sync.GetPersonFolder(_sync.UserName), "*.csv")
                .Where(f => CanonicalMonthFile.IsMatch(Path.GetFileName(f)))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToList();
            foreach (var file in files)
            {
                var name = Path.GetFileName(file);
                try
                {
                    var text = ReadShared(file);
                    var parsed = TimesheetCsvRecords.Parse(text);
                    // A file the parser reads cleanly is skipped without a backup, a report line
                    // or a count.
                    if (!parsed.NeedsRepair) continue;
                    var totalsBefore = DayTotalsOfPhysicalLines(text);
                    var totalsAfter = DayTotalsOfRecords(parsed.Records);
                    var problem = Problem(parsed.Records, totalsBefore, totalsAfter);
                    if (problem != null)
                    {
                        filesAborted++;
                        AddReport(report, name, totalsBefore, totalsAfter, parsed, $"Aborted, file untouched: {problem}");
                        Logger.Warn($"[CsvRepair] {name} left untouched: {problem}");
                        continue;
                    }
                    // The backup folder is named on the first file that needs rewriting and shared
                    // by every later file of the run; when no file is rewritten it stays null.
                    backupFolder ??= Path.Combine(_backupRoot,
                        $"csv-repair-{_now().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}");
                    var backupCopy = Path.Combine(backupFolder, name);
                    Directory.CreateDirectory(backupFolder);
                    File.Copy(file, backupCopy, true);
                    // A length mismatch throws before the original is touched, so the catch below
                    // leaves the file as it was.
                    if (new FileInfo(backupCopy).Length != new FileInfo(file).Length)
                        throw new IOException("backup copy has a different length");
                    if (!TimesheetSync.WriteCsvWithLock(file, parsed.Records))
                        throw new IOException("the repaired file could not be written");
                    var reread = TimesheetCsvRecords.Parse(ReadShared(file));
                    var totalsAfterFile = DayTotalsOfRecords(reread.Records);
                    // The check is repeated on what is actually on disk, not on the records that
                    // were handed to the writer, so a write that changed or truncated the content
                    // is caught.
                    var verdict = reread.NeedsRepair
                        ? "the repaired file still has unreadable lines"
                        : Problem(reread.Records, totalsBefore, totalsAfterFile);
                    if (verdict != null)
                    {
                        // Restoring overwrites the rewritten file with the verified backup copy;
                        // the backup stays in place either way.
                        File.Copy(backupCopy, file, true);
                        filesAborted++;
                        AddReport(report, name, totalsBefore, totalsAfter, parsed, $"Aborted, original restored: {verdict}");
                        Logger.Warn($"[CsvRepair] {name} restored from backup: {verdict}");
                        continue;
                    }
                    filesRepaired++;
                    // Row counts are added only for files that were kept, so RowsBefore and
                    // RowsAfter cross-check the repaired files alone.
                    rowsBefore += totalsBefore.Values.Sum(v => v.Rows);
                    rowsAfter += totalsAfterFile.Values.Sum(v => v.Rows);
                    AddReport(report, name, totalsBefore, totalsAfterFile, parsed, "Repaired");
                    Logger.Info($"[CsvRepair] {name}: " +
                        $"{parsed.Skipped} loose line(s) dropped, {parsed.ClosedOpen} " +
                        $"unclosed-quote row(s) closed, {parsed.Joined} multi-line row(s) joined, " +
                        $"{totalsBefore.Values.Sum(v => v.Rows)} dated row(s) kept.");
                }
                catch (Exception ex)
                {
                    filesAborted++;
                    // The ten fields match ReportHeader: name, "(all)", seven empty fields and the
                    // result.
                    report.Add(string.Join(",", new[] {Csv(name), "(all)", "", "", "", "", "", "", "",
                        Csv($"Aborted, file untouched: {ex.Message}")}));
                    Logger.Warn($"[CsvRepair] {name} not repaired: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"[CsvRepair] failed: {ex.Message}");
            // Nothing decided: the flag stays unset so the next start runs again.
            return new CsvRepairResult("Failed", filesRepaired, filesAborted, rowsBefore, rowsAfter, backupFolder, null);
        }

        // With nothing to report, no report file is written and ReportPath is null, even when
        // files were checked.
        var reportPath = report.Count == 0 ? null : WriteReports(report, backupFolder);
        // Any aborted file makes the run Partial, even when none was repaired.
        var status2 = filesRepaired == 0 && filesAborted == 0 ? "NothingToRepair"
            : filesAborted > 0 ? "Partial" : "Repaired";
        return new CsvRepairResult(status2, filesRepaired, filesAborted, rowsBefore, rowsAfter, backupFolder, reportPath);
    }

    /// <summary> Sequential read under the same FileShare as every normal CSV read. </summary>
    private static string ReadShared(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Any line break, CRLF, CR or LF, so a file with mixed breaks is split
    /// into the same physical lines whatever wrote it.
    /// </summary>
    private static readonly Regex Breaks = new("\\r\\n|\\r|\\n", RegexOptions.Compiled);

    /// <summary>
    /// Raw reading: every physical line that is a dated hours row, ignoring
    /// the parser.
    /// </summary>
    private static SortedDictionary<string, DayTotal> DayTotalsOfPhysicalLines(string text)
    {
        // Splitting on every break style, not through the parser, gives an independent count of
        // dated lines to hold the parsed records against.
        return Totals(from line in Breaks.Split(text)
            where TimesheetCsvRecords.IsDatedLine(line)
            select line);
    }

    /// <summary>Every dated record handed to the rewrite.</summary>
    private static SortedDictionary<string, DayTotal> DayTotalsOfRecords(IEnumerable<string> records)
    {
        return Totals(from r in records where TimesheetCsvRecords.IsDatedLine(r) select r);
    }

    private static SortedDictionary<string, DayTotal> Totals(
        IEnumerable<string> datedLines)
    {
        var totals = new SortedDictionary<string, DayTotal>(StringComparer.Ordinal);
        foreach (var line in datedLines)
        {
            var fields = TimesheetSync.ParseCsvLine(line);
            var hours = 0.0;
            // Times are read with the invariant culture so the same text gives the same hours on
            // every machine.
            if (fields.Length >= 3
                && TimeSpan.TryParse(fields[1].Trim(), CultureInfo.InvariantCulture, out var start)
                && TimeSpan.TryParse(fields[2].Trim(), CultureInfo.InvariantCulture, out var end))
            {
                var h = TimesheetDuration.HoursBetween(start, end);
                // Hours outside (0, 24] count as zero but the row still counts, so a row with
                // unreadable times keeps the row check without inflating hours.
                if (double.IsFinite(h) && h > 0 && h <= 24) hours = h;
            }

            // The first field, trimmed, is the day key; ordinal comparison keeps the key order
            // independent of the locale.
            var day = fields[0].Trim();
            totals.TryGetValue(day, out var t);
            // TryGetValue yields a zero DayTotal for a new day, so the first row of a day becomes
            // 1 row.
            totals[day] = new DayTotal(t.Rows + 1, t.Hours + hours);
        }
        return totals;
    }

    /// <summary>What would make the rewrite lose information, or null.</summary>
    private static string? Problem(List<string> records,
        SortedDictionary<string, DayTotal> before,
        SortedDictionary<string, DayTotal> after)
    {
        // A record list that is empty or does not start with a "Date," header is refused before
        // any day check; a leading byte order mark is ignored so a file saved with one still
        // passes.
        if (records.Count == 0 || !records[0].TrimStart('\uFEFF').StartsWith("Date,", StringComparison.OrdinalIgnoreCase))
            return "the file has no header line";
        // Days present only after the repair are not checked here; they show up in the report with
        // zero rows before.
        foreach (var (day, expected) in before)
        {
            after.TryGetValue(day, out var actual);
            // Only a loss is refused: a day may gain rows or hours after joining, because a row
            // split over several physical lines is not dated on its continuation lines and so is
            // missing from the raw count.
            if (actual.Rows < expected.Rows)
                return $"{day} would have {actual.Rows} rows instead of {expected.Rows}";
            // The tolerance absorbs only rounding from summing the same durations in a different
            // order; a dropped row of even a minute is far larger and still aborts.
            if (actual.Hours < expected.Hours - HoursTolerance)
                return $"{day} would have {actual.Hours.ToString("0.##", CultureInfo.InvariantCulture)} h instead of {expected.Hours.ToString("0.##", CultureInfo.InvariantCulture)} h";
        }
        return null;
    }

    private static void AddReport(List<string> report, string file,
        SortedDictionary<string, DayTotal> before, SortedDictionary<string, DayTotal> after,
        TimesheetCsvRecords.Result parsed, string result)
    {
        static string F(double h) => h.ToString("0.####", CultureInfo.InvariantCulture);
        report.Add(string.Join(",", new[] {
            Csv(file), "(all)",
            before.Values.Sum(v => v.Rows).ToString(CultureInfo.InvariantCulture),
            after.Values.Sum(v => v.Rows).ToString(CultureInfo.InvariantCulture),
            F(before.Values.Sum(v => v.Hours)), F(after.Values.Sum(v => v.Hours)),
            parsed.Skipped.ToString(CultureInfo.InvariantCulture),
            parsed.ClosedOpen.ToString(CultureInfo.InvariantCulture),
            parsed.Joined.ToString(CultureInfo.InvariantCulture),
            Csv(result),
        }));
        // Every day from either side is listed, so a day that vanished shows as zero rows after
        // and a new day as zero rows before.
        foreach (var day in before.Keys.Union(after.Keys).OrderBy(d => d, StringComparer.Ordinal))
        {
            before.TryGetValue(day, out var b);
            after.TryGetValue(day, out var a);
            report.Add(string.Join(",", new[] {
                Csv(file), day,
                b.Rows.ToString(CultureInfo.InvariantCulture),
                a.Rows.ToString(CultureInfo.InvariantCulture),
                F(b.Hours), F(a.Hours),
                "", "", "", ""
            }));
        }
    }

    /// <summary>
    /// Best effort, never throws. The report goes to the backup folder and,
    /// when its root is reachable, to the shared audit folder; the path last
    /// written is returned, or null.
    /// </summary>
    private string? WriteReports(List<string> report, string? backupFolder)
    {
        var content = ReportHeader + Environment.NewLine
                      + string.Join(Environment.NewLine, report) + Environment.NewLine;
        // The report name carries only the date, so a second run on the same day overwrites the
        // shared audit copy.
        var name = $"{ReportPrefix}-{_now().ToString("yyyyMMdd", CultureInfo.InvariantCulture)}.csv";
        string? local = null;
        try
        {
            // When no backup folder was created, as when every file was aborted, a fresh
            // timestamped folder is made just for the report.
            var folder = backupFolder ?? Path.Combine(_backupRoot,
                $"csv-repair-{_now().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}");
            Directory.CreateDirectory(folder);
            local = Path.Combine(folder, name);
            File.WriteAllText(local, content);
        }
        catch (Exception ex)
        {
            Logger.Warn($"[CsvRepair] report not written to the backup folder: {ex.Message}");
        }

        // The shared path wins when written; otherwise the local path, or null when both writes
        // failed.
        var result = local;
        try
        {
            var folder = PermanentTimesheetAuditExporter.SharedMachineFolder(_sync.UserName, _machine, _sharedRoot);
            // Only written when the root of the shared folder is reachable.
            var networkRoot = Path.GetPathRoot(folder) ?? "";
            // Checking the root first avoids a long wait or a stray local folder when the shared
            // drive is not mounted.
            if (networkRoot.Length > 0 && Directory.Exists(networkRoot))
            {
                Directory.CreateDirectory(folder);
                var path = Path.Combine(folder, name);
                File.WriteAllText(path, content);
                result = path;
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"[CsvRepair] report not written to the shared audit folder: {ex.Message}");
        }
        return result;
    }

    /// <summary> One report field: flattened and, when needed, quoted. </summary>
    private static string Csv(string? v)
    {
        // Line breaks are flattened first so one report row always stays on one physical line.
        v = TimesheetCsvRecords.FlattenBreaks(v ?? "");
        return v.Contains(',') || v.Contains('"') ? $"\"{v.Replace("\"", "\"\"")}\"" : v;
    }

    /// <summary>
    /// A file name that names one whole month in the shape the monthly files
    /// are written in. Anything else (an earlier copy somebody kept) is never parsed.
    /// </summary>
    private static readonly Regex CanonicalMonthFile = new(@"^\d{4}-\d{2}\.csv$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>One day's rows and hours, for the cross-check and the report.</summary>
    private readonly record struct DayTotal(int Rows, double Hours);
}

/// <summary>
/// The duration arithmetic, shared by the repair, the exports and the load.
/// </summary>
public static class TimesheetDuration
{
    /// <summary>
    /// Hours between a row's start and end as written. Finishing before
    /// the starting hour means the work ran into the next day.
    /// </summary>
    public static double HoursBetween(TimeSpan start, TimeSpan end)
    {
        // Example: start 22:00, end 06:00 gives -16 h, plus one day is 8 h.
        var duration = end - start;
        // An end equal to the start gives zero, not 24 h.
        if (duration < TimeSpan.Zero) duration += TimeSpan.FromDays(1);
        return duration.TotalHours;
    }
}
