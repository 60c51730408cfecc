using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Syderio.Data;
using Syderio.Models;
using Syderio.Services;

namespace Syderio.Modules.TimeTracker.Services;

/// <summary>
/// Notices and repair for times that were not the right person's.
///
/// Two things here, and they are kept apart on purpose.
///
/// A NOTICE names days to look at. It never says who the time was actually for. The
/// identity on a session is the person revalidated at that moment, and people use each
/// other's computer constantly; someone sat at their desk half an hour and the rest of
/// somebody's work that day. The name may be the trigger for finding the days, it is not
/// the proof of anything.
///
/// The REPAIR is narrower: it moves only time for which there is on the
/// record who it really was, and only to that person, and only when everything adds up.
/// Those days still need a human eye, so they are written down where that person sees
/// them on next sign-in.
/// </summary>
internal static class VisitorTimeMigration
{
    public const string LegacyDoneSettingKey = "VisitorHours.LegacyReviewDone";

    /// <summary>
    /// Where the days behind a sign-in notice are kept.
    /// Kept as a list of days because a single notice can need several, and a
    /// fresh notice must not cover over one that is still open.
    /// </summary>
    public static string ReviewFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Syderio", "TimesheetReview");

    /// <summary>
    /// Timetracker keeps records it could not deliver by the day they belong to, in its own
    /// folder, and names each day in nothing you can see. If the delivery problem ran while
    /// the wrong identity was signed in, those days sit there not knowing it. Find them.
    ///
    /// The cut is the day the earliest folder of another identity was created: nothing
    /// queued for this person before that day is among the days this looks at. Earlier
    /// than that has to be left alone or it flags their good days as wrong.
    /// </summary>
    public static List<VisitorReviewDay> FindLegacyReviewDays(string queueRoot, string ownerId)
    {
        var found = new List<VisitorReviewDay>();
        try
        {
            // A malformed owner id or a missing queue folder yields an empty list rather than an
            // error; the caller cannot tell these apart from "nothing found".
            if (!Guid.TryParse(ownerId, out var owner) || !Directory.Exists(queueRoot)) return found;

            DateTime? cut = null;
            foreach (var dir in Directory.EnumerateDirectories(queueRoot))
            {
                var name = Path.GetFileName(dir);
                // Not a person: the folder of identities that could not be worked out,
                // and any stray files. Only real identities count.
                if (!Guid.TryParseExact(name, "N", out var idn) || idn == owner || idn == Guid.Empty) continue;
                // Creation time is taken as a whole local day, so the cut is inclusive: a file
                // dated the same day as the earliest other folder is listed.
                var written = Directory.GetCreationTime(dir).Date;
                if (cut is null || written < cut) cut = written;
            }
            // No other identity's folder exists, so there is no cut and nothing on this computer
            // can have been queued under the wrong person.
            if (cut is null) return found;

            var ownerDir = Path.Combine(queueRoot, owner.ToString("N"));
            if (!Directory.Exists(ownerDir)) return found;
            // Names are zero-padded yyyy-MM-dd, so ordinal order is date order; the glob can still
            // match names like "abcd-ef-gh.json", which the exact parse below drops.
            foreach (var f in Directory.EnumerateFiles(ownerDir, "????-??-??.json").OrderBy(static x => x, StringComparer.Ordinal))
            {
                var date = Path.GetFileNameWithoutExtension(f);
                if (DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var d) && d.Date >= cut.Value)
                {
                    found.Add(new VisitorReviewDay(date,
                        "Queued while someone other than you may have been signed in on this computer. " +
                        "Kept with you. Check it."));
                }
            }
        }
        catch (Exception ex)
        {
            Syderio.Helpers.Logger.Warn("[VisitorHours] queued days not checked: " + ex.Message);
        }
        return found;
    }

    /// <summary>The days on file for a sign-in notice.</summary>
    public static List<VisitorReviewDay> ReadReviewDays(string folder)
    {
        try
        {
            var path = Path.Combine(folder, "review-days.json");
            if (!File.Exists(path)) return new List<VisitorReviewDay>();
            // A file holding "null" gives an empty list; a read or parse failure is logged and
            // also gives an empty list, which AddReviewDays would then overwrite with only the new
            // days.
            return JsonSerializer.Deserialize<List<VisitorReviewDay>>(File.ReadAllText(path), Json)
                   ?? new List<VisitorReviewDay>();
        }
        catch (Exception ex)
        {
            Syderio.Helpers.Logger.Warn("[VisitorHours] review list not read: " + ex.Message);
            return new List<VisitorReviewDay>();
        }
    }

    /// <summary>Add days to the ones already on file, without making two of one day.</summary>
    public static void AddReviewDays(string folder, IEnumerable<VisitorReviewDay> days)
    {
        var existing = ReadReviewDays(folder);
        // Duplicates are judged by date string alone; an incoming day whose date is already on
        // file is dropped even if its text differs, so an earlier notice is never replaced.
        var have = new HashSet<string>(existing.Select(d => d.Date), StringComparer.Ordinal);
        var added = false;
        foreach (var d in days)
        {
            if (!have.Add(d.Date)) continue;
            existing.Add(d);
            added = true;
        }
        // Nothing new means no write, so the file is left untouched.
        if (!added) return;
        try
        {
            Directory.CreateDirectory(folder);
            var target = Path.Combine(folder, "review-days.json");
            // Written to a unique temporary file and then moved over the target, so a crash
            // mid-write never leaves a half-written list in place.
            var tmp = target + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(tmp, JsonSerializer.Serialize(
                existing.OrderBy(static d => d.Date, StringComparer.Ordinal).ToList(), Json));
            File.Move(tmp, target, overwrite: true);
        }
        catch (Exception ex)
        {
            Syderio.Helpers.Logger.Warn("[VisitorHours] review list not saved: " + ex.Message);
        }
    }

    /// <summary>
    /// What the person sees at sign-in. Never names another person: the day may have
    /// two different people working in it.
    /// </summary>
    public static string? ReviewBannerText(IReadOnlyList<VisitorReviewDay> days, DateTime today)
    {
        // Only days from 45 days ago up to today are shown; older, future or unparseable dates
        // stay on file but are left out of the banner.
        var recent = days
            .Where(d => DateTime.TryParseExact(d.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                            DateTimeStyles.None, out var dt)
                        && dt.Date >= today.Date.AddDays(-45) && dt.Date <= today.Date)
            .Select(d => DateTime.ParseExact(d.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture))
            .OrderBy(x => x)
            .ToList();
        // No recent day means no banner at all, signalled by null.
        if (recent.Count == 0) return null;
        // At most six dates are named; with 9 days the text ends "... and 3 more".
        var list = string.Join(", ", recent.Take(6).Select(x => x.ToString("d MMM", CultureInfo.InvariantCulture)));
        if (recent.Count > 6) list += $" and {recent.Count - 6} more";
        return "Someone else may have worked on this computer on " + list + ". "
               + "That time is kept in your timesheet. Please check these days and move any time that is not yours.";
    }

    /// <summary>
    /// Move only what was proven to belong to someone else.
    ///
    /// Proof means all of:
    ///   1. the session record names that person as signed in during that part of the day;
    ///   2. that person's own timesheet can be opened to take the moved time;
    ///   3. that timesheet does not already hold time in the same lane and minute.
    ///
    /// Anything short of that is left alone and recorded in the review list. A block is
    /// never split: the identity given was for the whole session, so a block that runs
    /// past the recorded time cannot be cut on it.
    /// </summary>
    public static VisitorMoveResult MoveProvenVisitorTime(
        SyderioDatabase ownerDb,
        string ownerId,
        string ownerQueueFolder,
        TimesheetSessionLedger ledger,
        Func<string, SyderioDatabase?> openPersonStore,
        string backupFolder,
        string? currentSessionId = null)
    {
        int movedActs = 0, movedBlocks = 0;
        var movedDates = new SortedSet<string>(StringComparer.Ordinal);
        var byPerson = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var review = new List<VisitorReviewDay>();

        var owner = TimesheetPerson.Normalise(ownerId);
        if (owner is null) return new VisitorMoveResult(0, 0, movedDates.ToList(), byPerson, review);

        var runs = ledger.ReadAll();

        foreach (var run in runs)
        {
            if (run.Migrated) continue;
            if (run.Id == currentSessionId) continue;
            if (run.Store != TimesheetStoreKind.Owner) continue;
            var person = TimesheetPerson.Normalise(run.PersonId);
            // Only time recorded under someone other than the owner.
            if (person is null || person == owner) continue;
            // A run with no duration can hold no time, so it is closed off here and never looked
            // at again.
            if (run.LastSeenLocal <= run.StartLocal) { ledger.MarkMigrated(run.Id); continue; }

            // If the owner identity was confirmed at or after the start of this run, the
            // work may have been theirs all along, and moving it would be a guess. Such
            // days are listed for review instead.
            var confirmedLater = runs.Any(o => o.Store == TimesheetStoreKind.Owner
                                                && o.OwnerMirrorAttached
                                                && o.StartLocal >= run.StartLocal
                                                && o.Id != run.Id);
            // The other person's store is opened only when a day gets that far.
            SyderioDatabase? other = null;

            // Walks each local calendar day the run touches; a run from 22:00 to 02:00 the next
            // day gives two days, 22:00-24:00 and 00:00-02:00.
            for (var day = run.StartLocal.Date; day <= run.LastSeenLocal.Date; day = day.AddDays(1))
            {
                var date = day.ToString("yyyy-MM-dd");
                // from/to clip the run to this day, half-open [from, to), so the end of one day is
                // the start of the next and no moment is counted twice.
                var from = run.StartLocal > day ? run.StartLocal : day;
                var to = run.LastSeenLocal < day.AddDays(1) ? run.LastSeenLocal : day.AddDays(1);

                var acts = ownerDb.GetActivitiesForDate(date)
                    .Where(a => a.Timestamp >= from && a.Timestamp < to)
                    .ToList();
                // Blocks are taken if they overlap the window at all; the check further down then
                // refuses the day if any of them reaches outside it, because a block is never
                // split.
                var dayBlocks = ownerDb.GetBlocksForDate(date)
                    .Where(b => b.StartTime < to && b.EndTime > from)
                    .ToList();
                if (acts.Count == 0 && dayBlocks.Count == 0) continue;

                string? blocked = null;
                if (confirmedLater || run.OwnerMirrorAttached)
                    blocked = "may already be in your cloud timesheet";
                else if (dayBlocks.Any(b => b.IsConfirmed))
                    blocked = "you accepted a block in that time";
                else if (dayBlocks.Any(b => b.StartTime < from || b.EndTime > to))
                    blocked = "a block runs past the time the other person was signed in";
                else
                {
                    // Open the other person's store only now that the time has passed the
                    // checks above.
                    other ??= openPersonStore(person);
                    if (other is null)
                        blocked = "the other person's timesheet could not be opened";
                    else
                    {
                        var have = other.GetBlocksForDate(date);
                        // Overlap on the same lane is strict on both ends, so a block ending at
                        // 10:00 and one starting at 10:00 do not clash.
                        if (have.Any(p => dayBlocks.Any(b => SameLane(p, b) &&
                                                              p.StartTime < b.EndTime &&
                                                              p.EndTime > b.StartTime)))
                            blocked = "the other person already has time booked then";
                    }
                }

                if (blocked is not null)
                {
                    review.Add(new VisitorReviewDay(date,
                        $"Time from {from:HH:mm} to {to:HH:mm} was proven to be another person's but was kept with you because {blocked}. Check it."));
                    continue;
                }

                // The backup must exist before anything is inserted or deleted; if it fails the
                // day is kept with the owner and listed.
                if (!WriteBackup(backupFolder, run, person, date, acts, dayBlocks))
                {
                    review.Add(new VisitorReviewDay(date, "Another person's time was kept with you because the backup could not be written. Check it."));
                    continue;
                }

                // Insert before delete, so that a failure between the two leaves the time
                // in both places (recoverable) rather than in neither. Likewise for the
                // queued copies: timetracker keeps anything it could not deliver as a file,
                // and adopting that day later would put the time back on screen with the
                // wrong name. Those copies have to move as well.
                foreach (var a in acts)
                    other!.InsertActivity(new ActivityRecord
                    {
                        Timestamp = a.Timestamp, Date = a.Date, ProcessName = a.ProcessName,
                        WindowTitle = a.WindowTitle, Detail = a.Detail, ProjectName = a.ProjectName,
                        Confidence = a.Confidence, IsIdle = a.IsIdle, Machine = a.Machine,
                        DeepContext = a.DeepContext, CaptureReason = a.CaptureReason
                    });
                // Copies, because InsertBlock sets Id and would throw away the id
                // that DeleteBlock is asked for afterwards.
                var ctx = new TimeBlockMutationContext("visitor_move", "system", null, "session_record", run.Id);
                foreach (var b in dayBlocks)
                {
                    var c = Syderio.Services.TimesheetSync.CloneBlock(b);
                    // Id is cleared so the target store assigns its own; the original b.Id is
                    // still needed for DeleteBlock below.
                    c.Id = 0;
                    other!.InsertBlock(c, ctx);
                }
                // Activity inserts are not checked for conflicts, only blocks are; activities are
                // moved whenever the day passes the block checks.
                ownerDb.DeleteActivitiesByIds(acts.Select(a => a.Id).ToList());
                foreach (var b in dayBlocks) ownerDb.DeleteBlock(b.Id, ctx);

                RemoveFromQueuedDay(ownerQueueFolder, date, dayBlocks);

                movedActs += acts.Count;
                movedBlocks += dayBlocks.Count;
                movedDates.Add(date);
                // Each person maps to the dates moved to them, each date once, in the order met.
                if (!byPerson.TryGetValue(person, out var list)) byPerson[person] = list = new List<string>();
                if (!list.Contains(date)) list.Add(date);
                Syderio.Helpers.Logger.Info(
                    $"[VisitorHours] {date} {from:HH:mm}-{to:HH:mm}: {acts.Count} capture(s) and {dayBlocks.Count} block(s) moved to the person who was signed in.");
            }

            // The run is marked done even when some days were kept for review, so those days are
            // not checked again on a later pass; the review list is what carries them.
            ledger.MarkMigrated(run.Id);
        }

        return new VisitorMoveResult(movedActs, movedBlocks, movedDates.ToList(), byPerson, review);
    }

    private static bool SameLane(TimeBlock a, TimeBlock b) =>
        string.Equals(TimeBlockPolicy.EffectiveLane(a), TimeBlockPolicy.EffectiveLane(b),
                      StringComparison.OrdinalIgnoreCase);

    private static bool WriteBackup(string folder, TimesheetSessionEntry run, string person,
                                    string date, List<ActivityRecord> acts, List<TimeBlock> blocks)
    {
        try
        {
            Directory.CreateDirectory(folder);
            var target = Path.Combine(folder, $"moved-{date}-{run.Id}.json");
            var json = JsonSerializer.Serialize(new { run, person, date, acts, blocks }, Json);
            File.WriteAllText(target, json);
            // The existence check is the only confirmation; the file is not read back.
            return File.Exists(target);
        }
        catch (Exception ex)
        {
            Syderio.Helpers.Logger.Warn("[VisitorHours] backup not written: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Take the moved block out of the owner's queued copy of that day, if there is one.
    /// Done on the exact times and lane that were written, and nothing else in the file
    /// is touched. No file, no queued copy, or nothing matching: nothing is done.
    /// </summary>
    internal static void RemoveFromQueuedDay(string queueFolder, string date, IReadOnlyList<TimeBlock> moved)
    {
        var path = Path.Combine(queueFolder, date + ".json");
        try
        {
            if (!File.Exists(path)) return;
            // This deserialises with default options, unlike the review list and backups, which
            // use the indented shared options.
            var list = JsonSerializer.Deserialize<List<TimeBlock>>(File.ReadAllText(path)) ?? new List<TimeBlock>();
            var before = list.Count;
            // A queued block is removed only on exact start and end times plus a lane match
            // ignoring case; a block whose times were changed since it was queued stays in the
            // file.
            list.RemoveAll(s => moved.Any(m => m.StartTime == s.StartTime && m.EndTime == s.EndTime && SameLane(m, s)));
            // Nothing matched, so the file is not rewritten.
            if (list.Count == before) return;
            var tmp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(tmp, JsonSerializer.Serialize(list));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            Syderio.Helpers.Logger.Warn("[VisitorHours] queued day " + date + " not updated: " + ex.Message);
        }
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
