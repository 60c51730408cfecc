using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Syderio.Helpers;
using Syderio.Models;

namespace Syderio.Services;

/// <summary>
/// What the person's own month CSVs are asked for: the earlier wording for the editors, the
/// booked minutes the resends compare, and the recovery's backup, gap fill and month totals.
/// </summary>
public partial class TimesheetSync
{
    /// <summary>The own CSV rows of this machine, newest first.</summary>
    private List<TimeBlock> OwnCsvBlocksNewestFirst()
        => ReadOwnCsvBlocksByDate().Values.SelectMany(d => d)
            .OrderByDescending(b => b.StartTime).ToList();

    private static bool SameProject(TimeBlock b, string project)
        => string.Equals((b.ProjectName ?? "").Trim(), (project ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>The description most recently written for the project, or null.</summary>
    public string? GetLastDescription(string projectName)
        => OwnCsvBlocksNewestFirst()
            .Where(b => SameProject(b, projectName) && !string.IsNullOrWhiteSpace(b.Description))
            .Select(b => b.Description.Trim())
            .FirstOrDefault();

    /// <summary>Up to <paramref name="limit"/> different descriptions of the project, newest first.</summary>
    public List<string> GetRecentDescriptions(string projectName, int limit)
        => OwnCsvBlocksNewestFirst()
            .Where(b => SameProject(b, projectName) && !string.IsNullOrWhiteSpace(b.Description))
            .Select(b => b.Description.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(limit)
            .ToList();

    /// <summary>The instructors, reasons and descriptions last given for additional time on the project.</summary>
    public (List<string> Instructors, List<string> Reasons, List<string> Descriptions) GetRecentAdditionalTimeValues(
        string projectName, int limit)
    {
        var rows = OwnCsvBlocksNewestFirst().Where(b => b.IsAdditionalTime && SameProject(b, projectName)).ToList();
        List<string> Recent(Func<TimeBlock, string?> value) => rows
            .Select(value).Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(limit).ToList();
        return (Recent(b => b.AdditionalTimeInstructor), Recent(b => b.AdditionalTimeReason),
            Recent(b => b.AdditionalTimeDescription));
    }

    /// <summary>
    /// Whole minutes per lane that the blocks put on the timesheet: the booked ones, and with
    /// <paramref name="countRed"/> the Unallocated ones too. Time a lane holds twice counts once.
    /// </summary>
    public Dictionary<string, int> BookedMinutesByLane(IEnumerable<TimeBlock> blocks, DateTime now, bool countRed)
    {
        var counted = blocks.Where(b => !b.IsIdle
            && (TimeBlockPolicy.IsReadyForOfficialTimesheet(b, now)
                || countRed && (UnallocatedTrim.IsRed(b) || TimeBlockPolicy.IsUnallocatedForTimesheet(b, now))));
        return counted.GroupBy(TimeBlockPolicy.EffectiveLane)
            .ToDictionary(g => g.Key,
                g => (int)Math.Round(LaneHours.UnionHours(g.Select(b => (b.StartTime, b.EndTime))) * 60),
                StringComparer.Ordinal);
    }

    /// <summary>
    /// Writes a past day again from the blocks given, which hands it to the cloud mirror as well.
    /// Today and later days are refused: their sync runs on its own.
    /// </summary>
    public bool ResendPastDay(string date, List<TimeBlock> blocks)
    {
        if (!DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            || day.Date >= Today())
            return false;
        return SyncDayToCsv(date, blocks);
    }

    /// <summary>
    /// Copies every own month CSV into <paramref name="backupFolder"/>. False, with the reason,
    /// when any copy fails or does not match its source.
    /// </summary>
    public bool BackupOwnCsvs(string backupFolder, out int backedUp, out string? error)
    {
        backedUp = 0;
        error = null;
        try
        {
            Directory.CreateDirectory(backupFolder);
            foreach (var file in Directory.GetFiles(GetPersonFolder(_userName), "*.csv"))
            {
                var copy = Path.Combine(backupFolder, Path.GetFileName(file));
                File.Copy(file, copy, overwrite: true);
                if (new FileInfo(copy).Length != new FileInfo(file).Length)
                {
                    error = $"the copy of {Path.GetFileName(file)} does not match it";
                    return false;
                }
                backedUp++;
            }
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Adds each block that its month CSV lacks (same date, start, end and lane) as a new line;
    /// lines already there are never changed. Blocks whose month has no CSV are handed back
    /// untouched, and months that could not be written are named.
    /// </summary>
    internal CsvAddResult AddMissingRowsToExistingCsvs(IEnumerable<KeyValuePair<string, List<TimeBlock>>> byDate)
    {
        var added = new List<TimeBlock>();
        var missing = new List<TimeBlock>();
        var failed = new List<string>();
        string personFolder = GetPersonFolder(_userName);
        foreach (var month in byDate.GroupBy(kv => kv.Key.Length >= 7 ? kv.Key[..7] : kv.Key))
        {
            var blocks = month.SelectMany(kv => kv.Value).ToList();
            string monthFile = Path.Combine(personFolder, month.Key + ".csv");
            if (!File.Exists(monthFile))
            {
                missing.AddRange(blocks);
                continue;
            }
            try
            {
                var lines = ReadCsvWithLock(monthFile).ToList();
                var present = lines.Select(CsvLineToBlock).Where(b => b != null).Select(b => LineKey(b!))
                    .ToHashSet(StringComparer.Ordinal);
                var monthAdded = new List<TimeBlock>();
                foreach (var b in blocks.OrderBy(b => b.StartTime))
                {
                    if (!present.Add(LineKey(b))) continue;
                    lines.Add(FormatCsvLine(b));
                    monthAdded.Add(b);
                }
                if (monthAdded.Count == 0) continue;
                foreach (var date in monthAdded.Select(b => b.Date).Distinct()) EnsureLaneHeader(lines, date);
                if (WriteCsvWithLock(monthFile, lines)) added.AddRange(monthAdded);
                else failed.Add(month.Key);
            }
            catch (Exception ex)
            {
                Logger.Warn($"[TimesheetRecovery] {month.Key}.csv: rows not added: {ex.Message}");
                failed.Add(month.Key);
            }
        }
        return new CsvAddResult(added, missing, failed);

        static string LineKey(TimeBlock b) => string.Join("|", b.Date, b.StartTime.ToString("HH:mm"),
            b.EndTime.ToString("HH:mm"), TimeBlockPolicy.EffectiveLane(b));
    }

    /// <summary>Whether the own month CSV holds any line for the date.</summary>
    public bool HasCsvEntriesForDate(string date)
    {
        if (date.Length < 10) return false;
        string monthFile = Path.Combine(GetPersonFolder(_userName), date[..7] + ".csv");
        return File.Exists(monthFile)
               && ReadCsvWithLock(monthFile).Any(l => l.StartsWith(date + ",", StringComparison.Ordinal));
    }

    /// <summary>Writes again each day whose CSV write failed; a day stays queued until it succeeds.</summary>
    public void RetryPendingCsvWrites()
    {
        foreach (var (date, blocks) in _pendingCsvDays.ToArray())
            SyncDayToCsv(date, blocks);
    }

    /// <summary>The hours of every own month CSV, by yyyy-MM.</summary>
    public Dictionary<string, double> ReadOwnCsvHoursByMonth()
        => ReadOwnCsvBlocksByDate().Values.SelectMany(d => d)
            .GroupBy(b => b.Date[..7], StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Sum(b => (b.EndTime - b.StartTime).TotalHours), StringComparer.Ordinal);
}
