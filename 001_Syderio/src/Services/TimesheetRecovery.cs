using System.Text;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Modules.TimeTracker.Services;

namespace Syderio.Services;

/// <summary>
/// One-shot, non-destructive recovery for a user whose Time Tracker data went partly missing.
/// It (1) backs up all own timesheet CSV files, (2) ADDS from the local activity DB the CSV rows
/// that are missing, and (3) compares the cloud against the local DB and pushes the
/// missing-in-cloud rows back.
///
/// Hard rules: the local DB is never modified and nothing is deleted; a running timesheet is never
/// copied; pre-existing CSV/cloud rows are never overwritten; the pass is recorded as done only when
/// it finished clean, so a partial run retries on the next start. Every decision goes to the log and
/// to a human-readable CSV report in the backup folder.
/// </summary>
public sealed class TimesheetRecovery
{
    /// <summary>
    /// The pass reruns on every start until this setting reads "true", compared case-insensitively.
    /// </summary>
    public const string DoneSettingKey = "TimesheetRecovery_20261006_Done"; // value "true" once recorded
    // Cloud recovery pass: runs until recorded done, independent of the original pass.
    public const string CloudRetryDoneSettingKey = "TimesheetRecovery_20261009_CloudDone"; // value "true" once recorded
    public const string CloudRetryDest = "cloud-retry"; // destination label in the audit log
    public const string HeldDaysFile = "held-days.csv"; // one-day re-sync report
    public const string AuditEvent = "TIMESHEET_RECOVERY"; // structured log marker
    // Cloud verification report: per-month cloud reconciliation.
    public const string CloudMonthsAuditEvent = "TIMESHEET_CLOUD_MONTHS";
    public const string CloudMonthsFile = "cloud-months.csv";
    // Days within this window are read from the DB but never copied: the timer may still be running.
    public const int ReconcileWindowDays = 35;

    private readonly TimesheetSync _sync;
    private readonly string _backupFolder;
    private readonly Func<DateTime> _now;
    // Identity and share root for publishing the reports to the shared audit folder.
    private readonly string _user;
    private readonly string _machine;
    private readonly string? _sharedRoot;

    // machine/sharedRoot: overridable identity + share root for the report export (tests only).
    public TimesheetRecovery(TimesheetSync sync, string backupFolder, Func<DateTime>? now = null,
        string? machine = null, string? sharedRoot = null)
    {
        _sync = sync;
        _backupFolder = backupFolder;
        // The injectable clock lets tests pin the cutoff and the running-row check.
        _now = now ?? (() => DateTime.Now);
        _user = sync.UserName;
        _machine = machine ?? Environment.MachineName;
        // Test hosts get a throwaway temp share so they never reach the production audit folder.
        _sharedRoot = sharedRoot ?? (Logger.IsTestHost(Process.GetCurrentProcess().ProcessName)
            ? Path.Combine(Path.GetTempPath(), "syderio-test-audit") : null);
    }

    // File-backup folder: copies of the user's own timesheet CSV files so the recovery can always be
    // rolled back to the pre-recovery snapshot.
    public static string DefaultBackupFolder() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syderio", "Backups", "recovery-20261006");

