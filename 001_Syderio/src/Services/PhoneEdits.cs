using System.Globalization;
using Syderio.Models;

namespace Syderio.Services;

/// <summary>
/// One row of the flat edits file: a tablet's correction of a timesheet entry.
/// Id identifies the original entry the tablet was editing. A row whose ProjectId
/// is null is unallocated. UpdatedUtc is the edit timestamp the row carries.
/// </summary>
public sealed record PhoneRow(
    string Id,
    string Date,          // yyyy-MM-dd
    string Start,         // HH:mm
    string End,           // HH:mm
    string? ProjectId,    // Syderio project id; null = unallocated
    string ProjectName,
    string  Lane,          // normalized into TimeBlock.Lane
    string? Description,
    int? Stage,
    bool IsAdditional,
    double AdditionalPct,
    string? AdditionalReason,
    string? AdditionalInstructor,
    string? AdditionalDescription,
    DateTime? UpdatedUtc)
{
    /// <summary>Both wire times parse and give a non-empty interval. An end at or
    /// before the start wraps past midnight (+1440 minutes).</summary>
    public bool HasTimes => TryInterval(out _, out _);

    public bool TryInterval(out int start, out int end)
    {
        start = end = 0;
        if (!TimeSpan.TryParse(Start, CultureInfo.InvariantCulture, out var a)
            || !TimeSpan.TryParse(End, CultureInfo.InvariantCulture, out var b))
            return false;
        start = (int)a.TotalMinutes; end = (int)b.TotalMinutes;
        // An end at or before the start is read as the next day, so 22:00–02:00 gives 1320–1560.
        // Equal times give a full 1440-minute span, not an empty one.
        if (end <= start) end += 1440;  // cross-midnight wraparound
        // Negative wire times can still leave end at or below start after the wrap; those rows
        // count as having no times.
        return end > start;
    }
}

public static class PhoneEdits
{
    /// <summary>The machine name stamped on blocks built from tablet edit rows.</summary>
    public const string Source = "phone";

    /// <summary>The Machine value that tablet-authored csv rows carry.</summary>
    public const string CsvMachine = "phone";

