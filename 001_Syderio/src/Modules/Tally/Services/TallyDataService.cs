using System;
using System.Collections.Generic;
using System.Linq;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Services;

namespace Syderio.Modules.Tally.Services;

/// <summary>
/// Builds the Tally day model straight from the REAL captured activity: every activity record is
/// already a signal-level sliver (its detail is cleaned into a subject/recipient for app time), and
/// consecutive records of the same thing merge into one spray-painted bar. This deliberately does
/// NOT run the application's derived-block pipeline/merger — Tally is an allocation canvas and must
/// show each distinct task as its own segment even when it spans only minutes.
/// </summary>
public class TallyDataService
{
    private readonly SyderioDatabase _db;
    private readonly int _intervalSec;

    private const string UnallocColor = "#6B7280";
    private const string IdleColor = "#3F3F52";

    public TallyDataService(SyderioDatabase db)
    {
        _db = db;
        _intervalSec = int.TryParse(db.GetSetting("CaptureIntervalSeconds"), out var v) && v > 0 ? v : 10;
    }

    public TallyDay Load(DateTime date)
    {
        var dateStr = date.ToString("yyyy-MM-dd");
        var day = new TallyDay { Date = dateStr };

        var records = _db.GetActivitiesForDate(dateStr).OrderBy(a => a.Timestamp).ToList();
        // Exclude meeting blocks, idle blocks and additional time.
        var blocks = _db.GetBlocksForDate(dateStr)
            .Where(b => !b.IsIdle && !b.IsAdditionalTime
                && !TimeBlockLane.IsMeeting(TimeBlockPolicy.EffectiveLane(b)))
            .OrderBy(b => b.StartTime).ToList();

        // Blocks the user decided on the timesheet lock the slivers they cover.
        var timesheetAllocatedBlocks = blocks.Where(TimeBlockPolicy.IsUserTimesheetDecision).ToList();

        // The floor of 60 seconds keeps short capture intervals from splitting runs on ordinary
        // jitter. For example, a 10 s interval gives max(60, 40) = 60 s, and a 30 s interval gives
        // 120 s.
        var maxGap = Math.Max(60, _intervalSec * 4); // a gap longer than this breaks a run

        TallySliver? current = null;
        string? curKey = null;

        foreach (var a in records)
        {
            var (tag, signal) = ParseSignal(a);
            // A timesheet-decided block takes precedence over any other labelled block that
            // overlaps the same timestamp. Intervals are half-open, so an activity exactly at
            // EndTime belongs to the next block.
            var block = timesheetAllocatedBlocks.FirstOrDefault(b => a.Timestamp >= b.StartTime && a.Timestamp < b.EndTime);
            var labelled = block ?? blocks.FirstOrDefault(b => TimeBlockPolicy.HasTimesheetProject(b)
                && a.Timestamp >= b.StartTime && a.Timestamp < b.EndTime);

            // Locked slivers follow TIMESHEET decisions. Unlocked slivers use a labelled block's
            // project, else the activity's own resolve.
            var proj = block != null ? block.ProjectName : labelled?.ProjectName ?? ResolveProject(a, tag, signal);

            // The lock state is part of the key, so a locked sliver never merges with an editable
            // neighbour even when both resolve to the same project. Idle, signal and raw detail
            // are only used when no project resolved, so two different apps on the same project
            // merge into one bar.
            var key = (block != null ? "LOCKED:" : "EDITABLE:") +
                (proj != null ? "P:" + proj
                    : a.IsIdle ? "IDLE"
                    : !string.IsNullOrEmpty(signal) ? "S:" + tag + "|" + signal
                    : "D:" + (a.Detail ?? a.WindowTitle ?? a.ProcessName));

            bool gap = current != null &&
                       (a.Timestamp - current.End).TotalSeconds > maxGap;

            if (current == null || key != curKey || gap)
            {
                // Each record is taken to cover one capture interval, so a lone record at 09:00:00
                // with a 10 s interval spans 09:00:00 to 09:00:10.
                current = new TallySliver { Start = a.Timestamp, End = a.Timestamp.AddSeconds(_intervalSec) };
                current.ProjectName = proj;
                // The first record fixes the confidence, idle flag, tag, signal and label for the
                // whole run. Later records with the same key only extend End.
                current.Confidence = labelled?.Confidence ?? a.Confidence;
                current.IsTimesheetLocked = block != null;
                current.IsIdle = a.IsIdle;
                current.AppTag = tag;
                current.Signal = signal;
                current.Label = BuildLabel(a, tag, signal, proj);
                day.Slivers.Add(current);
                curKey = key;
            }
            else
            {
                current.End = a.Timestamp.AddSeconds(_intervalSec);
                // This is an OR, so a run is marked locked if any of its records was covered by a
                // decided block.
                current.IsTimesheetLocked |= block != null;
            }
            current.ActivityIds.Add(a.Id);
        }

        var colorCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Colour: idle = dark grey; project = stable palette; unallocated = grey.

        foreach (var s in day.Slivers)
            s.Color = s.IsIdle ? IdleColor :
                      s.ProjectName == null ? UnallocColor :
                      ColorFor(s.ProjectName, colorCache);

        // ---- hours rollup + palette --------------------------------------
        var byProject = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in day.Slivers)
        {
            var key = s.IsIdle ? "Idle" : (s.ProjectName ?? "Unallocated");
            byProject[key] = byProject.GetValueOrDefault(key) + s.Hours;
            day.TotalHours += s.Hours;
            if (s.IsIdle) day.IdleHours += s.Hours;
            else if (s.ProjectName == null) day.UnallocatedHours += s.Hours;
            else day.AllocatedHours += s.Hours;
        }
        foreach (var kv in byProject.OrderByDescending(k => k.Value))
        {
            var color = kv.Key == "Idle" ? IdleColor :
                        kv.Key == "Unallocated" ? UnallocColor :
                        ColorFor(kv.Key, colorCache);
            day.Projects.Add(new TallyProject { Name = kv.Key, Color = color, Hours = kv.Value });
        }