    public async Task<TimesheetRecoveryResult> RunAsync(
        IEnumerable<string> datesWithBlocks,
        Func<string, List<TimeBlock>> blocksForDate,
        IRecoveryCloud? cloud,
        Func<string> getFlag,
        Action<string> setFlagDone,
        Action<string, string, double, string>? audit = null,
        Action<string, string, double, string>? cloudMonthsAudit = null)
    {
        var byMonthProject = new Dictionary<string, double>();

        // 1. One-time: never repeats after it is recorded done.
        if (string.Equals(getFlag(), "true", StringComparison.OrdinalIgnoreCase))
            return new TimesheetRecoveryResult("AlreadyDone", 0, 0, 0, 0, 0, 0.0, byMonthProject);

        // 2. The file backup is mandatory: a failed backup must never be followed by a write.
        if (!_sync.BackupOwnCsvs(_backupFolder, out int backedUp, out var backupError))
        {
            Logger.Warn($"[TimesheetRecovery] backup failed, recovery not run: {backupError}");
            return new TimesheetRecoveryResult("BackupFailed", backedUp, 0, 0, 0, 0, 0.0, byMonthProject);
        }

        var now = _now();
        // Example: with now on the 40th day after some date D, the cutoff is D+5. Only days
        // strictly before the cutoff are copied, so the latest 35 days and today are left alone.
        var cutoff = now.Date.AddDays(-ReconcileWindowDays); // window days are verified, not copied

        // Qualifying blocks: same inheritance the month grid renders, and never the running row.
        var byDate = new SortedDictionary<string, List<TimeBlock>>(
            BuildCandidates(datesWithBlocks.Where(d => DateTime.TryParseExact(d, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var day) && day.Date < cutoff), blocksForDate, now),
            StringComparer.Ordinal);

        // Cloud verification per month, report-only: it never writes and never changes the
        // recovery status or the done flag.
        await VerifyCloudMonthsAsync(datesWithBlocks, blocksForDate, cloud, now, cloudMonthsAudit);

        // 3. Local DB -> CSV: missing rows are added to the month CSVs; existing rows are never overwritten.
        var csv = _sync.AddMissingRowsToExistingCsvs(byDate);
        var newlyAdded = new Dictionary<string, TimeBlock>(StringComparer.Ordinal);
        // Keyed by Key(b), so the same block added twice is reported once.
        foreach (var b in csv.Added) newlyAdded[Key(b)] = b;

        // Rows whose month CSV is missing can only reach the cloud: they are counted as cloud-only.
        var cloudOnly = new HashSet<string>(csv.MonthCsvMissing.Select(Key), StringComparer.Ordinal);

        int pushed = 0, rejected = 0;
        var status = "Done";

        // 4. DB -> cloud. Possible even after the CSV write failed (rows re-created from the DB).
        if (byDate.Count > 0)
        {
            // Without a cloud the CSV part may still finish, but the flag stays unset so the cloud
            // step is retried.
            if (cloud is null) status = "CloudIncomplete";
            else if (!cloud.ProjectListReady)
            {
                // Project mapping needs the loaded project list: without it rows would be misread
                // as unmapped, so the cloud step is skipped and the pass retried later.
                Logger.Warn("[TimesheetRecovery] project list not loaded: cloud step kept for the next start.");
                status = "CloudIncomplete";
            }
            else
            {
                // byDate is sorted ordinally, so First and Last are the earliest and latest
                // qualifying days, and the read covers the whole span.
                var existing = await cloud.GetOwnRowsAsync(
                    DateTime.ParseExact(byDate.Keys.First(), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    DateTime.ParseExact(byDate.Keys.Last(), "yyyy-MM-dd", CultureInfo.InvariantCulture));
                // A null read means the cloud could not be read. An empty list means the cloud has
                // no rows and everything gets pushed.
                if (existing is null)
                {
                    status = "CloudIncomplete"; // read failed: nothing was written
                }
                else
                {
                    var byCloudDate = existing.GroupBy(r => r.Date)
                        .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
                    var missing = new List<TimeBlock>();
                    foreach (var kv in byDate)
                    {
                        byCloudDate.TryGetValue(kv.Key, out var dayRows);
                        foreach (var b in kv.Value)
                        {
                            var cloudProject = cloud.CloudProjectKey(b.ProjectName ?? "");
                            if (cloudProject is null)
                            {
                                // Unmapped blocks count as rejected. A nonzero count keeps the
                                // done flag unset.
                                rejected++; // not a cloud project: never pushed
                                continue;
                            }
                            if (dayRows is null || !CloudHas(dayRows, cloudProject, b))
                                missing.Add(b);
                        }
                    }
                    if (missing.Count > 0)
                    {
                        var push = await cloud.UpsertRecoveryRowsAsync(missing);
                        pushed = push.Pushed;
                        rejected += push.Rejected;
                        if (push.Transient) status = "CloudIncomplete";
                        // Only accepted rows are counted as added by this pass.
                        foreach (var b in missing.Take(push.Pushed)) newlyAdded.TryAdd(Key(b), b);
                    }
                }
            }
        }

        // Report + log, grouped by month and project.
        var report = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var b in newlyAdded.Values)
        {
            var rk = b.Date[..7] + "|" + (b.ProjectName ?? "").Trim();
            report[rk] = report.GetValueOrDefault(rk) + (b.EndTime - b.StartTime).TotalHours;
        }
        double total = report.Values.Sum();
        // Only rows actually added in this pass are counted as cloud-only, not every row whose
        // month file is missing.
        int cloudOnlyRows = newlyAdded.Keys.Count(cloudOnly.Contains);

        foreach (var kv in report.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            var parts = kv.Key.Split('|');
            // The destination is decided per month. Any CSV-added row in that month marks every
            // project of the month "csv+cloud".
            var dest = csv.Added.Any(a => a.Date.StartsWith(parts[0], StringComparison.Ordinal))
                ? "csv+cloud" : "cloud-only";
            Logger.Info($"[TimesheetRecovery] {AuditEvent} {parts[0]} {parts[1]} +{kv.Value.ToString("F2", CultureInfo.InvariantCulture)} h ({dest})");
            try { audit?.Invoke(parts[0], parts[1], kv.Value, dest); }
            catch (Exception ex) { Logger.Warn($"[TimesheetRecovery] audit failed: {ex.Message}"); }
        }
        Logger.Info($"[TimesheetRecovery] {AuditEvent} status={status} backedUp={backedUp} csvRows={csv.Added.Count} " +
                    $"cloudOnlyRows={cloudOnlyRows} cloudPushed={pushed} cloudRejected={rejected} failedMonths={string.Join(",", csv.FailedMonths)} hours={total.ToString("F2", CultureInfo.InvariantCulture)}");
        WriteReport(report, status, csv, cloudOnlyRows, pushed, rejected);

        // The done flag needs a clean cloud step, no unmapped or rejected rows, and every month
        // CSV written. Any of these missing leaves the flag unset, so the whole pass runs again on
        // the next start.
        if (status == "Done" && rejected == 0 && csv.FailedMonths.Count == 0)
            setFlagDone("true");
        else if (status == "Done")
            // A pending CSV month and a cloud hole are the same thing: finish next start.
            status = "CloudIncomplete";
        PublishReports();

        return new TimesheetRecoveryResult(status, backedUp, csv.Added.Count, cloudOnlyRows, pushed, rejected, total, report);
    }

