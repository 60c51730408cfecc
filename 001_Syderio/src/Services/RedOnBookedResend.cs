/*
 * Rebuilds selected past days of the current user's month CSV from database blocks, without
 * letting booked minutes change. Run checks a done flag, picks the days listed for this user and
 * machine, and needs a cloud mirror before ResendAll walks each day. For each past day it compares
 * booked minutes per lane between the CSV and the database, and skips the day if the database
 * holds more in any lane. Otherwise it backs up the month file once, hands the day to the resend
 * delegate, then reads the CSV back and restores the backup if booked totals moved. One report row
 * per day is written to the backup folder and, when its drive exists, to the shared audit machine
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Syderio.Helpers;
using Syderio.Models;

#nullable disable
namespace Syderio.Services;

/// <summary>
/// One-off resend of listed past days for listed users and PCs. Runs only once a cloud mirror exists, backs up
/// the month file before the rebuild, and puts it back if the booked minutes change.
/// </summary>
public sealed class RedOnBookedResend
{
    /// <summary>
    /// Settings key for this run's done flag; ReportPrefix matches the constructor's default
    /// prefix.
    /// </summary>
    public const string DoneSettingKey = "RedOnBookedResend_20261009_Done";
    public const string ReportPrefix = "red-resend";

    /// <summary>
    /// Nothing in this class reads these two values; they take effect only where a caller passes
    /// them to the constructor or to Run's flag delegates.
    /// </summary>
    public const string MeetingLaneDoneSettingKey = "MeetingLaneResend_20261009_Done";
    public const string MeetingLaneReportPrefix = "meeting-resend";

    /// <summary>
    /// Column order that every Row call follows, with the person, machine and result cells quoted
    /// when needed.
    /// </summary>
    public const string ReportHeader = "Date,Person,Machine,BookedMinBefore,BookedMinAfter,RedMinBefore,RedMinAfter,Result";

    internal static readonly DateTime MeetingLaneResendFrom = new(2026, 10, 9);

    /// <summary>The listed users, on the listed PC where one is given, and their day ranges.</summary>
    internal static readonly Target[] Targets =
    {
        new(["Alex Sample"], null, new DateTime(2026, 3, 27), new DateTime(2026, 3, 31)),
        new(["Jordan Sample"], "JORDAN", new DateTime(2026, 8, 14), new DateTime(2026, 8, 18)),
        new(["Morgan Sample", "Morgan Lee Sample"], "MORGAN", new DateTime(2026, 8, 11), new DateTime(2026, 8, 17)),
    };

    /// <summary>
    /// A null Machine matches any PC, and Names lists every spelling that counts as the same user,
    /// compared case-insensitively against the trimmed user name.
    /// </summary>
    internal sealed record Target(string[] Names, string Machine, DateTime From, DateTime To);

    private readonly TimesheetSync _sync;
    private readonly string _backupRoot;
    private readonly Func<DateTime> _now;
    private readonly string _machine;
    private readonly string _sharedRoot;
    /// <summary>
    /// Takes a yyyy-MM-dd day and its non-idle database blocks, and returns false when nothing
    /// could be handed over.
    /// </summary>
    private readonly Func<string, List<TimeBlock>, bool> _resend;
    /// <summary>
    /// When set, it replaces the Targets lookup entirely.
    /// </summary>
    private readonly Func<List<string>> _days;
    /// <summary>
    /// The log tag and the report and backup folder prefix, so the same class can serve differently
    /// named runs.
    /// </summary>
    private readonly string _tag;
    private readonly string _prefix;

    /// <summary>
    /// Every optional argument falls back to the sync or the clock, so a caller can pass only sync
    /// and backupRoot.
    /// </summary>
    public RedOnBookedResend(TimesheetSync sync, string backupRoot, Func<DateTime> now = null, string machine = null,
        string sharedRoot = null, Func<string, List<TimeBlock>, bool> resend = null, Func<List<string>> days = null,
        string tag = "RedOnBookedResend", string prefix = "red-resend")
    {
        _days = days;
        _tag = tag;
        _prefix = prefix;
        _sync = sync;
        _backupRoot = backupRoot;
        _now = now ?? (() => DateTime.Now);
        _machine = machine ?? sync.MachineName();
        _resend = resend ?? sync.ResendPastDay;
        // Test hosts write to a temp folder instead of the shared audit root.
        _sharedRoot = sharedRoot
            ?? (Logger.IsTestHost(Process.GetCurrentProcess().ProcessName) ? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "syderio-test-audit") : null);
    }

    /// <summary>
    /// Backup root under the per-user local application data folder, suitable as the backupRoot
    /// argument.
    /// </summary>
    public static string DefaultBackupRoot() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syderio", "Backups");

    /// <summary>Every day in a target range whose user name matches, and whose machine name matches where one is given.</summary>
    internal List<string> DaysForThisPc()
    {
        // An injected day list bypasses both the Targets and the name and machine matching.
        if (_days != null) return _days();

        // Ordinal ordering of yyyy-MM-dd strings is chronological, and the set drops a day listed
        // by two targets.
        var days = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var target in Targets)
        {
            // The user name is trimmed, but the target names are not; a null user name matches
            // nothing.
            var matchesUser = target.Names.Any(n => string.Equals(n, _sync.UserName?.Trim(), StringComparison.OrdinalIgnoreCase));
            var matchesMachine = target.Machine is null || string.Equals(target.Machine, _machine?.Trim(), StringComparison.OrdinalIgnoreCase);
            if (!matchesUser || !matchesMachine) continue;
            // Both ends are inclusive: a range ending four days after it starts yields five days.
            for (var date = target.From; date <= target.To; date = date.AddDays(1))
                days.Add(date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
        return days.ToList();
    }

    /// <returns>
    /// The outcome of the run. The flag is set only once no day failed,
    /// so a PC that was off on the day still gets corrected the next time it starts.
    /// </returns>
    public RedOnBookedResendResult Run(Func<string, List<TimeBlock>> blocksForDate, Func<string> getFlag,
        Action<string> setFlagDone)
    {
        // The check ignores case, so "True" also counts as done; any other value, null included,
        // goes on to run.
        if (string.Equals(getFlag(), "true", StringComparison.OrdinalIgnoreCase))
            return new RedOnBookedResendResult("AlreadyDone", 0, 0, 0, null, null);
        var days = DaysForThisPc();
        // NotListed is decided before the cloud check, so PCs outside every target never log the
        // no-cloud message.
        if (days.Count == 0) return new RedOnBookedResendResult("NotListed", 0, 0, 0, null, null);
        if (!_sync.HasCloudMirror)
        {
            // Without a cloud mirror there is nothing to verify against - try again on a later start.
            Logger.Info($"[{_tag}] kept for the next start: no cloud mirror yet");
            return new RedOnBookedResendResult("NoCloud", 0, 0, 0, null, null);
        }

        var result = ResendAll(days, blocksForDate);
        // Done only when no day failed.
        if (result.DaysFailed == 0 && result.Status != "Failed") setFlagDone("true");
        return result;
    }

    private RedOnBookedResendResult ResendAll(List<string> days, Func<string, List<TimeBlock>> blocksForDate)
    {
        var report = new List<string>();
        string backupFolder = null;
        // Each day lands in exactly one of these counters; failed also gains one if the loop
        // itself throws outside any single day.
        int resent = 0, skipped = 0, failed = 0;
        // Only the first day of a month copies the file, so a later day cannot overwrite the
        // pre-run copy with an already rebuilt file.
        var copiedBackupFiles = new HashSet<string>(StringComparer.Ordinal);

        string reportPath = null;
        try
        {
            // One reading of the clock for the whole run, so every day is judged against the same
            // today.
            var now = _now();
            foreach (var date in days)
            {
                try
                {
                    // Future and today are never touched, however the range is edited.
                    if (!DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                            DateTimeStyles.None, out var day) || day.Date >= now.Date)
                    {
                        skipped++;
                        report.Add(Row(date, 0, 0, 0, 0, "Left, not a past day"));
                        continue;
                    }

                    var before = _sync.ReadCsvDayBlocks(date);
                    var databaseBlocks = blocksForDate(date).Where(b => !b.IsIdle).ToList();
                    // The CSV is tallied with countRed false and the database with countRed true;
                    // both use the same now.
                    var beforeLanes = _sync.BookedMinutesByLane(before, now, countRed: false);
                    var databaseLanes = _sync.BookedMinutesByLane(databaseBlocks, now, countRed: true);
                    var bookedBefore = beforeLanes.Values.Sum();
                    var redBefore = RedMinutes(before);
                    // A day with no lines in either source has nothing to rebuild, so it is not
                    // sent as an empty day.
                    if (before.Count == 0 && databaseBlocks.Count == 0)
                    {
                        skipped++;
                        report.Add(Row(date, 0, 0, 0, 0, "Left, no lines for this PC"));
                        continue;
                    }

                    // A lane is listed only where the database has more minutes: for example, CSV
                    // 60 and database 90 in one lane. Lanes where the database has fewer minutes
                    // do not block the resend.
                    var lost = databaseLanes.Where(kv => kv.Value > beforeLanes.GetValueOrDefault(kv.Key)).Select(kv => kv.Key).ToList();
                    if (lost.Count > 0)
                    {
                        skipped++;
                        report.Add(Row(date, bookedBefore, bookedBefore, redBefore, redBefore,
                            $"Left alone, booked minutes would change (database longer than CSV in {string.Join("/", lost)})"));
                        Logger.Warn($"[{_tag}] {date}: left alone, booked minutes would change");
                        continue;
                    }

                    // Copy the person's whole month file before the rebuild, once per file, since several days
                    // can touch the same CSV.
                    var path = Path.Combine(_sync.GetPersonFolder(_sync.UserName), date[..7] + ".csv");
                    // The lines are kept in memory so they can be written back if the audit fails;
                    // the value is null when the month file does not exist yet.
                    string[] monthBeforeBytes = File.Exists(path) ? ReadLines(path) : null;
                    // Add returns false for a path already copied, which limits each month file to
                    // one backup.
                    if (monthBeforeBytes != null && copiedBackupFiles.Add(path))
                    {
                        // The folder is created only on the first copy, so BackupFolder stays null
                        // in the result when nothing was copied.
                        backupFolder ??= Path.Combine(_backupRoot, $"{_prefix}-{now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}");
                        Directory.CreateDirectory(backupFolder);
                        var copy = Path.Combine(backupFolder, Path.GetFileName(path));
                        File.Copy(path, copy, overwrite: true);
                        // A length mismatch throws into the per-day catch, so the day counts as
                        // failed before anything is resent.
                        if (new FileInfo(copy).Length != new FileInfo(path).Length) throw new IOException("backup copy has a different length");
                    }

                    // A false return counts as a failure, which keeps the done flag unset, so the
                    // day is tried again on a later start.
                    if (!_resend(date, databaseBlocks))
                    {
                        failed++;
                        report.Add(Row(date, bookedBefore, bookedBefore, redBefore, redBefore, "Failed, nothing could be handed over"));
                        continue;
                    }

                    // Read the actual file back and audit it before reporting the day corrected.
                    var after = _sync.ReadCsvDayBlocks(date);
                    // This uses the same countRed false tally as bookedBefore, so the two totals
                    // are directly comparable.
                    var bookedAfter = _sync.BookedMinutesByLane(after, now, countRed: false).Values.Sum();
                    var redAfter = RedMinutes(after);
                    if (bookedAfter != bookedBefore)
                    {
                        // Booked minutes must not change: put the month file back.
                        if (monthBeforeBytes != null && !TimesheetSync.WriteCsvWithLock(path, monthBeforeBytes))
                        {
                            failed++;
                            report.Add(Row(date, bookedBefore, bookedAfter, redBefore, redAfter,
                                "Failed, booked minutes changed and the CSV could not be put back"));
                            continue;
                        }
                        // A restored day counts as left alone, not failed, so it does not hold
                        // back the done flag.
                        skipped++;
                        report.Add(Row(date, bookedBefore, bookedBefore, redBefore, redBefore, "Put back, booked minutes would have changed"));
                        Logger.Warn($"[{_tag}] {date}: booked minutes changed, CSV put back");
                        continue;
                    }
                    resent++;
                    report.Add(Row(date, bookedBefore, bookedAfter, redBefore, redAfter, "Resent"));
                }
                catch (Exception ex)
                {
                    // A failure here is confined to this day; the loop moves on to the next date.
                    failed++;
                    report.Add(Row(date, 0, 0, 0, 0, $"Failed, {ex.Message}"));
                    Logger.Warn($"[{_tag}] {date}: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"[{_tag}] failed: {ex.Message}");
            failed++;
        }

        // Reports are written even when days failed or the loop aborted.
        reportPath = WriteReports(report, backupFolder);
        Logger.Info($"[{_tag}] finished: {resent} day(s) resent, {skipped} left alone, {failed} failed.");
        // Status is Done only with zero failures, which Run then needs before it sets the flag.
        return new RedOnBookedResendResult(failed == 0 ? "Done" : "Failed", resent, skipped, failed, backupFolder, reportPath);
    }

    private string Row(string date, int bookedBefore, int bookedAfter, int redBefore, int redAfter, string result) =>
        string.Join(",", date, Csv(_sync.UserName), Csv(_machine),
                   bookedBefore, bookedAfter, redBefore, redAfter, Csv(result));

    /// <summary>Minutes in the blocks that are red.</summary>
    private static int RedMinutes(IEnumerable<TimeBlock> blocks) =>
        (int)Math.Round(blocks.Where(UnallocatedTrim.IsRed).Sum(b => (b.EndTime - b.StartTime).TotalMinutes));

    /// <summary>The month file's lines, read with shared access, so a later write-back can restore them.</summary>
    private static string[] ReadLines(string path)
    {
        // ReadWrite sharing lets the file be read while another handle has it open for writing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Detects a byte order mark if present and otherwise decodes as UTF-8.
        using var reader = new StreamReader(stream, Encoding.UTF8, true);
        var lines = new List<string>();
        string line;
        while ((line = reader.ReadLine()) != null) lines.Add(line);
        return lines.ToArray();
    }

    /// <summary>
    /// Writes the same text to up to two places and returns the last path written, so the shared
    /// copy wins; it returns null if both writes fail.
    /// </summary>
    private string WriteReports(List<string> report, string backupFolder)
    {
        var text = ReportHeader + Environment.NewLine + string.Join(Environment.NewLine, report) + Environment.NewLine;
        // The name carries only the date, so a second run on the same day overwrites the shared
        // copy.
        var fileName = $"{_prefix}-{_now().ToString("yyyyMMdd", CultureInfo.InvariantCulture)}.csv";
        string outputPath = null;
        try
        {
            // With no backup made, a fresh timestamped folder is used, built from a new clock
            // reading.
            var reportFolder = backupFolder ?? Path.Combine(_backupRoot, $"{_prefix}-{_now().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}");
            Directory.CreateDirectory(reportFolder);
            outputPath = Path.Combine(reportFolder, fileName);
            File.WriteAllText(outputPath, text);
        }
        catch (Exception ex)
        {
            Logger.Warn($"[{_tag}] report not written to the backup folder: {ex.Message}");
        }

        try
        {
            var machineFolder = PermanentTimesheetAuditExporter.SharedMachineFolder(_sync.UserName, _machine, _sharedRoot);
            // A relative or unreachable root, such as an absent network share, skips the shared
            // copy without throwing.
            var root = Path.GetPathRoot(machineFolder) ?? "";
            if (root.Length > 0 && Directory.Exists(root))
            {
                Directory.CreateDirectory(machineFolder);
                var output = Path.Combine(machineFolder, fileName);
                File.WriteAllText(output, text);
                outputPath = output;
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"[{_tag}] report not written to the shared audit folder: {ex.Message}");
        }
        return outputPath;
    }

    /// <summary>
    /// Quotes a value that contains a comma or a double quote and doubles inner quotes, so a"b
    /// becomes "a""b".
    /// </summary>
    private static string Csv(string v) => v.Contains(',') || v.Contains('"') ? $"\"{v.Replace("\"", "\"\"")}\"" : v;
}
