using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Syderio.Modules.FloSync.Services;

// The take-over logic, kept away from Takeover and the view so it can be tested without the
// tray running and without any Syncthing.
public sealed partial class TakeoverEngine
{
    // The folder's latest 0–100 from `events`, or -1 when there is nothing trustworthy
    // (no such event, the folder is not there, or the last one is older than ScanProgressMaxAge).
    public static int ScanPercentFrom(JsonArray? events, string folderId, DateTime nowUtc)
    {
        if (events is null) return -1;

        JsonObject? newest = null;
        long newestAt = long.MinValue;
        foreach (var node in events.OfType<JsonObject>())
        {
            try
            {
                if (node["type"]?.GetValue<string>() != "FolderScanProgress") continue;
                if (node["data"] is not JsonObject data) continue;
                if (data["folder"]?.GetValue<string>() != folderId) continue;
                // A missing or unreadable id counts as 0, so such an event only wins when no other
                // event of the folder has a higher id.
                long at = (long?)AsNumber(node["id"]) ?? 0;
                if (newest is null || at > newestAt) { newest = node; newestAt = at; }
            }
            catch { continue; }
        }
        if (newest is null) return -1;

        try
        {
            // An unparsable or missing time is not taken as stale; the event is then judged on its
            // numbers alone.
            if (DateTimeOffset.TryParse(newest["time"]?.GetValue<string>(),
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var when)
                && nowUtc - when.UtcDateTime > ScanProgressMaxAge)
                return -1;

            var data = (JsonObject)newest["data"]!;
            double current = AsNumber(data["current"]) ?? -1;
            double total = AsNumber(data["total"]) ?? 0;
            // A zero or negative total, or no current, gives no percentage rather than a division
            // by zero.
            if (total <= 0 || current < 0) return -1;
            // current * 100 / total is floored and clamped, so 37 of 120 gives 30 and a current
            // above total still reports 100.
            return (int)Math.Max(0, Math.Min(100, Math.Floor(current * 100.0 / total)));
        }
        catch { return -1; }
    }

    // A node holds a number either as a JSON number or as text in one.
    private static double? AsNumber(JsonNode? n)
    {
        if (n is not JsonValue v) return null;
        if (v.TryGetValue<double>(out var d)) return d;
        if (v.TryGetValue<long>(out var l)) return l;
        if (v.TryGetValue<int>(out var i)) return i;
        // The text of a JSON string keeps its quotes in ToJsonString, so they are trimmed before
        // parsing with the invariant culture.
        return double.TryParse(v.ToJsonString().Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }

    // Whether the folder holds any real file: .stignore, stand-ins and cloud placeholders do not
    // count, and the look stops (answering no) after RealFileLookLimit entries.
    public static bool HasRealFiles(string path)
    {
        int visited = 0;
        var queue = new Stack<string>();
        queue.Push(path);

        while (queue.Count > 0)
        {
            var dir = queue.Pop();
            string[] files;
            string[] dirs;
            try
            {
                files = Directory.GetFiles(dir);
                dirs = Directory.GetDirectories(dir);
            }
            catch
            {
                // An unreadable folder is passed over, not treated as holding files.
                continue;
            }

            foreach (var f in files)
            {
                // The limit counts files and sub-folders together, so a large folder whose first
                // real file lies deep is reported as empty.
                if (++visited > RealFileLookLimit) return false;

                string name = Path.GetFileName(f);
                if (name == ".stignore") continue;
                if (IsIgnoredStandIn(name)) continue;

                // A file with the Cloud Files tag is not real either: it is a placeholder the
                // cloud keeps.
                if (AccessWipe.IsCloudFilesTag(AccessWipe.ReparseTagOf(f))) continue;

                return true;
            }

            foreach (var sub in dirs)
            {
                if (++visited > RealFileLookLimit) return false;
                if (SkipDir(Path.GetFileName(sub))) continue;

                // A sub-folder that is some other reparse point (a link or junction) is not
                // followed; a cloud placeholder folder is looked into.
                uint tag = AccessWipe.ReparseTagOf(sub);
                // A tag of 0 means an ordinary folder; any other tag that is not Cloud Files is a
                // link or junction and is left out.
                if (tag != 0 && !AccessWipe.IsCloudFilesTag(tag)) continue;

                queue.Push(sub);
            }
        }

        return false;
    }

    // Files that are not content: lock markers and temporary files.
    private static bool IsIgnoredStandIn(string name) =>
        name.EndsWith(".rsls", StringComparison.OrdinalIgnoreCase) ||
        name.StartsWith("~$", StringComparison.Ordinal) ||
        name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) ||
        name.EndsWith(".!sync", StringComparison.OrdinalIgnoreCase);