    // Cloud recovery pass. Same qualifying block set and same non-destructive cloud upsert as the
    // original pass, day range = all qualifying dates. Never writes the CSV and never backs it up.
    // The done flag is written only for Done with rejected == 0; otherwise the pass retries.
    public async Task<TimesheetRecoveryResult> RunCloudRetryAsync(
        IEnumerable<string> datesWithBlocks,
        Func<string, List<TimeBlock>> blocksForDate,
        IRecoveryCloud? cloud,
        Func<string> getFlag,
        Action<string> setFlagDone,
        Action<string, string, double, string>? audit = null,
        Action<string, string, double, string>? cloudMonthsAudit = null)
    {
        var byMonthProject = new Dictionary<string, double>();

        // 1. One-time, own flag: never repeats after it is recorded done, independent of the original pass.
        if (string.Equals(getFlag(), "true", StringComparison.OrdinalIgnoreCase))
            return new TimesheetRecoveryResult("AlreadyDone", 0, 0, 0, 0, 0, 0.0, byMonthProject);

        // 2. Needs a cloud at all (no file backup, no CSV I/O in this pass).
        if (cloud is null)
            return new TimesheetRecoveryResult("CloudIncomplete", 0, 0, 0, 0, 0, 0.0, byMonthProject);
        if (!cloud.ProjectListReady)
        {
            // Project mapping needs the loaded project list: without it rows would be misread
            // as unmapped, so the pass is skipped and retried on a later start.
            Logger.Warn("[TimesheetRecovery] cloud-retry: project list not loaded, pass kept for the next start.");
            return new TimesheetRecoveryResult("CloudIncomplete", 0, 0, 0, 0, 0, 0.0, byMonthProject);
        }

        var now = _now();
        // Qualifying blocks: same inheritance the month grid renders, and never the running row.
        var dates = datesWithBlocks.ToList();
        // Unlike the original pass, no cutoff window is applied here: every parseable date is a
        // candidate. The running row is still excluded by BuildCandidates.
        var byDate = BuildCandidates(dates, blocksForDate, now);

        // Report-only cloud verification: never writes, deletes or changes any flag.
        await VerifyCloudMonthsAsync(dates, blocksForDate, cloud, now, cloudMonthsAudit);

        // Same pushed/rejected semantics as the original pass; missing list and project mapping
        // via FindMissing.
        int pushed = 0, rejected = 0;
        var status = "Done";
        var added = new List<TimeBlock>();
        if (byDate.Count > 0)
        {
            // Range = all dates with qualifying rows.
            var existing = await cloud.GetOwnRowsAsync(
                DateTime.ParseExact(byDate.Keys.Min(StringComparer.Ordinal), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                DateTime.ParseExact(byDate.Keys.Max(StringComparer.Ordinal), "yyyy-MM-dd", CultureInfo.InvariantCulture));
            if (existing is null)
            {
                status = "CloudIncomplete"; // read failed: nothing was written
            }
            else
            {
                var missing = FindMissing(byDate, existing, cloud, out rejected);
                if (missing.Count > 0)
                {
                    var push = await cloud.UpsertRecoveryRowsAsync(missing);
                    pushed = push.Pushed;
                    rejected += push.Rejected;
                    if (push.Transient) status = "CloudIncomplete";
                    // Only accepted rows create audit pairs.
                    added.AddRange(push.RejectedBlocks is not null
                        ? missing.Where(b => !push.RejectedBlocks.Contains(b))
                        : missing.Take(push.Pushed));
                }
                // Any unmapped or rejected block keeps this pass's flag unset, so it retries on
                // every start until all blocks map.
                if (rejected > 0) status = "CloudIncomplete";
            }
        }

        // One audit pair per month and project, source = cloud-retry.
        var report = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var b in added)
        {
            var rk = b.Date[..7] + "|" + (b.ProjectName ?? "").Trim();
            report[rk] = report.GetValueOrDefault(rk) + (b.EndTime - b.StartTime).TotalHours;
        }
        foreach (var kv in report.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            var parts = kv.Key.Split('|');
            Logger.Info($"[TimesheetRecovery] {AuditEvent} {parts[0]} {parts[1]} +{kv.Value.ToString("F2", CultureInfo.InvariantCulture)} h ({CloudRetryDest})");
            try { audit?.Invoke(parts[0], parts[1], kv.Value, CloudRetryDest); }
            catch (Exception ex) { Logger.Warn($"[TimesheetRecovery] audit failed: {ex.Message}"); }
        }
        double total = report.Values.Sum();
        Logger.Info($"[TimesheetRecovery] {AuditEvent} {CloudRetryDest} status={status} cloudPushed={pushed} cloudRejected={rejected} hours={total.ToString("F2", CultureInfo.InvariantCulture)}");
        // The run stamp uses the wall clock, not the injected clock.
        WriteReportLine(report, $"# pass={CloudRetryDest} status={status} cloudPushed={pushed} cloudRejected={rejected} run={DateTime.Now:s}");

        // Only a clean Done records the one-time flag; anything else retries.
        if (status == "Done")
            setFlagDone("true");
        PublishReports();

        // CSV fields are original-pass work: this pass never touches the CSV.
        return new TimesheetRecoveryResult(status, 0, 0, 0, pushed, rejected, total, report);
    }

