using Syderio.Data;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Services;
using System.Text.RegularExpressions;

namespace Syderio.Modules.TimeTracker.Services;

/// <summary>Fills quiet time around in-person and online-away calendar meetings with meeting blocks: windowing and block writer.</summary>
public static class InPersonMeetingFill
{
    /// <summary>How far a quiet run may lie before or after a meeting and still count for it.</summary>
    public static readonly TimeSpan Near = TimeSpan.FromMinutes(15);

    /// <summary>Cap on how far a fill may extend beyond the meeting at each end.</summary>
    public static readonly TimeSpan MaxExtend = TimeSpan.FromHours(1);

    /// <summary>Minimum quiet-run length to count as a real gap.</summary>
    public static readonly TimeSpan MinQuiet = TimeSpan.FromMinutes(15);

    /// <summary>Response statuses accepted for online-away fills, and the tentative busy status.</summary>
    private const int ResponseOwn = 0, ResponseOrganised = 1, ResponseAccepted = 3;
    private const int BusyTentative = 1;

    public static bool IsOnlineAwayCandidate(MeetingCalendarEvent e)
    {
        if (e.IsCancelled || e.IsAllDay || e.End <= e.Start) return false;
        if (e.End - e.Start > MeetingCalendarMatch.MaxItemLength) return false;
        if (!MeetingCalendarMatch.HasOnlineJoin(e)) return false;
        // Free and tentative meetings are left out, as the desk may really have been in use.
        if (e.BusyStatus == 0 || e.BusyStatus == BusyTentative) return false; // free or tentative
        return e.ResponseStatus is ResponseOwn or ResponseOrganised or ResponseAccepted;
    }