    private static bool SkipDir(string name) =>
        name == ".sync" || name == ".stfolder" || name == ".stversions" ||
        string.Equals(name, "_gsdata_", StringComparison.OrdinalIgnoreCase);

    private static IEnumerable<string> EnumerateFiles(string root, Func<string, bool>? skipDir = null)
    {
        var stack = new Stack<(string Dir, string Rel)>();
        stack.Push((root, ""));
        while (stack.Count > 0)
        {
            var (dir, rel) = stack.Pop();
            string[] files = Array.Empty<string>();
            string[] dirs = Array.Empty<string>();
            try
            {
                files = Directory.GetFiles(dir);
                dirs = Directory.GetDirectories(dir);
            }
            catch { /* unreadable folder */ }

            foreach (var f in files) yield return f;

            // Synthetic folders such as "_gsdata_" and Syncthing's own are never walked.
            foreach (var d in dirs)
            {
                string name = Path.GetFileName(d);
                if (SkipDir(name)) continue;
                // Relative paths use backslashes and stay empty for the root, matching what the
                // walk filter and the rename ledger compare.
                string sub = rel.Length == 0 ? name : rel + "\\" + name;
                if (skipDir is not null)
                {
                    bool skip;
                    // A filter that throws walks the folder instead of leaving it out.
                    try { skip = skipDir(sub); }
                    catch { skip = false; }
                    if (skip) continue;
                }
                // Reparse points (links, cloud placeholders) are not followed.
                try { if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) continue; }
                catch { continue; }
                stack.Push((d, sub));
            }
        }
    }

    // The walk filter of an entry: true for a relative folder the walk leaves out — one the
    // entry's skip list or the site's ignore patterns name — unless it is a kept folder, lies
    // under one or above one (compared without case).
    public static Func<string, bool> WalkFilterFor(FloSyncFolder e, IReadOnlyList<string>? ignorePatterns)
    {
        var skip = e.Skip;
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var keepAbove = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (skip is not null)
            foreach (var raw in skip.Keep)
            {
                string rel = FloSyncAccess.CanonPath(raw);
                if (rel.Length == 0) continue;
                keep.Add(rel);
                // Only a proper ancestor counts as "above", never the kept path itself. Otherwise a
                // skipped sibling with a longer name — e.g. keep "Angebote" vs silent
                // "_Workingdata_Angebote" — matched under case-insensitive StartsWith.
                int slash = rel.LastIndexOf('\\');
                // slash > 0 stops at a leading backslash, so the empty string never lands in
                // keepAbove.
                while (slash > 0)
                {
                    keepAbove.Add(rel[..slash]);
                    slash = rel.LastIndexOf('\\', slash - 1);
                }
            }

        return relDir =>
        {
            string r = FloSyncAccess.CanonPath(relDir);
            if (r.Length == 0) return false;
            // Names skipped at any depth are skipped even under a kept folder.
            if (FloSyncSkipList.IsSkippedAnywhere(r)) return true;
            // A kept folder, each ancestor of one and everything under one is walked, so the
            // filter can never hide a kept path.
            if (keep.Contains(r) || keepAbove.Contains(r) || InPlaceNames.IsUnderAny(r, keep)) return false;
            return FloSyncSkipList.IsSkipped(r, skip) || InPlaceNames.IsSiteIgnored(r, ignorePatterns);
        };
    }

    // Every Syncthing conflict copy in the folder, relative to it. skipDir is the pass's walk
    // filter: a subfolder the pass keeps away is not looked into.
    public static List<string> ListSyncthingCopies(string folder, Func<string, bool>? skipDir = null)
    {
        var result = new List<string>();
        // The trailing backslash makes the prefix test match only whole folder names, so "Data2"
        // is not cut as if it lay under "Data".
        string baseDir = Path.GetFullPath(folder).TrimEnd('\\') + "\\";
        foreach (var f in EnumerateFiles(folder, skipDir))
        {
            if (FloSyncConflicts.TryParse(Path.GetFileName(f)) is null) continue;
            result.Add(f.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) ? f[baseDir.Length..] : f);
        }
        return result;
    }

    // The new conflict copies of the folder that another PC's change made as well, asked of
    // Syncthing copy by copy. One whose answer is not certain is taken as shared, because keeping
    // it can do no harm, renaming it away can.
    public static async Task<HashSet<string>> SharedClashCopiesAsync(ITakeoverApi? api, string folderId, string folder, TakeoverFolderState st, CancellationToken ct, Func<string, bool>? skipDir = null)
    {
        var shared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (api is null) return shared;

        // Copies present before the take-over started are the user's own history and are never
        // asked about or renamed.
        var before = new HashSet<string>(st.PreExistingConflicts, StringComparer.OrdinalIgnoreCase);
        foreach (var rel in ListSyncthingCopies(folder, skipDir))
        {
            if (before.Contains(rel)) continue;
            try
            {
                var info = await api.GetFileInfoAsync(folderId, rel, ct).ConfigureAwait(false);
                if (IsSharedByAnotherPc(info)) shared.Add(rel);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { shared.Add(rel); }
        }
        return shared;
    }

    // The global version of the path exists (localFlags empty or 0) without being deleted,
    // invalid or ignored — such a copy named its path on another PC as well, so it is the same
    // work twice and stays as it is.
    public static bool IsSharedByAnotherPc(JsonObject? info)
    {
        static bool Flag(JsonObject o, string k)
        {
            try { return o[k]?.GetValue<bool>() ?? false; } catch { return false; }
        }

        var global = info?["global"] as JsonObject;
        if (global is null) return false;
        // An ignored path has no version of its own, even though GetFileInfoAsync answers it.
        if (Flag(global, "deleted") || Flag(global, "invalid") || Flag(global, "ignored")) return false;

        string? lf = global["localFlags"]?.ToString();
        // localFlags may come back as a number or as text; an empty value or 0 both mean the
        // global version is a real one.
        return string.IsNullOrWhiteSpace(lf) ||
               (long.TryParse(lf, out var flags) && flags == 0);
    }

    public sealed record ClashRenameResult(List<TakeoverClash> NewClashes, int Locked);

    // Renames the fresh conflict copies of this folder away once both PCs have the finished pool.
    // sharedByOthers names the copies more than one PC made (told apart once at join by
    // SharedClashCopiesAsync) — those stay, because each of them names a change of somebody else.
    // A copy that is locked right now is counted and left for a later round.
    public static ClashRenameResult RenameJoinClashes(string folder, TakeoverFolderState st, string myName, IReadOnlySet<string>? sharedByOthers = null, FloSyncRenameLedger? ledger = null, Func<string, bool>? skipDir = null)
    {
        var newClashes = new List<TakeoverClash>();
        int locked = 0;
        string baseDir = Path.GetFullPath(folder).TrimEnd('\\') + "\\";
        var before = new HashSet<string>(st.PreExistingConflicts, StringComparer.OrdinalIgnoreCase);

        // The walk is taken in full before any file is moved, so renamed copies are not found
        // again by the same walk.
        foreach (var path in EnumerateFiles(folder, skipDir).ToList())
        {
            // TryParse, not Contains: ".sync-conflict" sits inside a conflict copy of an .sqlite
            // as well, and touching that one would be touching Syncthing's own sqlite.
            var conflict = FloSyncConflicts.TryParse(Path.GetFileName(path));
            if (conflict is null) continue;

            string rel = path.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) ? path[baseDir.Length..] : path;
            if (before.Contains(rel)) continue;
            if (sharedByOthers is not null && sharedByOthers.Contains(rel)) continue; // answer to another PC's change — the two belong together

            string sameOriginal = Path.Combine(Path.GetDirectoryName(rel) ?? "", conflict.OriginalFileName);
            // Only one clash per original file is reported; a later copy of the same file is
            // dropped if identical, else left.
            if (st.Clashes.Any(c => string.Equals(c.Original, sameOriginal, StringComparison.OrdinalIgnoreCase)) ||
                newClashes.Any(c => string.Equals(c.Original, sameOriginal, StringComparison.OrdinalIgnoreCase)))
            {
                // The clash is already on the list, so the copy has nothing left to report — but
                // it must not outlive the take-over either.
                try { FloSyncDuplicateCopies.TryDrop(path, conflict.OriginalFileName); } catch { }
                continue;
            }

            // A copy made well before this join started is not one of the join's.
            if (st.JoinStartedLocal is { } started && conflict.Time < started.AddMinutes(-2)) continue;

            string dir = Path.GetDirectoryName(path)!;
            try
            {
                // FileShare.None makes the open fail while any other process holds the file; the
                // IOException lands in the locked count.
                using (var probe = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    // An exclusive open fails while someone is writing into it — not ours to move just yet.
                }

                // The copy holds the same content as the file under its own name: drop it
                // instead of renaming it.
                if (FloSyncDuplicateCopies.TryDrop(path, conflict.OriginalFileName) is not null) continue;

                // A copy the rename ledger knows as handed out before is left as it is.
                string? ledgerMark = FloSyncRenameLedger.CheckBeforeRename(ledger ?? FloSyncRenameLedger.Current, path, conflict.OriginalFileName, out bool handedOut, null);
                if (handedOut) continue;

                // The new name is built so it collides with no file or folder in dir; dir.Length +
                // 1 is passed so the name can allow for the full path length.
                string newPath = TakeoverClashNames.Build(conflict.OriginalFileName, myName, n =>
                    File.Exists(Path.Combine(dir, n)) || Directory.Exists(Path.Combine(dir, n)), dir.Length + 1);
                string newFull = Path.Combine(dir, newPath);

                File.Move(path, newFull);
                // The ledger is told after the move only, so a failed move leaves no record of a
                // rename that did not happen.
                FloSyncRenameLedger.AfterRename(ledger ?? FloSyncRenameLedger.Current, path, newFull, conflict.OriginalFileName, ledgerMark);
                string origRel = Path.Combine(Path.GetDirectoryName(rel) ?? "", conflict.OriginalFileName);
                newClashes.Add(new TakeoverClash(origRel,
                    newFull.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) ? newFull[baseDir.Length..] : newFull));
            }
            catch (IOException)
            {
                locked++;
            }
            catch (UnauthorizedAccessException)
            {
                locked++;
            }
        }

        return new ClashRenameResult(newClashes, locked);
    }

    // The PC whose version stays under the file's name: the user's name first, the machine
    // next, same as on every other line a PC writes out.
    private static string ClashWho(TakeoverContext c) =>
        string.IsNullOrWhiteSpace(c.MyUserName) ? c.MyName : c.MyUserName;

    // The name of the PC this one took the folder from: found by its device id among the
    // devices the site published, then any device this config knows by name, then what the
    // status files said about it. No name, no swap.
    private static string? SourceNameFor(FloSyncFolder e, TakeoverContext c, IEnumerable<TakeoverStatusFile> statuses)
    {
        string? from = e.TakeoverFrom;
        if (string.IsNullOrWhiteSpace(from)) return null;

        // Devices holds value-type entries, so FirstOrDefault gives a default entry with a null
        // Name when no id matches.
        string? name = c.Devices.FirstOrDefault(d => string.Equals(d.DeviceId, from, StringComparison.OrdinalIgnoreCase)).Name;
        if (string.IsNullOrWhiteSpace(name))
        {
            try { name = c.NameOfDevice?.Invoke(from); } catch { name = null; }
        }
        if (string.IsNullOrWhiteSpace(name))
            name = statuses.FirstOrDefault(s => string.Equals(s.DeviceId, from, StringComparison.OrdinalIgnoreCase))?.Machine;

        if (!string.IsNullOrWhiteSpace(name)) return name;
        return null;
    }

    public sealed record SwapResult(TakeoverFolderState State, int Swapped, List<string> Info, List<string> Problems);

    // The full path of rel under root, or null when rel is empty, rooted or would leave root.
    private static string Inside(string root, string rel)
    {
        // ".." parts, drive letters and rooted paths are refused before GetFullPath, and the
        // prefix test then catches anything that still escapes root.
        if (string.IsNullOrWhiteSpace(rel) || Path.IsPathRooted(rel) || rel.Contains(':') ||
            rel.Split('\\', '/').Any(p => p == "..")) return null!;
        string full = Path.GetFullPath(Path.Combine(root, rel));
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full : null!;
    }

    private static string Rel(string root, string full) =>
        full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full[root.Length..] : full;

    private static bool MaybePlaceholder(string path) =>
        (File.GetAttributes(path) & (FileAttributes.ReparsePoint | FileAttributes.Offline | (FileAttributes)0x00040000 | (FileAttributes)0x00400000)) != 0;

    // For every clash due a swap: when the renamed copy is clearly newer than the file under the
    // normal name, the newer one takes the name and the older one becomes a copy named after the
    // source PC. Locked files are retried on a later round.
    public static SwapResult SwapNewerCopies(string folder, TakeoverFolderState st, string sourceName, Action<string, string>? move = null)
    {
        move ??= (a, b) => File.Move(a, b, false);
        string baseDir = Path.GetFullPath(folder).TrimEnd('\\') + "\\";
        var info = new List<string>();
        var problems = new List<string>();
        var remaining = new List<TakeoverClash>();
        int swapped = 0;
        int pending = 0;

        foreach (var c in st.Clashes)
        {
            if (c.Swap != TakeoverClashSwap.Due) { remaining.Add(c); continue; }

            string orig = Inside(baseDir, c.Original);
            string ren = Inside(baseDir, c.Renamed);
            if (orig is null || ren is null)
            {
                remaining.Add(c with { Swap = TakeoverClashSwap.SourceStays });
                continue;
            }

            try
            {
                if (!File.Exists(orig) || !File.Exists(ren))
                {
                    remaining.Add(c with { Swap = TakeoverClashSwap.SourceStays });
                    continue;
                }
                if (MaybePlaceholder(orig) || MaybePlaceholder(ren))
                {
                    // Never judged by file times alone — a placeholder's cached write time cannot
                    // stand in for the real file; the conflict copy then keeps both versions and
                    // nobody's file is thrown away.
                    info.Add("the newer-version check of " + c.Original + " was skipped (a file is an online-only placeholder); the source's version keeps the name, " + Path.GetFileName(c.Renamed) + " stays the copy.");
                    remaining.Add(c with { Swap = TakeoverClashSwap.SourceStays });
                    continue;
                }

                var origTime = File.GetLastWriteTimeUtc(orig);
                var renTime = File.GetLastWriteTimeUtc(ren);
                // The copy must be newer by more than NewerBy; an equal or older copy, or one only
                // slightly newer, leaves the source's version under the name.
                if (renTime - origTime <= NewerBy)
                {
                    remaining.Add(c with { Swap = TakeoverClashSwap.SourceStays });
                    continue;
                }

                // A file being written into right now has no business being moved out — an
                // exclusive open fails and the swap waits for a later round.
                using (new FileStream(orig, FileMode.Open, FileAccess.Read, FileShare.None)) { }
                using (new FileStream(ren, FileMode.Open, FileAccess.Read, FileShare.None)) { }

                string dir = Path.GetDirectoryName(orig)!;
                string fresh = TakeoverClashNames.Build(Path.GetFileName(orig), sourceName,
                    n => File.Exists(Path.Combine(dir, n)) || Directory.Exists(Path.Combine(dir, n)), dir.Length + 1);
                string freshFull = Path.Combine(dir, fresh);

                // Both moves are reported: one that blocks after the other already went through
                // would otherwise say nothing about having left the other half behind.
                move(orig, freshFull);
                try
                {
                    move(ren, orig);
                }
                catch (Exception reserve) when (reserve is IOException or UnauthorizedAccessException)
                {
                    try
                    {
                        // When the second move fails the first is undone, so the original name is
                        // never left empty.
                        move(freshFull, orig);
                    }
                    catch (Exception back)
                    {
                        string backedUpAs = Rel(baseDir, freshFull);
                        problems.Add("the newer version of " + c.Original + " could not take the normal name and the older one could not be put back (" + back.Message + "). Both are kept: the newer one as " + c.Renamed + ", the older one as " + backedUpAs + ".");
                        // The clash now points at where the older file really is, and the swap is
                        // not tried again.
                        remaining.Add(c with { Renamed = backedUpAs, Swap = TakeoverClashSwap.SourceStays });
                        continue;
                    }
                    // The undo worked, so the first failure is rethrown and counted below as
                    // pending, to be tried again.
                    throw;
                }

                swapped++;
                string renamedNow = Rel(baseDir, freshFull);
                remaining.Add(c with { Renamed = renamedNow, Swap = TakeoverClashSwap.NewerKept });
                info.Add("kept your newer version of " + c.Original + ", the older one is kept as a copy (" + renamedNow + ").");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A file is locked right now (an editor has it) — the copy stays where it is,
                // it is tried again and the reason says why this folder still has something to do.
                pending++;
                problems.Add("the newer version of " + c.Original + " could not take the normal name yet (" + ex.Message + "); both files are kept and it is tried again.");
                // The clash is kept unchanged with Swap still Due, so the next round tries the
                // swap again.
                remaining.Add(c);
            }
        }

        string reason = pending switch
        {
            0 => "",
            1 => "1 newer copy waits: a file is open",
            _ => pending + " newer copies wait: files are open",
        };

        // The clashes keep their order and every clash is carried over, changed or not.
        return new SwapResult(st with { Clashes = remaining, Reason = reason }, swapped, info, problems);
    }

    // A take-over or devices entry the pass keeps receive-only is planned as "receiveonly"; it
    // is only put again when it differs from the existing folder in more than its type.
    public static FolderPutPlan Adjust(FolderPutPlan p, TakeoverPass pass, JsonObject? existing)
    {
        bool fold = (p.Entry.Takeover || p.Entry.IsDeviceEntry) && pass.ReceiveOnly.Contains(p.Entry.Id);
        if (!fold) return p;

        var wanted = (JsonObject)p.Wanted.DeepClone();
        wanted["type"] = "receiveonly";
        // An existing folder that is not yet receive-only is always put; a receive-only one is
        // compared below.
        bool put = existing is null || existing["type"]?.GetValue<string>() != "receiveonly";
        if (!put && existing is not null)
        {
            // Both sides are given the same type so that FolderMatches judges only the other
            // settings.
            var a = (JsonObject)existing.DeepClone();
            a["type"] = "sendreceive";
            var b = (JsonObject)wanted.DeepClone();
            b["type"] = "sendreceive";
            put = !SyncthingConfigPlanner.FolderMatches(a, b);
        }
        return new FolderPutPlan(p.Entry, wanted, put);
    }

    // The ignore list to write for an entry. A take-over folder, and a devices entry on a
    // forbidden root, get the extra patterns on top of the usual ones. With a skip list the
    // skip's approved defaults are dropped; the locked lines always follow. The skip's own
    // exceptions ("!") come first, its other lines last, each line once.
    public static IEnumerable<string> IgnorePatternsFor(FloSyncFolder entry, IEnumerable<string> usual)
    {
        if (entry.Takeover || (entry.IsDeviceEntry && FloSyncFolders.IsForbiddenRoot(FirstPart(entry.RelativePath))))
            usual = usual.Concat(ExtraIgnorePatterns);
        var a = usual;
        if (entry.Skip is not null)
            a = a.Where(l => !FloSyncSkipList.Defaults.Contains(l, StringComparer.Ordinal));
        a = a.Concat(FloSyncSkipList.Locked);

        var lines = FloSyncSkipList.LinesFor(entry.Skip);
        // Distinct keeps the first time a line appears, so a skip exception stays ahead of the
        // usual lines it must override.
        return lines.Where(l => l.StartsWith('!'))
            .Concat(a)
            .Concat(lines.Where(l => !l.StartsWith('!')))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    // The same, with the imported lines of a take-over entry appended (never for a devices
    // entry), each line once.
    public static IEnumerable<string> IgnorePatternsFor(FloSyncFolder entry, IEnumerable<string> usual, IEnumerable<string>? imported)
    {
        IEnumerable<string> all = IgnorePatternsFor(entry, usual);
        if (!entry.Takeover || entry.IsDeviceEntry || imported is null) return all;

        var list = all.ToList();
        foreach (var l in imported)
            if (!string.IsNullOrWhiteSpace(l) && !list.Contains(l)) list.Add(l);
        return list;
    }

    private static string FirstPart(string path)
    {
        string p = FloSyncAccess.CanonPath(path);
        int slash = p.IndexOf('\\');
        return slash < 0 ? p : p[..slash];
    }

    private string StatusFolder(string folderId) =>
        _opt.StatusFolderOf is null ? TakeoverStatusFiles.FolderFor(_site, folderId) : _opt.StatusFolderOf(folderId);

    private List<TakeoverStatusFile> ReadStatuses(string folderId)
    {
        string f = StatusFolder(folderId);
        // Without a status folder no statuses are read and an empty list is given back.
        return f is null ? new List<TakeoverStatusFile>() : TakeoverStatusFiles.ReadAll(f, Now);
    }

    private void PublishStatus(FloSyncFolder e, TakeoverFolderState st, JoinStatus? status, TakeoverContext c, bool? resilioShare = null)
    {
        string f = StatusFolder(e.Id);
        // No status folder or no own device id means nothing is published.
        if (f is null || string.IsNullOrEmpty(c.MyDeviceId)) return;

        // Whether a live copy still has the folder, unless the caller already knows.
        resilioShare ??= ResilioStillHas(e);

        var file = new TakeoverStatusFile(
            c.MyDeviceId.ToUpperInvariant(),
            c.Machine,
            c.UserLabel,
            e.Id,
            st.ReportedPhase,
            st.Checked,
            st.Total,
            status?.LocalFiles ?? 0,
            st.Clashes.Take(200).ToList(),
            st.Problem,
            Now,
            st.Clashes.Count,
            st.Activity,
            st.ScanPercent,
            st.Reason,
            // A finished folder's pending files stay at zero.
            st.IsFinished ? 0 : st.LocalOnlyFiles,
            resilioShare,
            null,
            SetAsideNoteFor(e, st, c, f),
            // The folder's own state, published for the controller: raw name and since when.
            string.IsNullOrEmpty(status?.RawState) ? null : status.RawState,
            status?.StateChangedUtc,
            st.NothingNeededSinceUtc,
            st.IsFinished ? null : status?.NeedFiles,
            st.IsFinished ? null : status?.NeedDeletes,
            st.IsFinished ? null : PendingAtLastWalk(e.Id));

        // A quiet round must not write the file just to freshen the time. A heartbeat still
        // goes out once the keep-alive span has passed, so the controller keeps telling
        // "still running" from "stopped".
        string content = TakeoverStatusFiles.Serialize(
            file with { UpdatedUtc = default, SyncState = null, SyncStateSinceUtc = null, NothingNeededSinceUtc = null, NeedFiles = null, NeedDeletes = null, PendingClashCopies = null });
        // A running folder uses its own keep-alive span, apart from a finished one's.
        var keepAlive = st.IsFinished ? TakeoverStatusFiles.KeepAlive : TakeoverStatusFiles.KeepAliveWhileRunning;
        // The write is skipped only when the text is unchanged and the last write is younger than
        // the keep-alive span.
        if (_statusWritten.TryGetValue(e.Id, out var last) && last.Text == content && Now - last.AtUtc < keepAlive) return;

        // Up to three tries, with a pause between them.
        Exception? lastFail = null;
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                if (_opt.WriteStatus is not null) _opt.WriteStatus(f, file);
                else TakeoverStatusFiles.WriteOwn(f, file);
                // The text and time are kept only after a write succeeds, so a failed round is
                // written again next round.
                _statusWritten[e.Id] = (content, Now);

                // A success ends a failure run, so a later failure logs again.
                lock (_statusFailLoggedUtc) _statusFailLoggedUtc.Remove(e.Id);
                return;
            }
            catch (Exception ex)
            {
                lastFail = ex;
                // The pause blocks the calling thread and is not taken after the last try.
                if (attempt < 3 && _opt.StatusRetryPause > TimeSpan.Zero) Thread.Sleep(_opt.StatusRetryPause);
            }
        }

        // Rate-limited per folder — at most one log line per folder per StatusFailLogEvery.
        lock (_statusFailLoggedUtc)
        {
            // Failures within StatusFailLogEvery of the last logged one are not logged and are not
            // counted in StatusFailLogCount.
            if (_statusFailLoggedUtc.TryGetValue(e.Id, out var lastLog) && Now - lastLog < StatusFailLogEvery) return;
            _statusFailLoggedUtc[e.Id] = Now;
            StatusFailLogCount++;
        }

        FloSyncLog.WriteWarn("[FloSync] the take-over status of " + e.Name + " could not be written after " + 3 + " tries (tried again next round): " + lastFail?.Message);
    }
    public int StatusFailLogCount { get; private set; }
}