    // Day-by-day re-sync report: read-only on the CSV side, non-destructive upsert on the cloud side
    // via FindMissing/UpsertRecoveryRowsAsync. ResyncedOk is true only for a verified-complete
    // day: cloud read ok, unmapped == 0 and the upsert neither rejected nor failed. Never throws to
    // the caller: a failed cloud read is a miss for the day, not a crash.
    public async Task<IReadOnlyList<HeldDayResult>> RunHeldDaysAsync(
        IReadOnlyList<string> days,
        Func<string, List<TimeBlock>> blocksForDate,
        Func<string, double> csvHoursForDate,
        IRecoveryCloud? cloud)
    {
        var results = new List<HeldDayResult>();
        var now = _now();
        // Days are processed and reported in ordinal (chronological) order, whatever order the
        // caller passed.
        foreach (var day in days.OrderBy(d => d, StringComparer.Ordinal))
        {
            double csvHours = 0;
            // A failing CSV lookup reports 0 h for the day but does not stop the cloud check.
            try { csvHours = csvHoursForDate(day); }
            catch (Exception ex) { Logger.Warn($"[TimesheetRecovery] held day CSV hours failed: {ex.Message}"); }

            bool ok = false;
            try
            {
                // With no cloud or no project list, ok stays false and the day is reported as not
                // re-synced.
                if (cloud is not null && cloud.ProjectListReady)
                {
                    var byDate = BuildCandidates(new[] { day }, blocksForDate, now);
                    if (byDate.Count == 0)
                        ok = true; // nothing qualifying on this day: nothing can be missing
                    else
                    {
                        var date = DateTime.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                        var existing = await cloud.GetOwnRowsAsync(date, date);
                        if (existing is not null)
                        {
                            var missing = FindMissing(byDate, existing, cloud, out int unmapped);
                            // The push runs only when something is missing. An empty result stands
                            // in for "nothing rejected, no transient error".
                            var push = missing.Count > 0
                                ? await cloud.UpsertRecoveryRowsAsync(missing)
                                : new RecoveryCloudPushResult(0, 0, false, null);
                            // Unmapped blocks make the day not ok even when every mapped block is
                            // already in the cloud.
                            ok = unmapped == 0 && push.Rejected == 0 && !push.Transient;
                        }
                    }
                }
            }
            catch (Exception ex) { Logger.Warn($"[TimesheetRecovery] held day {day} failed: {ex.Message}"); }

            Logger.Info($"[TimesheetRecovery] held day {day} csv={csvHours.ToString("F2", CultureInfo.InvariantCulture)} h " +
                        $"resynced={(ok ? "yes" : "no")}");
            results.Add(new HeldDayResult(day, csvHours, ok));
        }

        // With no days passed in, no report is written and nothing is published.
        if (results.Count > 0)
        {
            try
            {
                Directory.CreateDirectory(_backupFolder);
                var sb = new StringBuilder();
                sb.AppendLine("date,csv_hours,resynced_ok");
                foreach (var r in results)
                    sb.AppendLine($"{r.Date},{r.CsvHours.ToString("F2", CultureInfo.InvariantCulture)},{(r.ResyncedOk ? "yes" : "no")}");
                sb.AppendLine($"# run={DateTime.Now:s}");
                // The file is appended to, so every run adds its own header, rows and run trailer.
                File.AppendAllText(Path.Combine(_backupFolder, HeldDaysFile), sb.ToString());
            }
            catch (Exception ex) { Logger.Warn($"[TimesheetRecovery] held-days report not written: {ex.Message}"); }
            PublishReports();
        }
        return results;
    }