    /// <summary>Whether the machine name is the tablet's stamp (case-insensitive, trimmed).</summary>
    public static bool IsPhoneMachine(string machine) =>
        string.Equals((machine ?? "").Trim(), Source, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A phone-edits row as a timesheet block, or null when its date or times don't parse.
    /// </summary>
    public static TimeBlock? ToBlock(PhoneRow row)
    {
        // Both date and interval must parse; a row failing either yields no block rather than a
        // partial one.
        if (!DateTime.TryParseExact(row.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var day) || !row.TryInterval(out var a, out var b)) return null;
        // ProjectId null marks the row unallocated.
        bool unallocated = row.ProjectId is null;
        // An unallocated row drops project, stage and additional-time flag, though the
        // additional-time percent and texts still carry over.
        return new TimeBlock
        {
            Date                     = row.Date,
            StartTime                = day.AddMinutes(a),
            EndTime                  = day.AddMinutes(b),
            ProjectName              = unallocated ? "Unallocated" : row.ProjectName,
            // A tablet edit is an explicit user decision: Manual confidence.
            Confidence               = unallocated ? "Unknown" : "Manual",
            // A tablet edit counts as reviewed.
            IsConfirmed              = !unallocated,
            Description              = row.Description,
            IsAdditionalTime         = !unallocated && row.IsAdditional,
            AdditionalTimePercent    = row.AdditionalPct,
            AdditionalTimeReason     = row.AdditionalReason,
            AdditionalTimeInstructor = row.AdditionalInstructor,
            AdditionalTimeDescription = row.AdditionalDescription,
            Stage                    = unallocated ? null : row.Stage,
            Machine                  = Source,
            // Emit the row's lane (normalized) rather than re-deriving it.
            Lane                     = TimeBlockLane.Normalize(row.Lane),
        };
    }

    /// <summary>A timesheet block in the phone-edits row shape. ProjectId is "csv",
    /// Id stays empty and the row carries no edit timestamp.</summary>
    public static PhoneRow FromCsvBlock(TimeBlock b) => new(
        Id: "",
        Date: b.Date,
        Start: b.StartTime.ToString("HH:mm"),
        End: b.EndTime.ToString("HH:mm"),
        ProjectId: "csv",
        ProjectName: b.ProjectName,
        Lane: TimeBlockPolicy.EffectiveLane(b),
        Description: b.Description ?? "",
        Stage: b.Stage,
        IsAdditional: b.IsAdditionalTime,
        AdditionalPct: b.AdditionalTimePercent,
        AdditionalReason: b.AdditionalTimeReason,
        AdditionalInstructor: b.AdditionalTimeInstructor,
        AdditionalDescription: b.AdditionalTimeDescription,
        UpdatedUtc: null);

    /// <summary>
    /// Trims `blocks` — one day's timesheet — against the tablet edits for that day.
    /// A non-idle block whose lane has edit rows yields every overlapping span to those
    /// edits; the remaining pieces keep the block's other data. Blocks without edits on
    /// their lane pass through unchanged.
    /// </summary>
    /// <param name="decidedUtc">Per block that is a user timesheet decision, the time of
    /// that decision: only edits stamped after it (or unstamped) trim the block. Null
    /// admits every row.</param>
    public static List<TimeBlock> Trim(IEnumerable<TimeBlock> blocks, IReadOnlyList<PhoneRow> phone,
        Func<TimeBlock, DateTime?>? decidedUtc = null)
    {
        var list = blocks as IReadOnlyList<TimeBlock> ?? blocks.ToList();
        // A copy is returned even when nothing trims, so the caller never gets back its own list.
        if (phone.Count == 0 || list.Count == 0) return list.ToList();

        var byLane = new Dictionary<string, List<(int A, int B, DateTime? Stamp)>>(StringComparer.Ordinal);
        foreach (var e in phone)
        {
            // Rows whose times don't parse contribute no cover; their date is not checked here, so
            // the caller must pass only the day's rows.
            if (!e.TryInterval(out var a, out var b)) continue;
            var lane = TimeBlockLane.Normalize(e.Lane);
            if (!byLane.TryGetValue(lane, out var list2)) byLane[lane] = list2 = new();
            list2.Add((a, b, e.UpdatedUtc));
        }

        var result = new List<TimeBlock>(list.Count);
        foreach (var blk in list)
        {
            // Idle blocks are never trimmed, and lanes are matched on the normalized name from
            // both sides.
            if (blk.IsIdle || !byLane.TryGetValue(TimeBlockPolicy.EffectiveLane(blk), out var edits))
            { result.Add(blk); continue; }

            var day = blk.StartTime.Date;
            // Minutes are measured from the start's own midnight, so a block ending past midnight
            // gives be above 1440, matching the wrapped edit intervals.
            var bs = (int)Math.Round((blk.StartTime - day).TotalMinutes);
            var be = (int)Math.Round((blk.EndTime - day).TotalMinutes);
            var decided = decidedUtc != null && TimeBlockPolicy.IsUserTimesheetDecision(blk) ? decidedUtc(blk) : null;
            // A decided block yields only to edits stamped after the decision; unstamped edits
            // always count. The span filter keeps edits that overlap [bs, be) at all, so one
            // touching only an endpoint is dropped.
            var cover = Merge(edits.Where(r => decided == null || r.Stamp == null || r.Stamp > decided)
                    .Select(r => (r.A, r.B)).Where(r => r.B > bs && r.A < be));
            if (cover.Count == 0) { result.Add(blk); continue; }

            // Sweeps the merged cover in start order; each gap between pos and the next cover
            // start survives as a piece. Block 540–720 with cover 600–630 and 660–700 gives
            // 540–600, 630–660 and 700–720.
            var pos = bs;
            foreach (var (ca, cb) in cover)
            {
                if (ca > pos) result.Add(Piece(blk, day, bs, be, pos, ca));
                // Max keeps pos from moving backwards when a cover interval ends before the
                // current position, such as one starting before the block.
                pos = Math.Max(pos, cb);
            }
            if (pos < be) result.Add(Piece(blk, day, bs, be, pos, be));
        }
        return result;
    }

    private static TimeBlock Piece(TimeBlock b, DateTime day, int bs, int be, int from, int to)
    {
        // Each piece is a clone, so the pieces carry the block's other data without sharing the
        // original instance.
        var p = TimesheetSync.CloneBlock(b);
        // The outermost pieces keep the original's exact DateTime; an AddMinutes
        // round-trip of the rounded minutes would drift.
        p.StartTime = from == bs ? b.StartTime : day.AddMinutes(from);
        p.EndTime = to == be ? b.EndTime : day.AddMinutes(to);
        return p;
    }

    private static List<(int A, int B)> Merge(IEnumerable<(int A, int B)> intervals)
    {
        var list = new List<(int A, int B)>();
        // Sorting by start lets each interval merge only with the last kept one; touching
        // intervals (600–630, 630–660) join into 600–660.
        foreach (var it in intervals.Where(i => i.B > i.A).OrderBy(i => i.A))
            if (list.Count > 0 && it.A <= list[^1].B)
                list[^1] = (list[^1].A, Math.Max(list[^1].B, it.B));
            else
                list.Add(it);
        return list;
    }
}
