/*
 * Clears the old copy of a synced folder left on this computer after a takeover, and reports on
 * old copies other computers still hold. RunStaleSlice moves the planned files in time-boxed
 * batches to a recycle bin, or to a held Removed copies store when that is allowed.
 * FinishStaleCopy then takes a record and the kept items, tidies emptied folders, writes the kept
 * list and this computer's card, saves the record and logs the result. OldCopiesFor reads the
 * cards of finished takeovers through a thirty-second memo, and PurgeRemovedCopiesIfDue trims the
 * held store at most once a day.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syderio.Modules.FloSync.Services;

public sealed partial class TakeoverEngine
{
    /// <summary>
    /// Writes indented JSON and stores enums by name rather than by number.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
    public static readonly TimeSpan MaxUpdateHold = TimeSpan.FromHours(48);
    public static readonly TimeSpan ScanProgressMaxAge = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan NewerBy = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Outcome of moving a failed copy aside beside a synced folder.
    /// <see cref="Complete"/> says whether everything such a copy holds has been
    /// accounted for.
    /// </summary>
    public sealed record SetAsideResult(List<TakeoverSetAside> Moved, int Pending, string Problem, bool Complete = true);
    public static readonly string[] ExtraIgnorePatterns = { "/.sync", "*.!sync" };
    public static readonly TimeSpan StatusFailLogEvery = TimeSpan.FromHours(1);

    private static bool SamePath(string a, string b)
    {
        // Only a is normalised; b is compared exactly as given apart from letter case, so callers
        // must pass it already full and without a trailing backslash. A null a, or a path
        // GetFullPath rejects, yields false.
        try { return a != null && string.Equals(Path.GetFullPath(a).TrimEnd('\\'), b, StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary>
    /// The folders THIS installation synchronises that belong to an estate's subtree.
    /// </summary>
    private List<string> FloSyncFoldersInside(FloSyncFolder e, TakeoverContext c, string full)
    {
        // Gathers paths from two sources, the engine's folder list and the configured paths,
        // without removing duplicates, so one folder can appear twice.
        List<string> paths = new();
        string prefix = FloSyncAccess.CanonPath(e.RelativePath);
        foreach (FloSyncFolder f in c.List)
        {
            // The estate's own folder is excluded because only strictly nested relative paths
            // count.
            if (FloSyncAccess.StrictlyInside(prefix, FloSyncAccess.CanonPath(f.RelativePath)))
            {
                paths.Add(PathOf(f));
            }
        }
        // The trailing backslash stops a sibling such as C:\AB from matching the root C:\A.
        string root = full + "\\";
        foreach (string configured in c.Configured.Values)
        {
            try
            {
                // A configured path that cannot be resolved is skipped by the empty catch rather
                // than failing the whole list.
                string item = Path.GetFullPath(configured).TrimEnd('\\');
                if (item.StartsWith(root, StringComparison.OrdinalIgnoreCase)) { paths.Add(item); }
            }
            catch { }
        }
        return paths;
    }

    private TakeoverEngine.StaleSlice RunStaleSlice(FloSyncFolder e, StaleCopyPlan plan)
    {
        // Without an injected bin, the shell Recycle Bin is used.
        IStaleCopyBin bin = _opt.StaleCopyBin ?? new ShellRecycleBin();
        RemovedCopiesStore held = new(_opt.RemovedCopiesRoot ?? RemovedCopiesStore.DefaultRoot, () => Now);
        string backdrop = Root.TrimEnd('\\') + "\\";
        // holdInside is true only when the held store's root lies outside Root. The appended
        // backslashes keep a prefix match from passing for nesting. When it is false, a file the
        // bin refuses is kept as InUse rather than moved into the store.
        bool holdInside = !(held.Root + "\\").StartsWith(backdrop, StringComparison.OrdinalIgnoreCase);
        var pass = Stopwatch.StartNew();
        int toBin = 0, inHeld = 0;
        List<StaleKeptItem> kept = new();
        foreach (StaleClearItem[] batch in plan.Clear.Chunk(TakeoverEngine.StaleCopyBatch))
        {
            // The budget is checked before each batch, never inside one. This is the only return
            // that passes true as the fourth value, so the caller can tell the time ran out rather
            // than the work being done.
            if (pass.Elapsed > _opt.StaleCopyPassBudget) { return new(toBin, inHeld, kept, true, ""); }
            List<StaleClearItem> ready = new();
            foreach (StaleClearItem item in batch)
            {
                try
                {
                    FileInfo info = new(item.FullPath);
                    // A file is moved only if it still has the planned size and write time and
                    // does not look like a placeholder. A changed file is kept as Changed. A file
                    // that no longer exists is dropped silently, counted neither as moved nor as
                    // kept.
                    if (info.Exists && info.Length == item.Size && info.LastWriteTimeUtc == item.ModifiedUtc
                        && !StaleCopyPlanner.MaybePlaceholder(info.Attributes))
                    {
                        ready.Add(item);
                        continue;
                    }
                    if (info.Exists) { kept.Add(new(item.RelativePath, StaleKeepReason.Changed)); }
                }
                catch { kept.Add(new(item.RelativePath, StaleKeepReason.Unreadable)); }
            }
            // A batch where nothing passed the check makes no call to the bin.
            if (ready.Count == 0) { continue; }
            // The whole batch goes in one call, and answers are matched to files purely by
            // position.
            IReadOnlyList<BinPut> results = bin.PutMany(ready.Select(r => r.FullPath).ToList());
            // Recycle Bin answers that do not match the ITEMS the engine asked for would
            // land against the wrong files below. Stopping is the visible, resumable answer.
            if (results.Count != ready.Count)
            {
                return new(toBin, inHeld, kept, false, "the Recycle Bin gave an answer that does not fit, so FloSync stopped");
            }
            // Index at pairs ready[at] with results[at], which relies on the count check above.
            for (int at = 0; at < ready.Count; at++)
            {
                StaleClearItem item = ready[at];
                BinPut result = results[at];
                if (result.State == BinPutState.Done) { toBin++; continue; }
                if (result.State == BinPutState.Lost)
                {
                    // The file is gone and so is its Recycle Bin entry: stop here instead of
                    // draining the remaining files into the same refusal.
                    return new(toBin, inHeld, kept, false, item.RelativePath + " left the folder but Windows did not show it in the Recycle Bin, so FloSync stopped clearing the old copy");
                }
                if (!holdInside)
                {
                    kept.Add(new(item.RelativePath, StaleKeepReason.InUse));
                    continue;
                }
                // A file the bin did not take is offered to the held store under the estate's
                // name.
                BinPut fallback = held.Put(item.FullPath, item.RelativePath, e.Name);
                if (fallback.State == BinPutState.Done) { inHeld++; continue; }
                if (fallback.State == BinPutState.Lost)
                {
                    return new(toBin, inHeld, kept, false, item.RelativePath + " could not be put in Syderio's Removed copies and is not in its place any more, so FloSync stopped clearing the old copy (" + fallback.Message + ")");
                }
                // Holding this one out is what leaves the others reachable, and the
                // next scan continues with exactly what is safe to move.
                kept.Add(new(item.RelativePath, StaleKeepReason.InUse));
            }
        }
        // All batches were handled within the budget, so the slice reports no time-out and no
        // problem.
        return new(toBin, inHeld, kept, false, "");
    }

    /// <summary>
    /// Ends the handling of an estate's old copy: removes the emptied folders, writes the list of
    /// kept files, the record and the card, and logs what was cleared and what was kept.
    /// </summary>
    private void FinishStaleCopy(FloSyncFolder e, TakeoverContext c, string dir, string full, IReadOnlyCollection<string> skip, List<StaleKeptItem> kept, StaleCopyRecord rec, string problem, TakeoverPass pass)
    {
        if (problem.Length == 0)
        {
            // Emptied folders are removed only when clearing finished without a problem, and any
            // failure while removing them is ignored.
            try { StaleCopyPlanner.RemoveEmptyFolders(full, skip); } catch { }
        }
        // Only the first 50 kept names go into the record; the full list goes to the kept file.
        var keptPaths = kept.Take(50).Select(k => k.RelativePath).ToList();
        string keptFile = WriteKeptList(dir, c, e, kept);
        rec = rec with { DoneUtc = Now, Kept = kept.Count, KeptNames = keptPaths, Problem = problem };
        StaleCopyNote note = NoteOf(rec, keptFile);
        // The card is written after the note is built so it carries the final counts. Whether it
        // was written is stored in the record.
        rec = rec with { CardWritten = WriteStaleCard(e, c, dir, note) };
        SaveStaleRecord(e, rec);
        string removedFolder = new RemovedCopiesStore(_opt.RemovedCopiesRoot ?? RemovedCopiesStore.DefaultRoot).FolderOf(e.Name);
        // The cleared line is produced only when at least one file went to the bin or the held
        // store.
        string clearedLine = rec.ToBin + rec.Held > 0 ? TakeoverStaleCopies.RemovedLine(e.Name, rec.ToBin, rec.Held, removedFolder) : "";
        string keptLine = TakeoverStaleCopies.KeptLine(e.Name, kept);
        if (clearedLine.Length > 0) { FloSyncLog.WriteInfo("[FloSync] " + clearedLine); }
        if (keptLine.Length > 0) { FloSyncLog.WriteInfo("[FloSync] " + keptLine + (keptFile.Length > 0 ? " (the whole list: " + Path.Combine(dir, keptFile) + ")" : "")); }
        if (problem.Length > 0) { FloSyncLog.WriteWarn("[FloSync] clearing the old copy of " + e.Name + " on this PC stopped: " + problem + "."); }
        // The summary joins whichever of the cleared and kept lines are non-empty with a single
        // space.
        pass.StaleCopies.Add(new(e.Id, e.Name, e.RelativePath, rec.ToBin, rec.Held, kept.Count, string.Join(" ", new[] { clearedLine, keptLine }.Where(s => s.Length > 0)), problem));
    }

    private static StaleCopyNote NoteOf(StaleCopyRecord rec, string keptFile)
    {
        // Names the destinations actually used, for example "Recycle Bin" when only ToBin is above
        // zero.
        string where = rec.ToBin > 0 && rec.Held > 0 ? "Recycle Bin and Removed copies"
            : rec.Held > 0 ? "Removed copies"
            : rec.ToBin > 0 ? "Recycle Bin" : "";
        // A record without DoneUtc falls back to DateTime.UtcNow, not the engine's Now.
        return new StaleCopyNote(rec.ToBin + rec.Held, rec.ToBin, rec.Held, rec.Kept, rec.KeptNames, where, rec.Problem, rec.DoneUtc ?? DateTime.UtcNow, keptFile);
    }

    private static string SafeName(string x)
    {
        char[] bad = Path.GetInvalidFileNameChars();
        // Each character invalid in a file name becomes an underscore, so "a/b" gives "a_b".
        return string.Concat(x.Select(ch => bad.Contains(ch) ? '_' : ch));
    }

    /// <summary>
    /// Writes the list of files this computer kept of the old copy beside the cards, or removes it
    /// when nothing was kept. Returns the file name, empty when there is no list.
    /// </summary>
    private string WriteKeptList(string dir, TakeoverContext c, FloSyncFolder e, IReadOnlyList<StaleKeptItem> kept)
    {
        // The name is built from machine and user, so each computer writes its own list in the
        // shared folder.
        string name = SafeName(c.Machine) + "__" + SafeName(c.UserLabel) + ".kept.txt";
        string path = Path.Combine(dir, name);
        try
        {
            if (kept.Count == 0)
            {
                // With nothing kept, an earlier list is deleted so no outdated list remains beside
                // the cards.
                if (File.Exists(path)) { File.Delete(path); }
                return "";
            }
            Directory.CreateDirectory(dir);
            List<string> lines = new()
            {
                "Files of the old copy of " + e.Name + " on " + c.Machine + " (" + c.UserLabel + ") that were kept on that computer, " + Now.ToLocalTime().ToString("d MMM yyyy HH:mm") + ".",
                "They are not on the server in the same version. A person decides what happens with them.",
                ""
            };
            lines.AddRange(kept.Select(k => k.RelativePath + "\t" + TakeoverStaleCopies.ReasonText(k.Why)));
            // The list is written to a .tmp file and then moved over the target, so a reader never
            // sees a half-written list.
            File.WriteAllLines(path + ".tmp", lines);
            File.Move(path + ".tmp", path, true);
            return name;
        }
        catch (Exception ex)
        {
            // A failure is logged once and returns an empty name, so the note then points to no
            // list.
            LogOnce("the list of kept files of " + e.Name + " could not be written: " + ex.Message, true);
            return "";
        }
    }

    private bool WriteStaleCard(FloSyncFolder e, TakeoverContext c, string dir, StaleCopyNote note)
    {
        // Without a device id no card is written, and false is recorded.
        if (string.IsNullOrEmpty(c.MyDeviceId)) { return false; }
        bool? stillHas;
        // If the check throws, stillHas becomes null, meaning unknown, instead of aborting the
        // card.
        try { stillHas = ResilioStillHas(e); }
        catch { stillHas = null; }
        // The card reports the NotHere phase with zero counts and carries the stale-copy note.
        TakeoverStatusFile card = new(c.MyDeviceId.ToUpperInvariant(), c.Machine, c.UserLabel, e.Id, TakeoverPhase.NotHere, 0, 0, 0,
            Array.Empty<TakeoverClash>(), "", Now, 0, JoinActivity.None, -1, "", 0, stillHas, note, null, null, null, null, null, null, null);
        try
        {
            // An injected writer, when set, replaces the default status-file writer.
            if (_opt.WriteStatus != null) { _opt.WriteStatus(dir, card); }
            else { TakeoverStatusFiles.WriteOwn(dir, card); }
            return true;
        }
        catch (Exception ex)
        {
            LogOnce("the move card of " + e.Name + " could not be written (tried again later): " + ex.Message, true);
            return false;
        }
    }

    /// <summary>
    /// Old copies that computers still hold (kept files or a problem) for finished takeovers. The
    /// cards of one estate are read from disk at most every thirty seconds.
    /// </summary>
    private IReadOnlyList<OldCopyView> OldCopiesFor(IEnumerable<FloSyncFolder> takeovers, TakeoverContext c)
    {
        List<OldCopyView> views = new();
        foreach (FloSyncFolder e in takeovers)
        {
            try
            {
                string? folder = StatusFolder(e.Id);
                // Estates with no status folder, or whose takeover is not finished, are skipped.
                if (folder == null || !TakeoverStatusFiles.IsFinished(folder)) { continue; }
                DateTime now = Now;
                List<TakeoverStatusFile> cards;
                lock (_oldCopyCards)
                {
                    // The memo is reused only when it is under thirty seconds old. A clock that
                    // went backwards (now before At) forces a fresh read.
                    if (_oldCopyCards.TryGetValue(e.Id, out (List<TakeoverStatusFile> Cards, DateTime At) memo)
                        && now >= memo.At && now - memo.At < TimeSpan.FromSeconds(30))
                    {
                        cards = memo.Cards;
                    }
                    else
                    {
                        cards = TakeoverStatusFiles.ReadAll(folder, now);
                        _oldCopyCards[e.Id] = (cards, now);
                    }
                }
                foreach (TakeoverStatusFile s in cards)
                {
                    StaleCopyNote? note = s.StaleCopy;
                    if (note == null) { continue; }
                    // Cards that kept nothing and report no problem produce no view.
                    if (note.Kept == 0 && string.IsNullOrWhiteSpace(note.Problem)) { continue; }
                    // When no device matches, FirstOrDefault yields the default tuple whose label
                    // is null, so the card's machine name is used instead.
                    string? label = c.Devices.FirstOrDefault(d => string.Equals(d.Item1, s.DeviceId, StringComparison.OrdinalIgnoreCase)).Item2;
                    if (string.IsNullOrWhiteSpace(label)) { label = s.Machine; }
                    // The kept-list path is used only when the card's name is a bare file name
                    // ending in .kept.txt. A name with directory parts gives no path.
                    string keptList = note.KeptListFile.Length > 0
                        && note.KeptListFile == Path.GetFileName(note.KeptListFile)
                        && note.KeptListFile.EndsWith(".kept.txt", StringComparison.OrdinalIgnoreCase)
                            ? Path.Combine(folder, note.KeptListFile) : "";
                    views.Add(new OldCopyView(e.Id, e.Name, s.DeviceId, label, note.Removed, note.Kept, keptList, note.Problem, s.UpdatedUtc));
                }
            }
            catch { }
        }
        return views;
    }

    /// <summary>Deletes day folders of the removed copies store, at most once a day and never on a server.</summary>
    private void PurgeRemovedCopiesIfDue()
    {
        if (IsServerSite) { return; }
        DateTime now = Now;
        // A current time earlier than the last purge also counts as due.
        if (now >= _removedPurgedUtc && now - _removedPurgedUtc < TimeSpan.FromDays(1)) { return; }
        // The timestamp is set before the attempt, so a failed purge is not retried until a day
        // later.
        _removedPurgedUtc = now;
        try
        {
            string root = _opt.RemovedCopiesRoot ?? RemovedCopiesStore.DefaultRoot;
            if (!Directory.Exists(root)) { return; }
            int purged = new RemovedCopiesStore(root, () => now).Purge();
            if (purged > 0)
            {
                FloSyncLog.WriteInfo("[FloSync] " + purged + " day folder(s) of Syderio's Removed copies older than " + 30 + " days were deleted.");
            }
        }
        catch (Exception ex)
        {
            LogOnce("Syderio's Removed copies could not be tidied: " + ex.Message, true);
        }
    }

    /// <summary>State recorded for one estate touched by the engine.</summary>
    public sealed record TakeoverStoredState
    {
        public string Name { get; init; } = "";
        public TakeoverFolderState State { get; init; } = new();
        public StaleCopyRecord? StaleCopy { get; init; }
    }

    /// <summary>
    /// Results of the pass that RETURNS copies that were set aside for a waiting computer to a root
    /// that has come in since. Shaped like <see cref="SetAsideResult"/>.
    /// </summary>
    public sealed record ReturnResult(List<TakeoverSetAside> Items, int Returned, int Waiting, List<string> Problems);
}
