using System.Globalization;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Modules.TimeTracker.Services;

namespace Syderio.Services;

/// <summary>
/// One commit point that hands days back to the timesheet. Two triggers, one pipeline:
/// the startup short-day check and the one-off Unallocated backfill.
/// It re-sends the authoritative local blocks. An unreachable cloud is "unknown", never "short".
/// </summary>
public sealed class TimesheetResend
{
    /// <summary>Earliest date the once-only Unallocated backfill reaches back to.</summary>
    public static readonly DateTime BackfillFrom = new(2026, 3, 1);

    public const string BackfillDoneSettingKey = "UnallocatedBackfill_20261009_Done";

    /// <summary>File name prefix of the startup cloud-excess report — past days where cloud
    /// booked time exceeds the DB. One file per day of writing.</summary>
    public const string CloudExcessFile = "cloud-excess";

    private readonly TimesheetSync _sync;
    private readonly Func<DateTime> _now;
    private readonly string? _sharedRoot;
    private readonly HashSet<string> _requeued = new(StringComparer.Ordinal);

    public TimesheetResend(TimesheetSync sync, Func<DateTime>? now = null, string? sharedRoot = null)
    {
        _sync = sync;
        // Tests can pass a fixed clock; the default uses local time, so "today" follows the
        // machine's time zone.
        _now = now ?? (() => DateTime.Now);
        _sharedRoot = sharedRoot ?? (Logger.IsTestHost(System.Diagnostics.Process.GetCurrentProcess().ProcessName)
            ? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "syderio-test-audit")
            : null);
    }

    /// <summary>Dates the startup short-day check handed back this start — the calendar's
    /// "updating…" wait applies only to these, never to the backfill day.</summary>
    public IReadOnlyCollection<string> RequeuedThisStart => _requeued;

    /// <summary>
    /// Short-day check for past days: a day inside the floor whose local non-idle work is
    /// more than a minute short of what THIS machine booked in the cloud. Rows belonging
    /// to phones or another machine are left out of the comparison.
    /// </summary>
    public async Task<IReadOnlyList<string>> RunShortDaysAsync(
        IEnumerable<string> datesWithBlocks, Func<string, List<TimeBlock>> blocksForDate, IRecoveryCloud cloud)
    {
        var requeued = new List<string>();
        try
        {
            // Without a ready project list, CloudProjectKey cannot map local projects, so every
            // day would look short.
            if (cloud == null || !cloud.ProjectListReady) return requeued;
            var now = _now();
            var today = now.Date;
            var csvByDate = _sync.ReadOwnCsvBlocksByDate();
            // A null result means the read failed, which is treated as unknown; an empty list is a
            // real answer and can still produce short days.
            var cloudRows = await cloud.GetOwnRowsAsync(TimesheetRecovery.VerifyFloor, today).ConfigureAwait(false);
            if (cloudRows == null)
            {
                Logger.Warn("[TimesheetResend] cloud read failed, short-day check skipped");
                return requeued;
            }
            // Rows with a blank machine name still pass, since IsThisMachine treats them as
            // belonging to this computer.
            cloudRows = cloudRows.Where(r => !r.IsPhone && IsThisMachine(r.Machine)).ToList();
            var cloudByDay = cloudRows
                .GroupBy(r => r.Date)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

            foreach (var day in csvByDate.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                if (!DateTime.TryParseExact(day.Key, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var d) || d.Date >= today
                        || d.Date < TimesheetRecovery.VerifyFloor) continue;
                cloudByDay.TryGetValue(day.Key, out var cr);
                // A day with no cloud rows for this machine counts every allocated local minute as
                // uncovered; one minute of slack absorbs rounding from truncating times to whole
                // minutes.
                if (UncoveredMinutes(day.Value, cr ?? new(), cloud) <= 1) continue;
                // The resend uses the full block source for the day, not the CSV rows that were
                // compared, so the upload reflects the current local state.
                var blocks = blocksForDate(day.Key).Where(b => !b.IsIdle).ToList();
                if (_sync.ResendPastDay(day.Key, blocks))
                {
                    requeued.Add(day.Key);
                    // Recorded on the instance so that a later backfill in the same start does not
                    // resend the same day.
                    _requeued.Add(day.Key);
                }
            }
            Logger.Info($"[TimesheetResend] short days re-queued: {requeued.Count} ({string.Join(", ", requeued)})");
            // This runs only after a successful cloud read, so the report never treats a failed
            // read as "no cloud time".
            WriteCloudExcess(cloudRows, datesWithBlocks, blocksForDate, now);
        }
        catch (Exception ex)
        {
            Logger.Warn("[TimesheetResend] short-day resend failed: " + ex.Message);
        }
        return requeued;
    }

    /// <summary>Minutes of this machine's local non-idle, allocated blocks that no cloud row
    /// covers, exact-matched on (project, lane).</summary>
    private int UncoveredMinutes(List<TimeBlock> csv, List<RecoveryCloudRow> cloudRows, IRecoveryCloud cloud)
    {
        var byExact = csv.Where(b => !b.IsIdle && !TimeBlockPolicy.IsUnallocatedProjectName(b.ProjectName))
            .Select(b => (b, k: cloud.CloudProjectKey(b.ProjectName ?? "")))
            .Where(x => x.k != null)
            .GroupBy(x => (x.k!.ToLowerInvariant(), TimeBlockPolicy.EffectiveLane(x.b)));
        var missing = 0;
        foreach (var g in byExact)
        {
            var local = Merge(g.Select(x => (s: (int)x.b.StartTime.TimeOfDay.TotalMinutes,
                e: (int)x.b.EndTime.TimeOfDay.TotalMinutes)));
            var remote = Merge(cloudRows
                .Where(r => string.Equals(r.ProjectId, g.Key.Item1, StringComparison.OrdinalIgnoreCase)
                    && Syderio.Models.TimeBlockLane.Same(r.Lane, g.Key.Item2))
                .Select(CloudInterval)
                .Where(i => i.e > i.s));
            // Remote intervals are merged first so that cloud rows overlapping each other are not
            // counted twice against the same local minute; worked example: local 09:00–10:00 and
            // remote 09:30–11:00 give 60 − 30 = 30 missing minutes.
            missing += Length(local) - Overlap(local, remote);
        }
        return missing;
    }

    private static (int s, int e) CloudInterval(RecoveryCloudRow r)
    {
        if (!TimeSpan.TryParse(r.Start, CultureInfo.InvariantCulture, out var s)
            || !TimeSpan.TryParse(r.End, CultureInfo.InvariantCulture, out var e)) return (0, 0);
        var ie = (int)e.TotalMinutes;
        // Rows that fail to parse become (0, 0) and are dropped by the e > s filters downstream.
        if (ie == 0) ie = 1440; // 00:00 end is a day end (sync DayEnd rule), not a zero-length stub
        return ((int)s.TotalMinutes, ie);
    }

    private static List<(int s, int e)> Merge(IEnumerable<(int s, int e)> intervals)
    {
        var merged = new List<(int s, int e)>();
        // Intervals with e <= s are dropped; touching intervals (end equal to the next start) are
        // joined into one.
        foreach (var i in intervals.Where(i => i.e > i.s).OrderBy(i => i.s))
        {
            if (merged.Count > 0 && i.s <= merged[merged.Count - 1].e)
                merged[merged.Count - 1] = (merged[merged.Count - 1].s, Math.Max(merged[merged.Count - 1].e, i.e));
            else merged.Add(i);
        }
        return merged;
    }

    private static int Length(List<(int s, int e)> merged) => merged.Sum(i => i.e - i.s);

    private static int Overlap(List<(int s, int e)> a, List<(int s, int e)> b)
    {
        var sum = 0;
        // Both lists are already merged, so each minute of a is matched by at most one interval of
        // b and the pairwise sum cannot exceed the length of a.
        foreach (var x in a) foreach (var y in b)
                sum += Math.Max(0, Math.Min(x.e, y.e) - Math.Max(x.s, y.s));
        return sum;
    }

    /// <summary>Past days with non-idle local blocks where the cloud rows, counted once per
    /// (start, end, project) within each lane, book more minutes than the DB. Written to
    /// shared/&lt;user&gt;/cloud-excess-YYYYMMDD.csv; the file is append-only — a run adds
    /// only days whose day row is not already there.</summary>
    private void WriteCloudExcess(IReadOnlyList<RecoveryCloudRow> rows, IEnumerable<string> datesWithBlocks,
        Func<string, List<TimeBlock>> blocksForDate, DateTime now)
    {
        string H(int minutes) => (minutes / 60.0).ToString("F2", CultureInfo.InvariantCulture);
        // Quote any cell carrying a separator or quote, so the columns stay aligned.
        string Csv(string cy) => cy.Contains(',') || cy.Contains('"') ? "\"" + cy.Replace("\"", "\"\"") + "\"" : cy;
        try
        {
            var localDates = new HashSet<string>(datesWithBlocks, StringComparer.Ordinal);
            var report = new List<(string date, List<string> lines)>();
            foreach (var day in rows.GroupBy(r => r.Date).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                // Days with no local blocks, and today or later, are left out.
                if (!localDates.Contains(day.Key)
                    || String.CompareOrdinal(day.Key, now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) >= 0)
                    continue;
                var blocks = blocksForDate(day.Key).Where(b => IsThisMachine(b.Machine)).ToList();
                // Only days holding non-idle local work are compared.
                if (!blocks.Any(b => !b.IsIdle)) continue;
                var dbH = _sync.BookedMinutesByLane(blocks, now, true).Values.Sum();
                var holeOffset = 0;
                var duplicate = 0;
                var overlap = 0;
                foreach (var lane in day.GroupBy(r => Syderio.Models.TimeBlockLane.Normalize(r.Lane)))
                {
                    var excess = new List<(int s, int e)>();
                    foreach (var g in lane.Where(r => CloudInterval(r).e > CloudInterval(r).s)
                        .GroupBy(r => (r.Start, r.End, r.ProjectId.ToLowerInvariant())))
                    {
                        var iv = CloudInterval(g.First());
                        excess.Add(iv);
                        // Identical (start, end, project) rows within a lane are counted once;
                        // each copy adds its length to duplicate, e.g. three rows of 60 minutes
                        // add 120.
                        duplicate += (g.Count() - 1) * (iv.e - iv.s);
                    }
                    var extraMinutes = excess.Sum(i => i.e - i.s);
                    holeOffset += extraMinutes;
                    // Overlap is the time counted more than once by distinct intervals in the same
                    // lane, e.g. 09:00–10:00 and 09:30–10:30 give 120 − 90 = 30.
                    overlap += extraMinutes - Length(Merge(excess));
                }
                // Only days where the deduplicated cloud time exceeds the DB booking are reported.
                if (holeOffset <= dbH) continue;
                var lines = new List<string>
                {
                    string.Join(",", (string?)day.Key, H(holeOffset), H(dbH), H(duplicate), H(overlap),
                        "day", "", "", "", "", ""),
                };
                foreach (var b in blocks.OrderBy(b => b.StartTime))
                {
                    lines.Add(string.Join(",", (string?)day.Key, "", "", "", "", "block",
                        b.StartTime.ToString("HH:mm"), b.EndTime.ToString("HH:mm"),
                        TimeBlockPolicy.EffectiveLane(b), Csv(b.ProjectName ?? ""), BlockState(b)));
                }
                report.Add((day.Key, lines));
            }
            if (report.Count == 0) return;
            var dir = PermanentTimesheetAuditExporter.SharedMachineFolder(_sync.UserName, _sync.MachineName(), _sharedRoot);
            var drive = System.IO.Path.GetPathRoot(dir) ?? "";
            // A missing drive root, such as an unmounted share, skips the report quietly instead
            // of creating folders elsewhere.
            if (drive.Length == 0 || !System.IO.Directory.Exists(drive)) return;
            System.IO.Directory.CreateDirectory(dir);
            var path = System.IO.Path.Combine(dir, $"{CloudExcessFile}-{now:yyyyMMdd}.csv");
            var existing = System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : "";
            var sb = new System.Text.StringBuilder();
            // The header is written only into a new or empty file, so appended runs do not repeat
            // it.
            if (existing.Length == 0)
                sb.AppendLine("date,cloud_h,db_h,duplicate_h,overlap_h,kind,start,end,lane,project,state");
            var added = 0;
            foreach (var (date, lines) in report)
            {
                // A date counts as already reported only when the file holds its day row.
                if (existing.Contains("\n" + date + ",", StringComparison.Ordinal)
                    && existing.Contains(",day,", StringComparison.Ordinal)
                    && existing.Split('\n').Any(l => l.StartsWith(date + ",", StringComparison.Ordinal) && l.Contains(",day,", StringComparison.Ordinal)))
                    continue;
                foreach (var l in lines) sb.AppendLine(l);
                added++;
            }
            if (added == 0) return;
            // A day row and its block rows are appended together, so a day's block rows never
            // appear without its day row.
            System.IO.File.AppendAllText(path, sb.ToString());
            Logger.Info($"[TimesheetResend] cloud excess: {added} day(s) written to {System.IO.Path.GetFileName(path)}");
        }
        catch (Exception ex)
        {
            Logger.Warn("[TimesheetResend] cloud-excess report not written: " + ex.Message);
        }
    }

    /// <summary>True when the device name names this computer, or gives no
    /// attribution (older rows).</summary>
    private bool IsThisMachine(string machine)
    {
        // Rows without attribution come from older versions and are counted as this machine's.
        if (string.IsNullOrWhiteSpace(machine)) return true;
        var mine = _sync.MachineName();
        return string.Equals(machine.Trim(), mine, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>State label of a block in the cloud-excess report.</summary>
    private static string BlockState(Models.TimeBlock b)
    {
        if (b.IsIdle) return "idle";
        if (!TimeBlockPolicy.HasTimesheetProject(b)) return "red";
        return TimeBlockPolicy.IsUserTimesheetDecision(b) ? "confirmed" : "unconfirmed";
    }

    /// <summary>
    /// Startup Unallocated backfill, idempotent in two ways: it runs once (the flag
    /// settles the promise, not the action), and it never re-sends a day that already
    /// owns a queued upload. It touches nothing but the queue — no block state changes.
    /// </summary>
    public IReadOnlyList<string> RunUnallocatedBackfill(
        IEnumerable<string> datesWithBlocks,
        Func<string, List<TimeBlock>> blocksForDate,
        Func<string?> getFlag,
        Action<string> setFlagDone,
        Func<IEnumerable<string>> queuedDates)
    {
        var requeued = new List<string>();
        try
        {
            var now = _now();
            var today = now.Date;
            if (!TimeBlockPolicy.UnallocatedCloudOpen(today)) return requeued;
            // Once the flag is set the backfill never runs again, even if new unallocated days
            // appear later.
            if (string.Equals(getFlag(), "true", StringComparison.OrdinalIgnoreCase)) return requeued;

            // Without a cloud mirror the backfill cannot be settled; keep the flag unset
            // and backfill on a later start.
            if (!_sync.HasCloudMirror)
            {
                Logger.Info("[TimesheetResend] Unallocated backfill kept for the next start: no cloud mirror yet");
                return requeued;
            }

            var days = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var raw in datesWithBlocks)
            {
                if (!InRange(raw, today)) continue;
                // Meeting cover is applied first, so blocks filled in by a meeting do not count as
                // unallocated.
                var covered = MeetingCover.Apply(blocksForDate(raw), now);
                if (covered.Any(b => TimeBlockPolicy.IsUnallocatedForTimesheet(b, now))) days.Add(raw);
            }
            // A day whose every block was deleted or rewritten but whose CSV survives is
            // invisible to the block sources above.
            foreach (var kv in _sync.ReadOwnCsvBlocksByDate())
            {
                if (!InRange(kv.Key, today)) continue;
                if (kv.Value.Any(b => TimeBlockPolicy.IsUnallocatedProjectName(b.ProjectName))) days.Add(kv.Key);
            }

            var queued = new HashSet<string>(queuedDates(), StringComparer.Ordinal);
            var allDelivered = true;
            foreach (var raw in days)
            {
                // A day that already has a queued upload, or that the short-day check resent
                // during this start, is skipped but does not block the flag.
                if (queued.Contains(raw) || _requeued.Contains(raw)) continue;
                // A refusal from ResendPastDay keeps the once-only flag unset so the backfill
                // retries on the next start rather than settling a day that nothing delivered.
                var delivered = _sync.ResendPastDay(raw,
                    blocksForDate(raw).Where(b => !b.IsIdle).ToList());
                if (delivered) requeued.Add(raw);
                else allDelivered = false;
            }
            Logger.Info($"[TimesheetResend] Unallocated backfill: {requeued.Count} day(s) handed over ({string.Join(", ", requeued)})");
            // The flag is set only if every attempted day was delivered; a single refusal leaves
            // it unset, and the whole backfill runs again on the next start.
            if (allDelivered) setFlagDone("true");
        }
        catch (Exception ex)
        {
            Logger.Warn("[TimesheetResend] Unallocated backfill failed: " + ex.Message);
        }
        return requeued;
    }

    private static bool InRange(string date, DateTime today) =>
        DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) && d.Date >= BackfillFrom && d.Date < today;
}