        if (day.Slivers.Count > 0)
        {
            day.DayStart = day.Slivers.Min(s => s.Start);
            day.DayEnd = day.Slivers.Max(s => s.End);
        }
        else
        {
            // When the day has no slivers, it falls back to an 08:00 to 17:00 window so the
            // timeline still has a range.
            day.DayStart = date.Date.AddHours(8);
            day.DayEnd = date.Date.AddHours(17);
        }
        return day;
    }

    /// <summary>
    /// Records an app-wide rule for this tag+signal. A private-work name goes into the private-work
    /// memory, and a chat learned that way is also excluded from conversation tracking. Returns
    /// whether a rule was actually recorded.
    /// </summary>
    private bool LearnRule(string tag, string signal, string project)
    {
        var mem = ProjectResolver.Learned;
        if (mem == null) return false;
        if (PrivateWork.IsName(project))
        {
            var added = mem.LearnPrivateWork(PrivateWork.AppSignalKey(tag, signal));
            if (added && PrivateWork.IsChatTag(tag)) ConversationExclusions.Add(_db, signal);
            return added;
        }
        return mem.Learn(tag, signal, project);
    }

    /// <summary>
    /// Apply a project to every sliver that matches the target: the same app tag and signal for app
    /// time, otherwise the same label. With <paramref name="remember"/> on app time the choice is
    /// learned as a rule; otherwise it is kept as a daily override. Protected activities are never
    /// touched. Returns the number of slivers that changed.
    /// </summary>
    public int ApplyAllocation(TallyDay day, TallySliver target, string project, bool remember = false)
    {
        if (string.IsNullOrWhiteSpace(project)) return 0;
        var protectedIds = GetProtectedActivityIds(day.Date);
        // If every activity of the target is protected there is nothing to change. Otherwise the
        // allocation spreads to every matching sliver, and each one is filtered separately below.
        if (target.ActivityIds.All(protectedIds.Contains)) return 0;

        // A rule is only learned for app time, and only when LearnRule reports it was recorded. A
        // declined rule falls back to a daily override further down.
        bool remembered = target.IsAppTime && remember && LearnRule(target.AppTag!, target.Signal!, project);

        int changed = 0;
        var toUpdate = new List<long>();
        // One choice allocates every sliver that shares this tool+signal (or label), not just this one.
        foreach (var s in day.Slivers)
        {
            if (s.IsIdle) continue;
            // App time matches on the exact tag and signal. Other time matches on a
            // case-insensitive label among non-app slivers only, so an app sliver never matches a
            // label target.
            bool sameApp = target.IsAppTime
                ? s.AppTag == target.AppTag && s.Signal == target.Signal
                : !s.IsAppTime
                  && string.Equals(s.Label, target.Label, StringComparison.OrdinalIgnoreCase);
            if (!sameApp) continue;
            var unprotected = s.ActivityIds.Where(id => !protectedIds.Contains(id)).ToList();
            if (unprotected.Count == 0) continue;
            s.ProjectName = project;
            // Only the in-memory sliver changes here. The persisted update uses the unprotected
            // ids alone, so a partly protected sliver keeps its protected rows unchanged.
            s.Confidence = remembered ? "Learned" : "Manual";
            toUpdate.AddRange(unprotected);
            changed++;
        }
        if (toUpdate.Count == 0) return 0;

        // Manual (non-learned) assignments are a daily override: remember them for this date.
        if (!remembered) RememberDailyAllocations(day.Date, toUpdate, project);

        _db.UpdateActivitiesProjectForIds(toUpdate, project, remembered ? "Learned" : "Manual");
        ReflectToTimesheet(day.Date, toUpdate);
        Recompute(day);
        return changed;
    }

    /// <summary>
    /// Apply one project to an explicit list of slivers (merged-card drag). With
    /// <paramref name="remember"/>, each distinct app tag+signal is learned at most once; slivers
    /// whose rule was not recorded are kept as daily overrides. Returns the number of slivers changed.
    /// </summary>
    public int ApplyAllocationToSlivers(TallyDay day, IEnumerable<TallySliver> members, string project,
        bool remember = false)
    {
        if (string.IsNullOrWhiteSpace(project)) return 0;
        var list = members.ToList();
        if (list.Count == 0) return 0;

        var protectedIds = GetProtectedActivityIds(day.Date);
        var toUpdate = new List<long>();
        var manualIds = new List<long>();
        var learnedIds = new List<long>();
        var learnedKeys = new HashSet<string>();
        var declinedKeys = new HashSet<string>();
        int changed = 0;
        foreach (var s in list)
        {
            var unprotectedIds = s.ActivityIds.Where(id => !protectedIds.Contains(id)).ToList();
            if (unprotectedIds.Count == 0) continue;

            bool learned = false;
            if (s.IsAppTime && remember)
            {
                var appKey = s.AppTag + "\u0001" + s.Signal;
                // The decision for each key is cached so LearnRule runs at most once per distinct
                // tag+signal. Otherwise a repeated key would be learned or declined again for
                // every member.
                if (declinedKeys.Contains(appKey))
                    learned = false;
                else if (learnedKeys.Contains(appKey))
                    learned = true;
                else
                {
                    learned = LearnRule(s.AppTag ?? "", s.Signal ?? "", project);
                    if (learned) learnedKeys.Add(appKey);
                    else declinedKeys.Add(appKey);
                }
            }

            if (learned) learnedIds.AddRange(unprotectedIds);
            else manualIds.AddRange(unprotectedIds);
            s.ProjectName = project;
            s.Confidence = learned ? "Learned" : "Manual";
            toUpdate.AddRange(unprotectedIds);
            changed++;
        }
        if (toUpdate.Count == 0) return 0;

        // Only slivers whose rule was not learned become daily overrides. Learned slivers rely on
        // the app-wide rule instead.
        RememberDailyAllocations(day.Date, manualIds, project);
        // Learned and manual ids are written separately so each row keeps the confidence that
        // matches how it was assigned.
        _db.UpdateActivitiesProjectForIds(learnedIds, project, "Learned");
        _db.UpdateActivitiesProjectForIds(manualIds, project, "Manual");
        ReflectToTimesheet(day.Date, toUpdate);
        Recompute(day);
        return changed;
    }

    /// <summary>
    /// Move slivers back to Unallocated: their unprotected activities are cleared by the user, any
    /// daily override for them is forgotten and the timesheet is re-derived. Returns the number of
    /// non-idle slivers given.
    /// </summary>
    public int UnallocateSlivers(TallyDay day, IEnumerable<TallySliver> members)
    {
        var list = members.Where(s => !s.IsIdle).ToList();
        if (list.Count == 0) return 0;

        var protectedIds = GetProtectedActivityIds(day.Date);
        var cleared = new List<(long Id, string? Project, string Confidence)>();
        foreach (var s in list)
        {
            var unprotected = s.ActivityIds.Where(id => !protectedIds.Contains(id)).ToList();
            if (unprotected.Count == 0) continue;
            s.ProjectName = null;
            s.Confidence = "ManualClear";
            foreach (var id in unprotected)
                cleared.Add((id, null, "ManualClear"));
        }
        if (cleared.Count == 0) return 0;

        // The remembered override is forgotten before the rows are rewritten, so the resolver
        // cannot re-apply the rejected project for these rows later in the day.
        ForgetDailyAllocations(day.Date, cleared.Select(r => r.Id));
        _db.UpdateActivityResolutions(cleared);
        ReflectUnallocationToTimesheet(day.Date, cleared.Select(r => r.Id).ToList());
        Recompute(day);
        // This counts every non-idle sliver passed in, including ones that were skipped because
        // all of their activities were protected.
        return list.Count;
    }

    /// <summary>
    /// An explicit assignment is a daily override. Cache every activity ROW's exact process+window
    /// signal with the chosen project so the resolver finds it for the rest of the day.
    /// </summary>
    private void RememberDailyAllocations(string date, IEnumerable<long> ids, string project)
    {
        var mem = ProjectResolver.Learned;
        if (mem == null) return;
        var wanted = ids.ToHashSet();
        if (wanted.Count == 0) return;
        foreach (var a in _db.GetActivitiesForDate(date).Where(a => wanted.Contains(a.Id)))
            mem.RememberForDate(date, a.ProcessName, a.WindowTitle, a.Detail, project);
    }

    /// <summary>
    /// Clearing (Unallocated) is a user override of the day: forget any remembered override for
    /// these exact activity rows so the next resolve doesn't silently re-apply the old project the
    /// user just rejected.
    /// </summary>
    private void ForgetDailyAllocations(string date, IEnumerable<long> ids)
    {
        var mem = ProjectResolver.Learned;
        if (mem == null) return;
        var wanted = ids.ToHashSet();
        if (wanted.Count == 0) return;
        foreach (var a in _db.GetActivitiesForDate(date).Where(a => wanted.Contains(a.Id)))
            mem.ForgetForDate(date, a.ProcessName, a.WindowTitle, a.Detail);
    }

    /// <summary>
    /// Activity ids inside a block the user decided on the timesheet. Allocations and clears in
    /// Tally never touch them.
    /// </summary>
    private HashSet<long> GetProtectedActivityIds(string dateStr)
    {
        // The filter matches the locked blocks in Load, so protected ids are exactly the
        // activities that Load shows as timesheet-locked.
        var protectedBlocks = _db.GetBlocksForDate(dateStr)
            .Where(b => !b.IsIdle && !b.IsAdditionalTime
                        && TimeBlockPolicy.IsUserTimesheetDecision(b)
                        && !TimeBlockLane.IsMeeting(TimeBlockPolicy.EffectiveLane(b)))
            .ToList();
        // Returning early skips loading the day's activities when no block is decided.
        if (protectedBlocks.Count == 0) return new HashSet<long>();
        return _db.GetActivitiesForDate(dateStr)
            .Where(a => protectedBlocks.Any(b =>
                a.Timestamp >= b.StartTime && a.Timestamp < b.EndTime))
            .Select(a => a.Id)
            .ToHashSet();
    }

    /// <summary>
    /// Tally is the allocation surface and the timesheet must stay synchronised: every block that
    /// holds an affected activity takes the dominant project of its activities as a confirmed manual
    /// pick, and the day is mirrored to the CSV.
    /// </summary>
    private void ReflectToTimesheet(string dateStr, IReadOnlyCollection<long> affectedIds)
    {
        try
        {
            if (affectedIds.Count == 0) return;
            var affected = new HashSet<long>(affectedIds);
            // Activities are re-read after the update so the dominant project reflects the
            // allocation just written.
            var activities = _db.GetActivitiesForDate(dateStr);
            if (activities.Count == 0) return;

            var today = _db.GetBlocksForDate(dateStr);
            bool changed = false;
            foreach (var block in today)
            {
                // Additional-time blocks are not excluded here, unlike in Load and
                // GetProtectedActivityIds.
                if (block.IsIdle || TimeBlockLane.IsMeeting(TimeBlockPolicy.EffectiveLane(block))) continue;
                var inBlock = activities.Where(a => a.Timestamp >= block.StartTime && a.Timestamp < block.EndTime).ToList();
                if (inBlock.Count == 0) continue;
                // Only blocks that hold at least one affected activity are re-derived, so
                // untouched blocks keep their current project.
                int hit = inBlock.Count(a => affected.Contains(a.Id));
                if (hit == 0) continue;
                // Never override a user-confirmed block.
                if (TimeBlockPolicy.IsUserTimesheetDecision(block)) continue;

                // Adopt the dominant project of THIS block's activities.
                string? dominant = inBlock.Where(a => !a.IsIdle && !string.IsNullOrWhiteSpace(a.ProjectName))
                    .GroupBy(a => a.ProjectName!, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(g => g.Count()).FirstOrDefault()?.Key;
                // A block whose activities all lack a project is left as it is when allocating.
                // Clearing handles that case separately.
                if (string.IsNullOrWhiteSpace(dominant)) continue;

                block.ProjectName = dominant;
                block.Confidence = "Manual";
                block.IsConfirmed = true;
                _db.UpdateBlock(block, new TimeBlockMutationContext(
                    "slivers_reflect_allocation", "user", null, "manual_pick", dateStr));
                // This makes sure the chosen project exists in the project list, so the block
                // refers to a known project.
                _db.EnsureProject(dominant);
                changed = true;
            }

            if (!changed) return;
            var sync = (System.Windows.Application.Current as App)?.SessionTimesheetSync;
            // With no running App session the blocks are still updated, but the CSV mirror is
            // skipped.
            if (sync == null) return;
            var dayBlocks = _db.GetBlocksForDate(dateStr).Where(x => !x.IsIdle).ToList();
            sync.SyncDayToCsv(dateStr, dayBlocks);

            Logger.Info($"[Tally] allocation reflected onto the timesheet for {dateStr}.");
        }
        catch (Exception ex) { Logger.Warn($"[Tally] timesheet reflection failed for {dateStr}: {ex.Message}"); }
    }

    /// <summary>
    /// Clear: every block that holds an affected activity is re-derived from its remaining
    /// activities — their dominant project as a confirmed manual pick, or an unconfirmed Unknown
    /// block when nothing allocated remains — and the day is mirrored to the CSV.
    /// </summary>
    private void ReflectUnallocationToTimesheet(
        string dateStr, IReadOnlyCollection<long> affectedIds)
    {
        try            {
            if (affectedIds.Count == 0) return;
            var affected = new HashSet<long>(affectedIds);
            var activities = _db.GetActivitiesForDate(dateStr);
            if (activities.Count == 0) return;

            var today = _db.GetBlocksForDate(dateStr);
            bool changed = false;
            foreach (var block in today)
            {
                if (block.IsIdle || TimeBlockLane.IsMeeting(TimeBlockPolicy.EffectiveLane(block))) continue;
                var inBlock = activities.Where(a => a.Timestamp >= block.StartTime && a.Timestamp < block.EndTime).ToList();
                if (inBlock.Count == 0) continue;
                int hitAffected = inBlock.Count(a => affected.Contains(a.Id));
                if (hitAffected == 0) continue;
                if (TimeBlockPolicy.IsUserTimesheetDecision(block)) continue;
                string? dominant = inBlock.Where(a => !a.IsIdle && !string.IsNullOrWhiteSpace(a.ProjectName))
                    .GroupBy(a => a.ProjectName!, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(g => g.Count()).FirstOrDefault()?.Key;

                if (string.IsNullOrWhiteSpace(dominant))
                {
                    bool alreadyCleared = string.IsNullOrWhiteSpace(block.ProjectName)
                                          && !block.IsConfirmed
                                          && string.Equals(block.Confidence, "Unknown", StringComparison.OrdinalIgnoreCase);
                    // Blocks that are already cleared, or already match the re-derived project,
                    // are skipped so no write or CSV sync happens for them.
                    if (alreadyCleared) continue;
                    block.ProjectName = null;
                    block.Confidence = "Unknown";
                    block.IsConfirmed = false;
                }
                else
                {
                    if (string.Equals(dominant, block.ProjectName, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(block.Confidence, "Manual", StringComparison.OrdinalIgnoreCase)
                        && block.IsConfirmed)
                        continue;
                    block.ProjectName = dominant;
                    block.Confidence = "Manual";
                    block.IsConfirmed = true;
                    _db.EnsureProject(dominant);
                }

                _db.UpdateBlock(block, new TimeBlockMutationContext(
                    "slivers_reflect_clear", "user", null, "clear_allocation", dateStr));
                changed = true;
            }

            if (!changed) return;
            var sync = (System.Windows.Application.Current as App)?.SessionTimesheetSync;
            if (sync == null) return;
            var dayBlocks = _db.GetBlocksForDate(dateStr).Where(x => !x.IsIdle).ToList();
            sync.SyncDayToCsv(dateStr, dayBlocks);
            Logger.Info($"[Tally] clear reflected onto the timesheet for {dateStr}.");
        }
        catch (Exception ex) { Logger.Warn($"[Tally] timesheet clear reflection failed for {dateStr}: {ex.Message}"); }
    }

    /// <summary>After slivers change, refresh their colours and the project palette.</summary>
    private void Recompute(TallyDay day)
    {
        var colorCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in day.Slivers)
            s.Color = s.IsIdle ? IdleColor :
                      s.ProjectName == null ? UnallocColor :
                      ColorFor(s.ProjectName, colorCache);
        day.Projects.Clear();
        // All totals are reset before the rollup is rebuilt. The loops below repeat Load's rollup
        // and must stay in step with it.
        day.UnallocatedHours = day.IdleHours = day.AllocatedHours = day.TotalHours = 0;
        var byProject = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in day.Slivers)
        {
            var key = s.IsIdle ? "Idle" : (s.ProjectName ?? "Unallocated");
            byProject[key] = byProject.GetValueOrDefault(key) + s.Hours;
            day.TotalHours += s.Hours;
            if (s.IsIdle) day.IdleHours += s.Hours;
            else if (s.ProjectName == null) day.UnallocatedHours += s.Hours;
            else day.AllocatedHours += s.Hours;
        }
        foreach (var kv in byProject.OrderByDescending(k => k.Value))
        {
            var color = kv.Key == "Idle" ? IdleColor :
                        kv.Key == "Unallocated" ? UnallocColor :
                        ColorFor(kv.Key, colorCache);
            day.Projects.Add(new TallyProject { Name = kv.Key, Color = color, Hours = kv.Value });
        }
    }

    // --- helpers ---------------------------------------------------------------

    private static (string tag, string signal) ParseSignal(ActivityRecord a)
    {
        var bits = AppSignal.Parse(a.Detail);
        // Without a parseable app signal, both tag and signal are empty, which the label and key
        // logic treat as not app time.
        return bits == null ? ("", "") : (bits.Value.Item1, bits.Value.Item2);
    }

    /// <summary>
    /// Project for one low-level sliver, or null (unallocated). Credit chain: a known stored project
    /// with a Learned/Manual/Confirmed confidence → a project folder in the detail or title → any
    /// other known stored project → a remembered rule for this exact tag+signal → a guess from the
    /// signal text. Idle and user-cleared activities get no project.
    /// </summary>
    private static string? ResolveProject(ActivityRecord a, string tag, string signal)
    {
        if (a.IsIdle) return null; // pause/idle rendered as a visible grey gap, not a fake project row
        // A user clear is not an allocation candidate.
        if (TimeBlockPolicy.IsUserClearedActivityConfidence(a.Confidence)) return null;
        bool hasStored = !string.IsNullOrWhiteSpace(a.ProjectName)
                         && ProjectResolver.IsKnownProject(a.ProjectName);
        // A stored project is only trusted ahead of a folder match when the user or a rule set it.
        // Any other stored confidence ranks below a folder found in the detail or title.
        bool storedRunTrusted = hasStored && (a.Confidence == "Learned"
            || a.Confidence == "Manual"
            || a.Confidence == "Confirmed");
        if (storedRunTrusted) return a.ProjectName;
        string? byIdentity = ProjectResolver.MatchProjectFolder(a.Detail)
            ?? ProjectResolver.MatchProjectFolder(a.WindowTitle);
        if (byIdentity != null) return byIdentity;
        if (hasStored) return a.ProjectName;

        if (!string.IsNullOrEmpty(signal))
        {
            string? mem = ProjectResolver.Learned?.Lookup(tag, signal, a.Date);
            if (!string.IsNullOrEmpty(mem)) return mem;
            string? byText = ProjectResolver.GuessProjectFromText(signal);
            if (!string.IsNullOrEmpty(byText)) return byText;
        }
        return null;
    }

    /// <summary>Human label for a low-level sliver: the cleaned detail, else process·title.</summary>
    private static string BuildLabel(ActivityRecord a, string tag, string signal, string? proj)
    {
        if (!string.IsNullOrEmpty(tag) && !string.IsNullOrEmpty(signal))
        {
            var c = signal;
            if (c.StartsWith("subj:"))
            {
                c = c[5..];
                var i = c.IndexOf("|from:", StringComparison.Ordinal);
                // The separator "|from:" is six characters long, so c[(i + 6)..] is the text after
                // it. For example, "Budget|from:Kim" becomes "Budget — Kim".
                if (i >= 0) c = c[..i] + " — " + c[(i + 6)..];
            }
            else if (c.StartsWith("from:"))
            {
                c = c[5..];
            }
            return $"{tag} · {c}";
        }
        var detail = a.Detail ?? "";
        if (detail.Length > 0) return detail;
        return $"{a.ProcessName} · {a.WindowTitle}";
    }

    private static readonly string[] Palette =
    {
        "#7C3AED", "#2563EB", "#059669", "#D97706", "#DC2626", "#0891B2",
        "#DB2777", "#65A30D", "#9333EA", "#0D9488", "#EA580C", "#4F46E5",
        "#16A34A", "#CA8A04", "#E11D48", "#0284C7"
    };

    private static string ColorFor(string name, Dictionary<string, string> cache)
    {
        if (cache.TryGetValue(name, out var c)) return c;
        unchecked
        {
            int h = 0;
            // Adding 31 times the hash plus each char and masking to 31 bits keeps h non-negative,
            // so the modulo is a valid palette index. The same name therefore always maps to the
            // same colour across loads, and the comparer is case-insensitive but the hash is not,
            // so "Alpha" and "alpha" can get different colours when looked up in separate caches.
            foreach (char ch in name) h = (h * 31 + ch) & 0x7FFFFFFF;
            c = Palette[h % Palette.Length];
        }
        cache[name] = c;
        return c;
    }
}
