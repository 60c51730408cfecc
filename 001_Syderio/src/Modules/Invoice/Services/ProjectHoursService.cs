/*
 * Totals hours per project and employee from cloud timesheet entries, local timesheet files and
 * historic hours. LoadAsync reads the cloud first, where CollapseCloudRows drops exact repeats and
 * moves minutes already covered by earlier rows into overlap hours. It records every person-day
 * the cloud returned, so ReadLocal, run on a worker thread, skips local entries for those days.
 * Historic hours are then added, and every amount passes through Add into case-insensitive keys. A
 * failing source is logged and flagged on the result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Syderio.Helpers;
using Syderio.Modules.TimeTracker.Services;
using Syderio.Services;

namespace Syderio.Modules.Invoice.Services
{
    /// <summary>
    /// Returned by LoadAsync; Note and the completeness flags tell callers which sources actually
    /// contributed.
    /// </summary>
    public sealed class ProjectHoursResult
    {
        /// <summary>
        /// Keys are trimmed by Add and compared ignoring case, so "Alpha"/"Ann" and "alpha "/"ann"
        /// share one total.
        /// </summary>
        public Dictionary<(string Project, string Employee), double> Hours { get; } =
            new Dictionary<(string, string), double>(ProjectEmployeeKeyComparer.Instance);

        public Dictionary<(string Project, string Employee), double> OverlapHours { get; } =
            new Dictionary<(string, string), double>(ProjectEmployeeKeyComparer.Instance);

        public bool CloudAvailable { get; init; }
        public string Note { get; init; }
        public bool LocalReadFailed { get; internal set; }

        /// <summary>
        /// False when the cloud read was skipped or failed, or when local or historic reading
        /// threw; without a TimesheetSync only the cloud side can make it false.
        /// </summary>
        public bool IsComplete => CloudAvailable && !LocalReadFailed;

        /// <summary>
        /// Summed from each dropped row's clock interval, (End - Start) / 60, not from its recorded
        /// Hours.
        /// </summary>
        public double DuplicateHours { get; internal set; }

        public string OverlapNote
        {
            get
            {
                if (OverlapHours.Count == 0) return null;
                // Lists the six largest overlaps; with eight pairs, six are shown and "; ..." is
                // appended, while the total still covers all eight.
                var parts = OverlapHours
                    .OrderByDescending(kv => kv.Value).Take(6)
                    .Select(kv => $"{kv.Key.Employee} / {kv.Key.Project} {kv.Value:0.##} h")
                    .ToList();
                var overlapSum = OverlapHours.Values.Sum();
                return $"Overlapping time in the cloud, not added to the hours ({overlapSum:0.##} h): " + string.Join("; ", parts)
                    + (OverlapHours.Count > 6 ? "; ..." : "") + ".";
            }
        }

        /// <summary>
        /// Project matching ignores case, and since Hours holds one key per project and employee,
        /// each employee appears at most once.
        /// </summary>
        public Dictionary<string, double> ForProject(string projectName)
        {
            var d = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in Hours)
                if (string.Equals(kv.Key.Project, projectName, StringComparison.OrdinalIgnoreCase))
                    d[kv.Key.Employee] = kv.Value;
            return d;
        }
    }

    internal sealed class ProjectEmployeeKeyComparer : IEqualityComparer<(string Project, string Employee)>
    {
        public static readonly ProjectEmployeeKeyComparer Instance = new();

        public bool Equals((string Project, string Employee) x, (string Project, string Employee) y) =>
            string.Equals(x.Project, y.Project, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.Employee, y.Employee, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Null parts hash like empty strings, which keeps the hash consistent with the
        /// case-insensitive Equals above.
        /// </summary>
        public int GetHashCode((string Project, string Employee) obj) =>
            HashCode.Combine(
                StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Project ?? ""),
                StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Employee ?? ""));
    }

    public sealed class ProjectHoursService
    {
        public const string CloudMissingNote = "Cloud timesheets could not be read (offline or not signed in). Showing local timesheet files only, so months stored in the cloud may be missing.";

        private readonly Func<DateTime, DateTime, Task<List<TimesheetEntry>>> _cloudFetch;
        private readonly TimesheetSync _sync;

        public ProjectHoursService(Func<DateTime, DateTime, Task<List<TimesheetEntry>>> cloudFetch, TimesheetSync sync)
        {
            _cloudFetch = cloudFetch;
            _sync = sync;
        }

        // Reads the cloud through the app's timesheet cloud reader when there is one;
        // without it only local files are used.
        public static ProjectHoursService FromApp(TimesheetSync sync)
        {
            // If the current application is not App or has no cloud reader, the fetch delegate is
            // null and LoadAsync uses local sources only.
            var tt = (Application.Current as App)?.TimesheetCloud;
            return new ProjectHoursService(
                tt != null ? (f, t) => tt.GetTimeEntriesAsync(f, t) : (Func<DateTime, DateTime, Task<List<TimesheetEntry>>>?)null,
                sync);
        }

        /// <summary>
        /// Uses a fixed early start date, so historic rows dated before it are left out by the
        /// AsOfDate check.
        /// </summary>
        public Task<ProjectHoursResult> LoadAllTimeAsync() =>
            LoadAsync(new DateTime(2000, 1, 1), DateTime.Today);

        public async Task<ProjectHoursResult> LoadAsync(DateTime from, DateTime to)
        {
            List<TimesheetEntry>? cloud = null;
            if (_cloudFetch != null)
            {
                // A thrown fetch is treated exactly like having no cloud reader: CloudAvailable
                // becomes false and CloudMissingNote is set.
                try { cloud = await _cloudFetch(from, to).ConfigureAwait(false); }
                catch (Exception ex) { Logger.Warn("[ProjectHours] cloud read failed: " + ex.Message); cloud = null; }
            }

            var result = new ProjectHoursResult { CloudAvailable = cloud != null, Note = cloud != null ? null : CloudMissingNote };
            // Filled from every cloud row with an employee, even rows later skipped for a missing
            // project, a non-project name or an unreadable interval, so local entries for that
            // person-day are still ignored.
            var cloudDays = new HashSet<(string Person, DateTime Day)>(DayKeyComparer.Instance);
            if (cloud != null)
            {
                foreach (var e in cloud)
                    if (!string.IsNullOrWhiteSpace(e.Employee))
                        cloudDays.Add((e.Employee, e.Date.Date));
                // Duplicates are already removed here; the third value is the share of the row's
                // hours that overlapped earlier rows.
                foreach (var (e, h, overlap) in CollapseCloudRows(cloud, result))
                {
                    if (string.IsNullOrWhiteSpace(e.Employee) || string.IsNullOrWhiteSpace(e.Project)) continue;
                    if (TimeBlockPolicy.IsNonProjectTimesheetName(e.Project)) continue;
                    if (h > 0) Add(result.Hours, e.Project, e.Employee, h);
                    if (overlap > 0) Add(result.OverlapHours, e.Project, e.Employee, overlap);
                }
            }

            // Local timesheet files (skipped on days the cloud already holds) and historic hours.
            if (_sync != null)
            {
                // One exception anywhere in the local or historic read sets LocalReadFailed, but
                // hours added before it stay in the result.
                try
                {
                    // Local keys use the person folder name as the employee, matched against cloud
                    // employees through DayKeyComparer.
                    var local = await Task.Run(() => ReadLocal(_sync, from, to, cloudDays)).ConfigureAwait(false);
                    foreach (var (project, person, hrs) in local) Add(result.Hours, project, person, hrs);

                    foreach (var hist in _sync.LoadHistoricHours())
                    {
                        // Historic hours count only when the requested start is on or before
                        // AsOfDate; the end date and cloud days are not checked for them.
                        if (from > hist.AsOfDate) continue;
                        if (string.IsNullOrWhiteSpace(hist.Project) || string.IsNullOrWhiteSpace(hist.Employee)) continue;
                        if (TimeBlockPolicy.IsNonProjectTimesheetName(hist.Project)) continue;
                        Add(result.Hours, hist.Project, hist.Employee, hist.Hours);
                    }
                }
                catch (Exception ex) { Logger.Warn("[ProjectHours] local read failed: " + ex.Message); result.LocalReadFailed = true; }
            }

            return result;
        }

        // Per person, day and lane, rows with the same interval and project as an earlier row are
        // dropped as duplicates. For the rest, in chronological order, the minutes already covered
        // by earlier rows move from the counted hours to the overlap hours.
        internal static List<(TimesheetEntry Entry, double CountedHours, double DuplicateHours)> CollapseCloudRows(
            List<TimesheetEntry> cloud, ProjectHoursResult? result = null)
        {
            var output = new List<(TimesheetEntry, double, double)>(cloud.Count);
            var duplicates = new HashSet<TimesheetEntry>(ReferenceEqualityComparer.Instance);
            var split = new Dictionary<TimesheetEntry, (double Counted, double Duplicate)>(ReferenceEqualityComparer.Instance);
            // Rows without an employee or a valid interval never enter a group and pass through
            // with their full hours and zero overlap.
            foreach (var day in cloud.Where(e => !string.IsNullOrWhiteSpace(e.Employee)
                && TryInterval(e, out _, out _))
                .GroupBy(e => (Person: e.Employee!.Trim().ToLowerInvariant(), Day: e.Date.Date,
                               Lane: Syderio.Models.TimeBlockLane.Normalize(e.Lane))))
            {
                var exact = new HashSet<(int Start, int End, string Project)>();
                var covered = new List<(int Start, int End)>();
                foreach (var item in day
                    .Select(e => { TryInterval(e, out int start, out int end); return (Entry: e, Start: start, End: end); })
                    .OrderBy(x => x.Start).ThenBy(x => x.End))
                {
                    var projectKey = (item.Entry.Project ?? "").Trim().ToLowerInvariant();
                    // Same start, end and project (trimmed, ignoring case) as a row already seen
                    // in the group; the sort is stable, so the first of the repeats in the cloud
                    // list is the one kept.
                    if (!exact.Add((item.Start, item.End, projectKey)))
                    {
                        duplicates.Add(item.Entry);
                        if (result != null) result.DuplicateHours += (item.End - item.Start) / 60d;
                        continue;
                    }
                    int length = item.End - item.Start;
                    int overlapMinutes = 0;
                    // Measured against merged intervals, so minutes covered by two earlier rows
                    // are counted only once.
                    foreach (var prior in covered)
                        overlapMinutes += Math.Max(0, Math.Min(prior.End, item.End) - Math.Max(prior.Start, item.Start));
                    covered.Add((item.Start, item.End));
                    covered = MergeIntervals(covered);

                    // Example: 09:00-11:00 came first and this row is 10:00-12:00 with 3 h: length
                    // 120, overlap 60, fraction 0.5, so 1.5 h counted and 1.5 h moved to overlap.
                    // The split scales the recorded Hours, not the clock length.
                    double fraction = length <= 0 ? 1 : (double)(length - overlapMinutes) / length;
                    split[item.Entry] = (item.Entry.Hours * fraction, item.Entry.Hours * (1 - fraction));
                }
            }
            // Output keeps the cloud list's original order, minus the duplicates.
            foreach (var entry in cloud)
            {
                if (duplicates.Contains(entry)) continue;
                output.Add(split.TryGetValue(entry, out var value)
                    ? (entry, value.Counted, value.Duplicate)
                    : (entry, entry.Hours, 0));
            }
            return output;
        }

        private static bool TryInterval(TimesheetEntry entry, out int start, out int end)
        {
            start = end = 0;
            if (!TimeSpan.TryParse(entry.Start, System.Globalization.CultureInfo.InvariantCulture, out var s) ||
                !TimeSpan.TryParse(entry.End, System.Globalization.CultureInfo.InvariantCulture, out var e)) return false;
            start = (int)s.TotalMinutes;
            end = (int)e.TotalMinutes;
            // An end of 00:00 after a later start means midnight, so 22:00-00:00 becomes
            // 1320-1440. Reversed, empty or unparsable intervals return false.
            if (end == 0 && start > 0) end = 1440;
            return end > start;
        }

        private static List<(int Start, int End)> MergeIntervals(List<(int Start, int End)> intervals)
        {
            var merged = new List<(int Start, int End)>();
            foreach (var interval in intervals.OrderBy(i => i.Start))
            {
                // Touching intervals also merge: (540, 600) and (600, 660) become (540, 660).
                if (merged.Count > 0 && interval.Start <= merged[^1].End)
                    merged[^1] = (merged[^1].Start, Math.Max(merged[^1].End, interval.End));
                else merged.Add(interval);
            }
            return merged;
        }

        private static List<(string Project, string Person, double Hours)> ReadLocal(
            TimesheetSync sync, DateTime from, DateTime to, HashSet<(string Person, DateTime Day)> cloudDays)
        {
            var output = new List<(string, string, double)>();
            foreach (var person in sync.GetAllPersonFolders())
                foreach (var e in sync.GetTimeEntries(person, from, to))
                {
                    if (string.IsNullOrWhiteSpace(e.Project)) continue;
                    if (TimeBlockPolicy.IsNonProjectTimesheetName(e.Project)) continue;
                    // Person names are trimmed and compared ignoring case, and only the date part
                    // is compared.
                    if (cloudDays.Contains((person, e.Date.Date))) continue;
                    output.Add((e.Project, person, e.Hours));
                }
            return output;
        }

        /// <summary>
        /// Keys person-days for cloudDays, ignoring case and surrounding spaces in the person name.
        /// </summary>
        private sealed class DayKeyComparer : IEqualityComparer<(string Person, DateTime Day)>
        {
            public static readonly DayKeyComparer Instance = new();
            public bool Equals((string, DateTime) x, (string, DateTime) y) =>
                x.Item2 == y.Item2 && string.Equals(x.Item1?.Trim(), y.Item1?.Trim(), StringComparison.OrdinalIgnoreCase);
            public int GetHashCode((string, DateTime) o) =>
                HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(o.Item1?.Trim() ?? ""), o.Item2);
        }

        // One place both sources add to, so a trailing space cannot split one key into two.
        private static void Add(Dictionary<(string Project, string Employee), double> map, string project, string employee, double hours)
        {
            // Callers pass non-blank names, and trimming here keeps both sources landing on the
            // same key.
            var key = (project.Trim(), employee.Trim());
            map[key] = map.TryGetValue(key, out var existing) ? existing + hours : hours;
        }
    }
}