    public static bool IsCandidate(MeetingCalendarEvent e)
    {
        if (e.IsCancelled || e.IsAllDay || e.End <= e.Start) return false;
        // Declined and not-responded meetings never produce fills; any other response counts.
        if (e.ResponseStatus is 4 or 5) return false; // declined / not responded
        if (e.BusyStatus == 0) return false;          // free
        if (MeetingCalendarMatch.HasOnlineJoin(e)) return false;
        var inPersonSubject = Regex.IsMatch(e.Subject ?? "", @"^\s*(?:in[\s-]?person|on[\s-]?site)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // A meeting is in-person when it has a location or its subject starts with an in-person or
        // on-site marker; meetings with an online join are always excluded here.
        return !string.IsNullOrWhiteSpace(e.Location) || inPersonSubject;
    }

    public static bool IsRealActivity(ActivityRecord a) =>
        !a.IsIdle
        && !AppSignal.IsShellChrome(a.ProcessName, a.Detail)
        && (!TimeBlockPolicy.SlotReviewFixesApply(a.Timestamp) || !AppSignal.IsShellNoiseWindow(a.ProcessName, a.WindowTitle, a.Detail));

    // A confirmed block, additional time, or one already carrying a timesheet project is a barrier,
    // unless its effective lane is a meeting.
    private static bool IsBarrierBlock(TimeBlock b) =>
        !b.IsIdle && !TimeBlockLane.IsMeeting(TimeBlockPolicy.EffectiveLane(b))
        && (b.IsConfirmed || b.IsAdditionalTime || TimeBlockPolicy.HasTimesheetProject(b));

    /// <summary>Quiet runs in [dayStart, horizon) between real activity and barrier blocks, clipped to the marker intervals.</summary>
    public static List<(DateTime S, DateTime E)> QuietRuns(IEnumerable<ActivityRecord> activities,
        IEnumerable<TimeBlock> dayBlocks, DateTime dayStart, DateTime horizon, IReadOnlyList<QuietMarker>? markers)
    {
        List<(DateTime S, DateTime E)> paused = QuietMarkers.Intervals(markers ?? [], horizon);
        // Each real activity is a zero-length barrier at its timestamp; barrier blocks span their
        // whole time. Sorting by start lets one cursor sweep find the gaps.
        var barriers = activities.Where(IsRealActivity).Select(a => (a.Timestamp, a.Timestamp))
            .Concat(dayBlocks.Where(IsBarrierBlock).Select(b => (b.StartTime, b.EndTime)))
            .OrderBy(x => x.Item1).ToList();
        var quiet = new List<(DateTime S, DateTime E)>();
        var cursor = dayStart;
        foreach (var (s, e) in barriers)
        {
            // Barriers at or past the horizon end the sweep; the remaining run up to the horizon
            // is added after the loop.
            if (s >= horizon) break;
            if (s > cursor) quiet.Add((cursor, s));
            // The cursor only moves forward, so nested or overlapping barriers never produce a
            // negative or duplicate run.
            if (e > cursor) cursor = e;
        }
        if (horizon > cursor) quiet.Add((cursor, horizon));

        // Intersect each quiet run with the marker intervals.
        var pausedEffective = new List<(DateTime S, DateTime E)>();
        // Only the parts of quiet runs that fall inside marker intervals are returned; with no
        // intervals the result is empty.
        foreach (var q in quiet)
            foreach (var p in paused)
            {
                var s = q.S > p.S ? q.S : p.S;
                var e = q.E < p.E ? q.E : p.E;
                if (e > s) pausedEffective.Add((s, e));
            }
        return [.. pausedEffective.OrderBy(r => r.S)];
    }

    /// <summary>Plans the fill blocks for one day: in-person meetings over nearby quiet, then online-away meetings over their own quiet.</summary>
    /// <param name="gateFrom">Fill time gate passed to <see cref="TimeBlockPolicy.InPersonMeetingFillApplies"/>; null = no gate.</param>
    public static List<InPersonFillPlan> Plan(IEnumerable<MeetingCalendarEvent> items, IReadOnlyList<ActivityRecord> activities,
        IReadOnlyList<TimeBlock> dayBlocks, DateTime day, DateTime now, int slotMinutes, DateTime? gateFrom = null,
        IReadOnlyList<QuietMarker>? markers = null)
    {
        var dayStart = day.Date;
        // The horizon is now on today and midnight on past days, so no fill reaches beyond the
        // present.
        var horizon = now < dayStart.AddDays(1) ? now : dayStart.AddDays(1);
        // A slot size of zero or less is treated as one minute so the rounding helpers always get
        // a positive slot.
        slotMinutes = Math.Max(1, slotMinutes);
        var plansOut = new List<InPersonFillPlan>();
        if (horizon <= dayStart) return plansOut;

        // Quiet runs of at least MinQuiet up to the horizon (now, on today).
        var quiet = QuietRuns(activities, dayBlocks, dayStart, horizon, markers).Where(r => r.E - r.S >= MinQuiet).ToList();

        // Paused intervals cut the writes of both meeting kinds.
        var pausedData = QuietMarkers.PausedIntervals(markers ?? [], horizon);

        // Windowed candidates in [dayStart, horizon), in meeting order.
        var cand = items.Where(IsCandidate).Where(i => i.Start < horizon && i.End > dayStart
                                                       && TimeBlockPolicy.InPersonMeetingFillApplies(i.Start > dayStart ? i.Start : dayStart, gateFrom))
            .OrderBy(i => i.Start).ToList();

        var win = new List<(MeetingCalendarEvent Item, DateTime S, DateTime E)>();
        foreach (var item in cand)
        {
            // A quiet run belongs to the meeting if it overlaps it or ends or starts within Near
            // of it. Example: a run 9:10-9:40 counts for a 9:50 meeting, since the gap is 10
            // minutes.
            var own = quiet.Where(r => r.S < item.End && r.E > item.Start            // overlapping
                                       || r.E <= item.Start && item.Start - r.E <= Near  // just before
                                       || r.S >= item.End && r.S - item.End <= Near).ToList(); // just after
            if (own.Count == 0) continue;
            var s = item.Start; var e = item.End;
            foreach (var (qs, qe) in own)
            {
                if (qs < s) s = qs;
                if (qe > e) e = qe;
            }
            // Each side is capped independently, so a two-hour quiet run before the meeting still
            // adds at most one hour.
            if (s < item.Start - MaxExtend) s = item.Start - MaxExtend; // extension cap
            if (e > item.End + MaxExtend) e = item.End + MaxExtend;
            if (s < dayStart) s = dayStart;
            if (e > horizon) e = horizon;
            win.Add((item, s, e));
        }

        // Overlap resolution: neighbouring fills split at the midpoint (touching edges are fine).
        for (var i = 0; i + 1 < win.Count; i++)
        {
            // Windows are in meeting start order, so only neighbours are compared; touching edges
            // need no split.
            if (win[i + 1].S >= win[i].E) continue;
            // The split point sits halfway between the first meeting's end and the next meeting's
            // start, rounded down to the slot, then clamped into both windows. Example with
            // 15-minute slots: ends 10:00, next starts 10:50, midpoint 10:25 becomes 10:15.
            var mid = Mid(win[i].Item.End, win[i + 1].Item.Start, slotMinutes);
            if (mid < win[i].S) mid = win[i].S;
            if (mid > win[i + 1].E) mid = win[i + 1].E;
            win[i] = (win[i].Item, win[i].S, mid);
            win[i + 1] = (win[i + 1].Item, mid, win[i + 1].E);
        }

        // Existing meeting blocks: those with our own description are rewritable, every other one is a barrier.
        var dayList = dayBlocks.Where(b => TimeBlockLane.IsMeeting(TimeBlockPolicy.EffectiveLane(b)) && b.EndTime > b.StartTime)
            .OrderBy(b => b.StartTime).ToList();

        foreach (var (item, start, end) in win)
        {
            // Edges that sit on the meeting's own start or end round outward so the meeting itself
            // is fully covered; edges taken from quiet time round inward so the fill never claims
            // time beyond the quiet run.
            var s = item.Start == start ? CaptureSettingsPolicy.RoundDownToSlot(start, slotMinutes) : CaptureSettingsPolicy.RoundUpToSlot(start, slotMinutes);
            // The end rounds up only when it is the meeting's end and within the horizon; the line
            // below still pulls it back under the horizon, so a fill never reaches into the
            // future.
            var e = item.End == end && end <= horizon ? CaptureSettingsPolicy.RoundUpToSlot(end, slotMinutes) : CaptureSettingsPolicy.RoundDownToSlot(end, slotMinutes);
            if (e > horizon) e = CaptureSettingsPolicy.RoundDownToSlot(horizon, slotMinutes);

            var own = MeetingDescription.BuildInPerson(item);
            foreach (var b in dayList.Where(b => b.Description != own))
            {
                // A block under the start lifts the start past it; a block starting inside trims
                // the end. Blocks are visited in start order, so a lifted start can then meet
                // later blocks; a block ending before the start or starting at or after the end is
                // ignored.
                if (b.StartTime <= s && b.EndTime > s) s = b.EndTime;       // lift start past a barrier under it
                else if (b.StartTime > s && b.StartTime < e) e = b.StartTime; // trim end to the next barrier
            }
            if (e <= s) continue;

            // Cut the write at the paused intervals.
            foreach (var (ls, le) in CutAroundPauses(s, e, pausedData, slotMinutes))
                plansOut.Add(new InPersonFillPlan(item, ls, le));
        }

        // Online-away meetings: fill the quiet inside the meeting, around other blocks, planned fills and pauses.
        foreach (var item in items.Where(IsOnlineAwayCandidate).Where(i => i.Start < horizon && i.End > dayStart
                                                                           && TimeBlockPolicy.InPersonMeetingFillApplies(i.Start > dayStart ? i.Start : dayStart, gateFrom))
                                                                  .OrderBy(i => i.Start))
        {
            var own = MeetingDescription.BuildOnlineAway(item);
            // For online-away meetings every non-idle block of another description, every fill
            // already planned and every pause is a barrier, so these fills never overlap the
            // in-person fills made above.
            var barriers = dayBlocks
                .Where(b => !b.IsIdle && b.EndTime > b.StartTime && b.Description != own)
                .Select(b => (b.StartTime, b.EndTime))
                .Concat(plansOut.Select(p => (p.Start, p.End)))
                .Concat(pausedData).ToList();
            foreach (var (qs, qe) in quiet)
            {
                // The fill is the quiet run clipped to the meeting itself and the day window; it
                // never extends beyond the meeting.
                var s = Latest(qs, item.Start, dayStart); var e = Earliest(qe, item.End, horizon);
                if (e <= s) continue;
                // Both edges round inward, so a clipped piece shorter than a slot is dropped.
                var sR = CaptureSettingsPolicy.RoundUpToSlot(s, slotMinutes);
                var eR = CaptureSettingsPolicy.RoundDownToSlot(e, slotMinutes);
                if (eR <= sR) continue;
                foreach (var (cs, ce) in CutAroundPauses(sR, eR, barriers, slotMinutes))
                    plansOut.Add(new InPersonFillPlan(item, cs, ce));
            }
        }
        return [.. plansOut.OrderBy(p => p.Start)];
    }

    private static DateTime Latest(params DateTime[] t) => t.Max();
    private static DateTime Earliest(params DateTime[] t) => t.Min();

    /// <summary>Subtract paused intervals from a window, rounding inward to the slot only where a real cut was made.</summary>
    private static List<(DateTime S, DateTime E)> CutAroundPauses(DateTime s, DateTime e, IReadOnlyList<(DateTime S, DateTime E)> paused, int slotMinutes)
    {
        // With nothing to cut, the window is returned unrounded.
        if (paused.Count == 0) return [(s, e)];
        var kept = new List<(DateTime S, DateTime E)>();
        foreach (var (ss, ee) in QuietMarkers.Subtract([(s, e)], paused))
        {
            // Only edges created by a cut round inward; untouched edges keep the caller's
            // rounding.
            var ks = ss > s ? CaptureSettingsPolicy.RoundUpToSlot(ss, slotMinutes) : ss;
            var ke = ee < e ? CaptureSettingsPolicy.RoundDownToSlot(ee, slotMinutes) : ee;
            if (ke > ks) kept.Add((ks, ke));
        }
        return kept;
    }

    private static DateTime Mid(DateTime a, DateTime b, int slotMinutes) =>
        CaptureSettingsPolicy.RoundDownToSlot(a + TimeSpan.FromTicks((b - a).Ticks / 2), slotMinutes);

    /// <summary>
    /// Write the plans: create a meeting block per plan, or widen an overlapping meeting block with the same
    /// description; a confirmed block is never changed. Where the past-day guard does not apply, the block also
    /// gets the meeting's project decision. Returns the number of writes.
    /// </summary>
    public static int Apply(SyderioDatabase db, IReadOnlyList<InPersonFillPlan> plans, string date, DateTime today,
        IReadOnlyList<string> projects, Func<string, string, string?> learnedLookup,
        Func<string, string, string, bool>? learn = null)
    {
        var written = 0;
        var pastDay = PastDayBlockGuard.Applies(date, today, false);
        foreach (var plan in plans)
        {
            try
            {
                var description = MeetingDescription.BuildFill(plan.Item);
                // A meeting block with the same description that overlaps or touches the plan is
                // widened rather than duplicated, so repeated runs grow one block instead of
                // stacking new ones.
                var existing = db.GetBlocksForDate(date).FirstOrDefault(b => TimeBlockLane.IsMeeting(b.Lane) && b.Description == description
                    && b.StartTime <= plan.End && b.EndTime >= plan.Start);
                long blockId;
                if (existing == null)
                {
                    var block = new TimeBlock { Date = date, StartTime = plan.Start, EndTime = plan.End, ProjectName = null,
                        Confidence = "Unknown", Description = description, Lane = "meeting", Machine = Environment.MachineName };
                    db.InsertBlock(block, new TimeBlockMutationContext("meeting_in_person", "system", null,
                        "calendar_in_person", plan.Item.Subject));
                    blockId = block.Id;
                    written++;
                    Logger.Info($"[InPersonFill] {date} {plan.Start:HH:mm}-{plan.End:HH:mm}: {description}");
                }
                else
                {
                    blockId = existing.Id;
                    // The id is taken first, yet continue skips the project decision too, so a
                    // confirmed block gets neither a new time nor a project.
                    if (existing.IsConfirmed) continue; // never overwrite a confirmed block
                    // Widening only ever grows the block to the union of both spans; it never
                    // shrinks existing time.
                    var start = plan.Start < existing.StartTime ? plan.Start : existing.StartTime;
                    var end   = plan.End   > existing.EndTime   ? plan.End   : existing.EndTime;
                    if (start != existing.StartTime || end != existing.EndTime)
                    {
                        existing.StartTime = start; existing.EndTime = end;
                        db.UpdateBlock(existing, new TimeBlockMutationContext("meeting_in_person", "system", null,
                            "calendar_in_person", plan.Item.Subject));
                        written++;
                    }
                }
                // On past days the blocks are still written but no project is attached.
                if (!pastDay)
                {
                    var decision = Decide(plan.Item, projects, learnedLookup, learn);
                    if (decision.Project != null && MeetingLaneRecorder.ApplyProjectDecision(db, blockId, date, decision, true))
                        written++;
                }
            }
            catch (Exception ex) { Logger.Warn("[InPersonFill] block not written: " + ex.Message); }
        }
        // The count includes both block writes and project assignments, so one plan can count
        // twice.
        return written;
    }

    /// <summary>
    /// The project decision for a fill meeting, made by <see cref="MeetingProjectDecider"/> from the meeting's subject
    /// and calendar project. A learned guess is returned as uncertain. Pure apart from the injected lookups.
    /// </summary>
    public static MeetingProjectDecision Decide(MeetingCalendarEvent item, IReadOnlyList<string> projects,
        Func<string, string, string?> learnedLookup,
        Func<string, string, string, bool>? learn = null)
    {
        var evidence = new MeetingEvidence(MeetingCalendarMatch.HasOnlineJoin(item) ? "Online" : "In person",
            item.Subject ?? "", [item]) { UseCalendarProject = true };
        var decider = new MeetingProjectDecider(() => projects, learnedLookup, null, learn);
        // The decider is awaited synchronously, so this call blocks the calling thread until it
        // finishes.
        var decision = decider.DecideAsync(evidence, default).GetAwaiter().GetResult();
        // A learned project is downgraded to uncertain so the guess is not shown as settled.
        return decision.Project != null && decision.Confidence == "Learned"
            ? decision with { Confidence = "Uncertain" }
            : decision;
    }
}