    // Copies this machine's recovery reports to the shared audit folder, named per day; best-effort.
    internal void PublishReports()
    {
        try
        {
            var shared = PermanentTimesheetAuditExporter.SharedMachineFolder(_user, _machine, _sharedRoot);
            var shareRoot = Path.GetPathRoot(shared);
            // When the share root is absent or unreachable, publishing is silently skipped.
            // Reports stay in the backup folder.
            if (string.IsNullOrEmpty(shareRoot) || !Directory.Exists(shareRoot)) return;
            string day = _now().ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            foreach (var (file, prefix) in new[]
            {
                ("recovery-report.csv", "recovery-report"),
                (CloudMonthsFile, "cloud-months"),
                (HeldDaysFile, "held-days"),
            })
            {
                var src = Path.Combine(_backupFolder, file);
                if (!File.Exists(src)) continue;
                Directory.CreateDirectory(shared);
                // The name carries only the day, so later runs on the same day replace that day's
                // copy.
                File.Copy(src, Path.Combine(shared, prefix + "-" + day + ".csv"), overwrite: true);
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"[TimesheetRecovery] reports not published to the shared audit folder: {ex.Message}");
        }
    }

    // Appends one trailer line after the project rows of the recovery report.
    private void WriteReportLine(Dictionary<string, double> byMonthProject, string trailer)
    {
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine("month,project,hours_added");
            foreach (var kv in byMonthProject.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                var parts = kv.Key.Split('|');
                sb.AppendLine($"{parts[0]},\"{parts[1].Replace("\"", "\"\"")}\",{kv.Value.ToString("F2", CultureInfo.InvariantCulture)}");
            }
            sb.AppendLine(trailer);
            Directory.CreateDirectory(_backupFolder);
            // The report is appended to. Each run adds a new header block followed by its trailer.
            File.AppendAllText(Path.Combine(_backupFolder, "recovery-report.csv"), sb.ToString());
        }
        catch (Exception ex) { Logger.Warn($"[TimesheetRecovery] report not written: {ex.Message}"); }
    }

    // Fixed lower bound of the cloud verification scan.
    public static readonly DateTime VerifyFloor = new(2025, 1, 1);

    // Cloud verification & reconciliation: per month, compare the cloud's own-row count and total
    // booked hours against the local activity DB and flag any month where the cloud is short
    // (<90% of the larger of DB and CSV hours, when the DB has hours). Report-only: verification
    // never writes and never changes recovery status or the done flag. A cloud read failure (or no
    // cloud) is logged and skipped for this run. Never throws to the caller.
    private async Task VerifyCloudMonthsAsync(IEnumerable<string> datesWithBlocks,
        Func<string, List<TimeBlock>> blocksForDate, IRecoveryCloud? cloud, DateTime now,
        Action<string, string, double, string>? cloudMonthsAudit)
    {
        try
        {
            if (cloud is null)
            {
                Logger.Info("[TimesheetRecovery] cloud verification skipped: no cloud");
                return;
            }
            // Scan from the fixed floor (or an earlier qualifying date) up to today.
            var dbHours = new Dictionary<string, double>(StringComparer.Ordinal); // yyyy-MM -> booked hours in DB
            // The scan starts at the floor but extends earlier when the DB has older dates, so
            // those months also get a cloud figure.
            var earliest = VerifyFloor;
            foreach (var d in datesWithBlocks.ToList())
            {
                if (!DateTime.TryParseExact(d, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var dayDate)) continue;
                if (dayDate.Date < earliest) earliest = dayDate.Date;
                // The same meeting cover is used as the month grid, so the DB hours match what the
                // user sees.
                foreach (var b in MeetingCover.Apply(blocksForDate(d), now))
                {
                    // Idle blocks, blocks without a timesheet project and blocks still running are
                    // left out of the DB total.
                    if (b.IsIdle || !TimeBlockPolicy.HasTimesheetProject(b) || !TimeBlockPolicy.IsClosed(b, now)) continue;
                    if (b.EndTime <= b.StartTime) continue; // defensive: never accumulate a negative span
                    string m = d[..7];
                    dbHours[m] = dbHours.GetValueOrDefault(m) + (b.EndTime - b.StartTime).TotalHours;
                }
            }

            // A single cloud read covers the whole span up to today, including the recent window
            // that the recovery never copies.
            var cloudRows = await cloud.GetOwnRowsAsync(earliest, now.Date);
            if (cloudRows is null)
            {
                Logger.Warn("[TimesheetRecovery] cloud verification skipped: cloud read failed");
                return;
            }
            var cloudHours = new Dictionary<string, double>(StringComparer.Ordinal);
            var cloudCount = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var r in cloudRows)
            {
                // Rows without a yyyy-MM prefix cannot be placed in a month and are skipped.
                if (string.IsNullOrEmpty(r.Date) || r.Date.Length < 7) continue;
                string m = r.Date[..7];
                cloudCount[m] = cloudCount.GetValueOrDefault(m) + 1;
                // Rows whose times do not parse, or whose end is not after the start, still count
                // as rows but add no hours.
                if (TimeSpan.TryParse(r.Start, CultureInfo.InvariantCulture, out var cs)
                    && TimeSpan.TryParse(r.End, CultureInfo.InvariantCulture, out var ce) && ce > cs)
                    cloudHours[m] = cloudHours.GetValueOrDefault(m) + (ce - cs).TotalHours;
            }
            var csvHours = _sync.ReadOwnCsvHoursByMonth(); // reference column only, never the flag input

            // Every month seen in any source is listed, so a month present only in the CSV or only
            // in the cloud still appears.
            var months = cloudHours.Keys.Concat(cloudCount.Keys).Concat(dbHours.Keys).Concat(csvHours.Keys)
                .Distinct(StringComparer.Ordinal).OrderBy(m => m, StringComparer.Ordinal).ToList();
            var checks = new List<MonthCheck>();
            foreach (var m in months)
            {
                double ch = cloudHours.GetValueOrDefault(m);
                double dh = dbHours.GetValueOrDefault(m);
                double csvh = csvHours.GetValueOrDefault(m);
                // A month is SHORT only when the DB has hours and the cloud holds less than 90% of
                // the larger of DB and CSV hours. For example, DB 10 h, CSV 12 h and cloud 10 h
                // gives 10 < 10.8, so it is SHORT. With DB 0 h a month is never flagged, whatever
                // the CSV holds.
                bool shortFlag = dh > 0 && ch < 0.9 * Math.Max(dh, csvh);
                checks.Add(new MonthCheck(m, ch, cloudCount.GetValueOrDefault(m), dh, csvh, shortFlag));
            }

            // Human-readable report + log line per month, INVARIANT-culture numbers (the CSV files
            // stay openable under any Excel locale; same rule as recovery-report.csv).
            var sb = new StringBuilder();
            sb.AppendLine("month,cloud_hours,cloud_rows,db_booked_hours,csv_hours,flag");
            foreach (var c in checks)
            {
                sb.AppendLine($"{c.Month},{FormatHours(c.CloudHours)},{c.CloudRows},{FormatHours(c.DbHours)},{FormatHours(c.CsvHours)}," +
                    $"{(c.Short ? "SHORT" : "ok")}");
                Logger.Info($"[TimesheetRecovery] {CloudMonthsAuditEvent} {c.Month} cloud={FormatHours(c.CloudHours)} h rows={c.CloudRows} " +
                    $"db={FormatHours(c.DbHours)} h csv={FormatHours(c.CsvHours)} h {(c.Short ? "SHORT" : "ok")}");
            }
            sb.AppendLine($"# run={DateTime.Now:s} from={earliest:yyyy-MM-dd} to={now.Date:yyyy-MM-dd}");
            try
            {
                Directory.CreateDirectory(_backupFolder);
                File.AppendAllText(Path.Combine(_backupFolder, CloudMonthsFile), sb.ToString());
            }
            catch (Exception ex) { Logger.Warn($"[TimesheetRecovery] cloud-months report not written: {ex.Message}"); }

            if (cloudMonthsAudit is not null && checks.Count > 0)
            {
                // One summary row in the shared audit CSV per run.
                var pairs = string.Join(" ", checks.Select(c => $"{c.Month}={FormatHours(c.CloudHours)}h/{c.CloudRows}rows{(c.Short ? "(SHORT)" : "")}"));
                // Log-only failure: the audit callback must not break verification.
                try { cloudMonthsAudit("all", CloudMonthsAuditEvent, checks.Sum(c => c.CloudHours), pairs); }
                catch (Exception ex) { Logger.Warn($"[TimesheetRecovery] cloud-months audit failed: {ex.Message}"); }
            }
        }
        catch (Exception ex) { Logger.Warn($"[TimesheetRecovery] cloud verification failed, skipped: {ex.Message}"); }
    }

    // Invariant two-decimal hours for reports and log lines.
    internal static string FormatHours(double v) => v.ToString("F2", CultureInfo.InvariantCulture);
    // One verified month for the human-readable cloud-months report.
    internal sealed record MonthCheck(string Month, double CloudHours, int CloudRows, double DbHours, double CsvHours, bool Short);

    // Qualifying, not-running, local blocks per candidate date, deduplicated
    // (identical start|end|project|lane on one day counts once).
    private static Dictionary<string, List<TimeBlock>> BuildCandidates(
        IEnumerable<string> dates, Func<string, List<TimeBlock>> blocksForDate, DateTime now)
    {
        // The dictionary is sorted while being built, but the returned copy is a plain Dictionary,
        // so callers sort again where order matters.
        var byDate = new SortedDictionary<string, List<TimeBlock>>(StringComparer.Ordinal);
        foreach (var d in dates)
        {
            if (!DateTime.TryParseExact(d, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var dayDate)) continue;

            // Running blocks and blocks not ready for the official timesheet are excluded, so a
            // live timer is never copied.
            var qualifying = MeetingCover.Apply(blocksForDate(d), now)
                .Where(b => !b.IsIdle && TimeBlockPolicy.IsReadyForOfficialTimesheet(b, now));

            static string LaneOf(TimeBlock b) => TimeBlockPolicy.EffectiveLane(b);
            // Duplicates collapse on exact start and end, case-insensitive trimmed project, and
            // effective lane. The first of each group is kept.
            var unique = qualifying
                .GroupBy(b => (b.StartTime, b.EndTime, Project: (b.ProjectName ?? "").Trim().ToLowerInvariant(),
                               Lane: LaneOf(b)))
                .Select(g => g.First())
                .ToList();
            // Days with no qualifying block get no entry, so byDate.Count == 0 means there is
            // nothing to do.
            if (unique.Count > 0) byDate[d] = unique;
        }
        return new Dictionary<string, List<TimeBlock>>(byDate, StringComparer.Ordinal);
    }

    // Candidates the cloud does not have yet (mapping + non-destructive CloudHas check): DB -> cloud
    // only. Blocks without a cloud project are surfaced as an out count. Shared by the cloud-retry
    // pass and the held-days sweep.
    private static List<TimeBlock> FindMissing(
        IReadOnlyDictionary<string, List<TimeBlock>> byDate,
        IReadOnlyList<RecoveryCloudRow> existing,
        IRecoveryCloud cloud,
        out int rejected)
    {
        rejected = 0;
        // Cloud rows are grouped by their date string, which must match the yyyy-MM-dd candidate
        // keys exactly.
        var byCloudDate = existing.GroupBy(r => r.Date)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        var missing = new List<TimeBlock>();
        // Ordinal day order makes the missing list, and so the upsert order, chronological.
        foreach (var kv in byDate.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            byCloudDate.TryGetValue(kv.Key, out var dayRows);
            foreach (var b in kv.Value)
            {
                var cloudProject = cloud.CloudProjectKey(b.ProjectName ?? "");
                if (cloudProject is null)
                {
                    rejected++; // not a cloud project: never pushed
                    continue;
                }
                if (dayRows is null || !CloudHas(dayRows, cloudProject, b))
                    missing.Add(b);
            }
        }
        return missing;
    }

    /// <summary>
    /// Times are truncated to minutes, so blocks differing only in seconds share a key.
    /// Meeting-lane blocks get a suffix so they stay apart from the same span in another lane.
    /// </summary>
    private static string Key(TimeBlock b) =>
        b.Date + "|" + b.StartTime.ToString("HH:mm") + "|" + b.EndTime.ToString("HH:mm") + "|" +
        (b.ProjectName ?? "").Trim().ToLowerInvariant()
        + (TimeBlockLane.IsMeeting(TimeBlockPolicy.EffectiveLane(b)) ? "|meeting" : "");

    internal static bool CloudHas(List<RecoveryCloudRow> rows, string projectKey, TimeBlock b)
    {
        var start = b.StartTime.ToString("HH:mm");
        var end = b.EndTime.ToString("HH:mm");
        // The lane is compared through the shared rule, so a block moved between equivalent lanes
        // still matches its cloud row.
        var lane = TimeBlockPolicy.EffectiveLane(b);
        foreach (var r in rows)
        {
            // Comparisons stay on the cloud project key and the shared meeting-lane rule, so a
            // local-name difference does not make a row look missing forever and a lane move does
            // not create a second row. An exact or overlapping span counts as present.
            if (!string.Equals(r.ProjectId, projectKey, StringComparison.OrdinalIgnoreCase)) continue;
            if (!TimeBlockLane.Same(r.Lane, lane)) continue;
            // Exact match on the "HH:mm" strings; this covers rows whose span text matches even
            // when it would not parse.
            if (r.Start == start && r.End == end) return true;
            // Any overlap counts as present, so a re-pushed span that was edited in the cloud is
            // not added twice. Spans that only touch do not overlap: cloud 09:00-10:00 against
            // block 10:00-11:00 is missing, while against block 09:30-11:00 it is present.
            if (TimeSpan.TryParse(r.Start, out var rs) && TimeSpan.TryParse(r.End, out var re)
                && rs < b.EndTime.TimeOfDay && re > b.StartTime.TimeOfDay) return true;
        }
        return false;
    }

    private void WriteReport(Dictionary<string, double> byMonthProject, string status,
        TimesheetSync.CsvAddResult csv, int cloudOnly, int pushed, int rejected)
    {
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine("month,project,hours_added");
            foreach (var kv in byMonthProject.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                var parts = kv.Key.Split('|');
                sb.AppendLine($"{parts[0]},\"{parts[1].Replace("\"", "\"\"")}\",{kv.Value.ToString("F2", CultureInfo.InvariantCulture)}");
            }
            sb.AppendLine($"# status={status} csvRows={csv.Added.Count} cloudOnlyRows={cloudOnly} cloudPushed={pushed} cloudRejected={rejected} run={DateTime.Now:s}");
            File.AppendAllText(Path.Combine(_backupFolder, "recovery-report.csv"), sb.ToString());
        }
        catch (Exception ex) { Logger.Warn($"[TimesheetRecovery] report not written: {ex.Message}"); }
    }

    // One day of the held-days survey: the day's CSV hours next to whether the cloud was found
    // complete for that day. Report-only — never touches the flags.
    public sealed record HeldDayResult(string Date, double CsvHours, bool ResyncedOk);
}
