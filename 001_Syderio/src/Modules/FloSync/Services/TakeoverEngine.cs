using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Syderio.Modules.FloSync.Services;

public sealed partial class TakeoverEngine
{
    /// <summary>the page size used when reading the server's list of this computer's changed files</summary>
    public const int LocalChangedPerPage = 1000;

    public const string ReasonSettingAside =
        "setting aside the files that are only on this computer";
    public const string ReasonSourceList =
        "waiting for the source's list of files";

    public const string StateFileName = "takeover-state.json";

    public const int RealFileLookLimit = 20000;
    public const int StatusWriteTries = 3;
    public const int StaleCopyTries = 3;
    public const int StaleCopyBatch = 100;

    private readonly FloSyncSite _site;
    private readonly TakeoverOptions _opt;
    private readonly string _stateFile;

    private bool _loaded;
    private volatile bool _busy;

    private byte[] _resilioSettings;

    private string _staleListProblem;

    /// <summary>
    /// The root of the kept-files holding place: with its own setting it is
    /// that place's subfolder for the folder, and otherwise it is derived from
    /// the root as a sibling - which is where the UI shows it already, even
    /// before anything is kept.
    /// </summary>
    public string KeptRoot(FloSyncFolder e)
        => _opt.HoldingRoot == null
            ? FloSyncCodeTree.KeptRootFor(_site, e)
            : Path.Combine(_opt.HoldingRoot, e.Id);

    /// <summary>When the FOLDER has data on its file servers (UTC), for this kind of site.</summary>
    private DateTime? PointUtc(FloSyncFolder e)
        => FloSyncCodeTree.PointFor(e, IsServerSite
            ? FloSyncSiteKind.Server : FloSyncSiteKind.Desktop);

    /// <summary>
    /// The one-copy store for this folder's kept files, or null when this
    /// computer has no safe place: none configured, or the place inside the
    /// drive or inside the folder.
    /// </summary>
    private RemovedCopiesStore KeptStore(FloSyncFolder e, string folderPath)
    {
        // No holding place configured means nothing can be kept, so null is returned.
        var holding = KeptRoot(e);
        if (string.IsNullOrEmpty(holding)) return null;
        // The holding place is the guarantee: never on the drive, never inside
        // the folder being replaced.
        if (!FloSyncCodeTree.IsOutside(holding, Root)) return null;
        if (!FloSyncCodeTree.IsOutside(holding, folderPath)) return null;
        return new RemovedCopiesStore(holding, () => Now, siteGate: false);
    }

    /// <summary>
    /// The room check for keeping one copy in the holding place; when it does
    /// not fit, the answer stops the move and every copy kept so far stays
    /// where it is.
    /// </summary>
    private Func<string, string> RoomFor(RemovedCopiesStore store)
        => file =>
        {
            if (store == null) return null;
            long size = 0;
            // An unreadable size is treated as 0, and RoomProblem still decides.
            try { size = new FileInfo(file).Length; } catch { }
            // Comparing the path roots without regard to case tells RoomProblem whether the move
            // is a rename on one disk or a copy to another.
            bool sameDisk = string.Equals(
                Path.GetPathRoot(Path.GetFullPath(file)),
                Path.GetPathRoot(store.Root),
                StringComparison.OrdinalIgnoreCase);
            var space = _opt.HoldingSpace?.Invoke();
            return FloSyncCodeTree.RoomProblem(store.Root, size, sameDisk, space?.Item1, space?.Item2);
        };

    private static byte[] HashOf(string file)
    {
        try
        {
            // FileShare.ReadWrite lets the hash be read while another program has the file open.
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Any failure gives null, and SameContent then answers false.
            return System.Security.Cryptography.SHA256.HashData(fs);
        }
        catch { return null; }
    }

    public static bool SameContent(string a, string b)
    {
        try
        {
            if (!File.Exists(a) || !File.Exists(b)) return false;
            // Comparing lengths first avoids hashing files that cannot match.
            if (new FileInfo(a).Length != new FileInfo(b).Length) return false;
            var ha = HashOf(a); var hb = HashOf(b);
            return ha != null && hb != null && ha.AsSpan().SequenceEqual(hb);
        }
        catch { return false; }
    }

    /// <summary>
    /// Sets aside the join's own conflict copies the move has left: each copy
    /// is parsed, compared with its original (identical, the joiner's version
    /// kept, or an isolated conflict) and then moved into the holding place.
    /// </summary>
    public static SetAsideResult SetAsideJoinClashes(string folder, TakeoverFolderState st,
        IReadOnlySet<string> sharedByOthers, RemovedCopiesStore store, DateTime? pointUtc,
        Func<string, string> room = null, Func<string, bool> skipDir = null)
    {
        var moved = new List<TakeoverSetAside>();
        int pending = 0;
        // The trailing backslash lets StartsWith match only files inside the folder, and Substring
        // then yields the path relative to it.
        string root = Path.GetFullPath(folder).TrimEnd('\\') + "\\";
        var preExisting = new HashSet<string>(st.PreExistingConflicts, StringComparer.OrdinalIgnoreCase);
        foreach (var file in EnumerateFiles(folder, skipDir).ToList())
        {
            var parsed = FloSyncConflicts.TryParse(Path.GetFileName(file));
            if (parsed == null) continue;
            string rel = file.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                ? file.Substring(root.Length) : file;
            if (preExisting.Contains(rel)) continue;              // someone's own earlier copy
            if (sharedByOthers != null && sharedByOthers.Contains(rel)) continue; // another PC's copy
            // Copies named as made more than two minutes before the join started are left alone;
            // the two minutes allow for small clock differences.
            if (st.JoinStartedLocal != null && parsed.Time < st.JoinStartedLocal.Value.AddMinutes(-2))
                continue;                                          // older than the join itself

            // With no holding place each copy that would be set aside is counted as pending and
            // stays where it is.
            if (store == null) { pending++; continue; }            // no place: keep it in place

            try
            {
                // A recall placeholder in the way is never opened or moved.
                if (MaybePlaceholder(file)) continue;
                var roomProblem = room?.Invoke(file);
                // The file that did not fit is counted with the pending ones, and the copies set
                // aside before it stay in the holding place.
                if (roomProblem != null)
                    return new SetAsideResult(moved, pending + 1, roomProblem, true);
                // A copy still being written (the join synced it in) is left in place.
                using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None)) { }
                string relOriginal = Path.Combine(Path.GetDirectoryName(rel) ?? "", parsed.OriginalFileName);
                string orig = Path.Combine(Path.GetDirectoryName(file), parsed.OriginalFileName);
                var copyTime = File.GetLastWriteTimeUtc(file);
                DateTime? origTime = File.Exists(orig) && !MaybePlaceholder(orig)
                    ? File.GetLastWriteTimeUtc(orig) : null;
                // The kind must be decided here, because after Put the copy is no longer in the
                // folder to compare.
                var kind = SameContent(file, orig)
                    ? TakeoverSetAsideKind.SameContent
                    : FloSyncCodeTree.KeepJoinersVersion(copyTime, origTime, pointUtc)
                        ? TakeoverSetAsideKind.SourceDisplaced
                        : TakeoverSetAsideKind.Differed;
                // The one-copy store moves it into the holding place.
                var put = store.Put(file, relOriginal, "folder");
                switch (put.State)
                {
                    case BinPutState.Done:
                        moved.Add(new TakeoverSetAside(relOriginal, kind, put.Message));
                        break;
                    // Lost means the file is neither in the folder nor in the holding place, so
                    // the loop stops at once rather than risk a second such file.
                    case BinPutState.Lost:
                        // No later copies are touched while the move is unsure.
                        return new SetAsideResult(moved, pending, rel +
                            " left the folder but is not in the holding place (" + put.Message +
                            "), so FloSync stopped setting files aside", true);
                    // Any other state leaves the file in place, and it is counted as pending.
                    default:
                        pending++;
                        break;
                }
            }
            catch (IOException) { pending++; }
            catch (UnauthorizedAccessException) { pending++; }
        }
        return new SetAsideResult(moved, pending, "", true);
    }

    /// <summary>
    /// Sets aside the folder's own local-only changes: the files the server
    /// lists as changed only on this computer, that no other PC shares. List
    /// rows that are not files are left alone. A file that is a placeholder,
    /// still in use or could not be checked is left in place and counted as
    /// pending.
    /// </summary>
    public static async Task<SetAsideResult> SetAsideLocalOnlyAsync(
        ITakeoverApi api, string folderId, string folder, RemovedCopiesStore store,
        DateTime? pointUtc, CancellationToken ct, Func<string, string> room = null)
    {
        var moved = new List<TakeoverSetAside>();
        // Without an api the result is marked incomplete, so the caller can tell this apart from
        // an empty list.
        if (api == null) return new SetAsideResult(moved, 0, "", false);
        if (store == null) return new SetAsideResult(moved, 0,
            "there is no holding place outside the drive for the files only on this computer", true);

        // The server decides what is local-only; this only reads its answer.
        var items = new List<SyderioLocalChange>();
        bool complete = false;
        const int maxPages = 7;
        // At 1000 rows per page, seven pages read at most 7,000 rows; when the seventh page is
        // also full, complete stays false.
        for (int page = 1; page <= maxPages; page++)
        {
            JsonNode node;
            try { node = await api.GetLocalChangedPageAsync(folderId, page, LocalChangedPerPage, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { node = null; }
            // One failed or empty page makes the whole answer incomplete; a partial list is never
            // acted on.
            if (node == null) return new SetAsideResult(moved, 0, "", false);
            var got = SyderioControlRelay.ParseLocalChanged(node);
            items.AddRange(got);
            // A short page, including an empty one, is the last page.
            if (got.Count < LocalChangedPerPage) { complete = true; break; }
        }
        var files = items.Where(i => !i.Deleted && !i.IsDirectory).ToList();
        // An incomplete list or more than 5,000 files moves nothing at all, not even the first few
        // files.
        if (!complete || files.Count > 5000)
            // A huge or unreadable list is never moved in one go; it stays
            // exactly as the move found it.
            return new SetAsideResult(moved, 0,
                "more than " + (5000).ToString("N0", System.Globalization.CultureInfo.InvariantCulture) +
                " files are only on this computer; nothing was moved and the folder stays receive only until a person looks", true);

        string root = Path.GetFullPath(folder).TrimEnd('\\') + "\\";
        int pending = 0;
        foreach (var item in files)
        {
            var rel = ServerFileLists.NormalizeRel(item.RelativePath);
            if (rel == null) continue;
            string first = rel.Split('\\')[0];
            // The sync tools' own working folders and the ignore file are never set aside.
            bool name = first == ".sync" || first == ".stfolder" || first == ".stversions";
            if (name || rel == ".stignore") continue;
            string full = Inside(root, rel);
            // A row that is outside the folder or no longer on disk is skipped without being
            // counted as pending.
            if (full == null || !File.Exists(full)) continue;
            try
            {
                // A recall placeholder in the way is never opened or moved.
                if (MaybePlaceholder(full)) continue;
                // Files that ShareLocalOnly accepts for their write time, measured against the
                // folder's point, stay where they are.
                if (FloSyncCodeTree.ShareLocalOnly(File.GetLastWriteTimeUtc(full), pointUtc)) continue;
                JsonObject info;
                try { info = await api.GetFileInfoAsync(folderId, rel, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch { pending++; continue; }
                // What another PC shares is never moved.
                if (IsSharedByAnotherPc(info)) continue;
                // A file still held open is left in place.
                using (new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.None)) { }
                var roomProblem = room?.Invoke(full);
                if (roomProblem != null)
                    return new SetAsideResult(moved, pending + 1, roomProblem, true);
                var put = store.Put(full, rel, "folder");
                switch (put.State)
                {
                    case BinPutState.Done:
                        moved.Add(new TakeoverSetAside(rel, TakeoverSetAsideKind.OnlyHere, put.Message));
                        break;
                    case BinPutState.Lost:
                        return new SetAsideResult(moved, pending, rel +
                            " left the folder but is not in the holding place (" + put.Message +
                            "), so FloSync stopped setting files aside", true);
                    default:
                        pending++;
                        break;
                }
            }
            catch (IOException) { pending++; }
            catch (UnauthorizedAccessException) { pending++; }
        }
        return new SetAsideResult(moved, pending, "", true);
    }

    /// <summary>
    /// Returns the kept version to its name when it is newer (or the only
    /// one). A local copy that already has the same SHA-256 (a matching join
    /// computer) needs nothing; otherwise the kept file is copied in beside,
    /// its SHA-256 checked and its time set, and replaces the older file; a
    /// file still in the way is kept ahead of it, never deleted.
    /// </summary>
    public static ReturnResult ReturnNewerVersions(string folder, IReadOnlyList<TakeoverSetAside> items,
        RemovedCopiesStore store, Func<string, string> room = null)
    {
        string root = Path.GetFullPath(folder).TrimEnd('\\') + "\\";
        var result = new List<TakeoverSetAside>();
        var problems = new List<string>();
        int done = 0, pending = 0;
        foreach (var sa in items)
        {
            // Only rows waiting to return are worked on; every other row passes through unchanged
            // so the returned list stays complete.
            if (sa.Kind != TakeoverSetAsideKind.WaitsToReturn) { result.Add(sa); continue; }
            string target = Inside(root, sa.Original);
            string kept = sa.KeptAt;
            // The kept file must still exist inside this store's root; otherwise the row becomes
            // Differed and the incoming file keeps the name.
            if (target == null || string.IsNullOrEmpty(kept) || !File.Exists(kept) ||
                !kept.StartsWith(store.Root + "\\", StringComparison.OrdinalIgnoreCase))
            {
                problems.Add("the kept newer version of " + sa.Original +
                             " is not in the holding place any more; the incoming version keeps the name.");
                result.Add(sa with { Kind = TakeoverSetAsideKind.Differed });
                continue;
            }
            string tmp = null;
            try
            {
                if (File.Exists(target))
                {
                    // A placeholder is never opened or hashed, because reading it would recall its
                    // content.
                    if (MaybePlaceholder(target))      // a recall placeholder is never opened
                    {
                        pending++;
                        result.Add(sa);
                        continue;
                    }
                    if (SameContent(target, kept))
                    {
                        // A matching join computer already has it.
                        done++;
                        result.Add(sa with { Kind = TakeoverSetAsideKind.Returned });
                        continue;
                    }
                    // Opening with FileShare.None fails while the target is in use, and the handle
                    // is released when this block ends, before the rename.
                    using var open = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.None);
                }
                string dir = Path.GetDirectoryName(target);
                Directory.CreateDirectory(dir);
                // The temporary copy is placed in the target's own folder so the later File.Move
                // is a rename on the same volume.
                tmp = Path.Combine(dir, "~flocopy-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
                File.Copy(kept, tmp, false);
                // A copy whose hash differs from the kept file is deleted, and the row stays
                // waiting for the next pass.
                if (!SameContent(kept, tmp)) { TryDelete(tmp); pending++; problems.Add("the copy of " + sa.Original + " did not match; tried again."); result.Add(sa); continue; }
                // The kept file's write time goes onto the copy so the returned file is not seen
                // as newer than the one that was kept.
                File.SetLastWriteTimeUtc(tmp, File.GetLastWriteTimeUtc(kept));
                TakeoverSetAside displaced = null;
                if (File.Exists(target))
                {
                    // The older file in the way is kept, never deleted; it
                    // must be verified moved before the kept one takes the
                    // name. While that move cannot be made the recall is
                    // abandoned and nothing is touched.
                    string roomProblem = room?.Invoke(target);
                    if (roomProblem != null)
                    {
                        TryDelete(tmp);
                        pending++;
                        result.Add(sa);
                        problems.Add(roomProblem);
                        continue;
                    }
                    // The file in the way goes into the holding place before the rename; File.Move
                    // below does not overwrite, so it must be gone first.
                    var bin = store.Put(target, sa.Original, "folder");
                    if (bin.State != BinPutState.Done)
                    {
                        TryDelete(tmp);
                        pending++;
                        result.Add(sa);
                        if (bin.State == BinPutState.Lost)
                            problems.Add(sa.Original + " (the incoming version) left the folder but is not in the holding place: " + bin.Message);
                        continue;
                    }
                    // This row records where the displaced file went so it can be found again.
                    displaced = new TakeoverSetAside(sa.Original, TakeoverSetAsideKind.SourceDisplaced, bin.Message);
                }
                try { File.Move(tmp, target, false); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // The file could not take its name yet; the next recall
                    // tries again.
                    TryDelete(tmp);
                    // The displaced file is already in the holding place, so its row is kept even
                    // though the rename failed.
                    if (displaced != null) result.Add(displaced);
                    result.Add(sa);
                    pending++;
                    problems.Add(sa.Original + " could not take the normal name yet (" + e.Message + "); tried again.");
                    continue;
                }
                if (displaced != null) result.Add(displaced);
                result.Add(sa with { Kind = TakeoverSetAsideKind.Returned });
                done++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Any half-made temporary copy is removed so no stray file is left in the folder.
                if (tmp != null) TryDelete(tmp);
                pending++; result.Add(sa);
            }
        }
        return new ReturnResult(result, done, pending, problems);
    }

    private static void TryDelete(string file)
    {
        try { if (File.Exists(file)) File.Delete(file); } catch { }
    }

    private static string TimeText(TimeSpan t)
    {
        double m = t.TotalMinutes;
        // Only whole minutes are written as minutes: 120 s gives "2 minutes" and 90 s gives "90
        // seconds".
        if (m >= 1 && Math.Abs(m - Math.Round(m)) < 0.0001)
            return ((int)Math.Round(m)) == 1 ? "1 minute" : ((int)Math.Round(m)) + " minutes";
        int s = (int)Math.Round(t.TotalSeconds);
        return s == 1 ? "1 second" : s + " seconds";
    }

    /// <summary>
    /// Source files from before the join's data that are missing on this
    /// computer: keep-out candidates. When too many are missing, the result
    /// is null and the problem names it, so a person can look first.
    /// </summary>
    public static List<string> DeletedHereSince(string folder, ServerFileList sourceList,
        IReadOnlyList<string> ignorePatterns, DateTime? pointUtc, out string problem,
        FolderSkip skip = null)
    {
        problem = "";
        var off = new List<string>();
        int rows = 0;
        foreach (var entry in sourceList.Files.Values)
        {
            // Rows changed after the folder's point are not this computer's concern.
            if (FloSyncCodeTree.AfterPoint(entry.ModifiedUtc, pointUtc)) continue;
            string rel = entry.Path;
            string first = rel.Split('\\')[0];
            if (first == ".sync" || first == ".stfolder" || first == ".stversions") continue;
            if (rel == ".stignore") continue;
            // A row on the folder's skip list counts even where a site rule
            // would ignore it.
            bool listed = skip != null && skip.Keep.Any(k => string.Equals(rel, k, StringComparison.OrdinalIgnoreCase)
                || rel.StartsWith(k + "\\", StringComparison.OrdinalIgnoreCase));
            // A listed row is counted even when a site rule would ignore it.
            if (!listed && InPlaceNames.IsSiteIgnored(rel, ignorePatterns)) continue;   // not something the copy keeps at all
            rows++;
            string loc = Path.Combine(folder, rel);
            // Anything at that path, whether file or folder, means it was not deleted here.
            if (File.Exists(loc) || Directory.Exists(loc)) continue;                   // it is here, in some form
            if (FloSyncCodeTree.HasResilioStub(folder, rel)) continue;       // Resilio's own quiet version is here
            // Only when the folder itself is there: a missing folder alone
            // is never counted as this PC's deletion.
            string parent = Path.GetDirectoryName(rel) ?? "";
            // When the parent folder is missing, the file is not counted as a deletion made here.
            if (parent.Length > 0 && !Directory.Exists(Path.Combine(folder, parent))) continue;
            off.Add(rel);
        }
        // For example, with 1,000 counted rows, 251 missing files is over a quarter, so null is
        // returned and a person must look.
        if (off.Count > 5000 || (rows > 0 && off.Count > rows * 0.25))
        {
            problem = off.Count.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) +
                      " of the source's " + rows.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) +
                      " files are missing on this computer; that is not a few deletes, so nothing is kept out and the join waits until a person looks";
            return null;
        }
        // The list is sorted without regard to case so the keep-out lines come out in a stable
        // order.
        off.Sort(StringComparer.OrdinalIgnoreCase);
        return off;
    }

    /// <summary>
    /// The reason a folder waits for its building, or null to run now: waits
    /// end when the building stops, or after the build limit (in which the
    /// folder joins anyway and logs it). A normal copy waits for the server's
    /// copy first.
    /// </summary>
    private string CodeTreeJoinGate(FloSyncFolder e, IReadOnlyList<TakeoverStatusFile> ready,
        bool hasCopy, TakeoverContext c, string path)
    {
        try
        {
            var busy = FolderBuildCheck.Busy(
                _opt.Processes?.Invoke() ?? FolderBuildCheck.ListNow(), path);
            // Once the programs stop, the clock is cleared, so a later build starts a new full
            // wait.
            if (busy.Count == 0) { lock (_buildBusySince) _buildBusySince.Remove(e.Id); }
            else
            {
                var now = Now;
                DateTime since;
                lock (_buildBusySince)
                {
                    // The wait is restarted when no start time is stored yet, or when the stored
                    // start lies in the future, as after the clock is set back.
                    if (!_buildBusySince.TryGetValue(e.Id, out since) || since > now)
                        _buildBusySince[e.Id] = since = now;
                }
                // With a start at 10:00 and a 30-minute limit, the message says "goes ahead at
                // 10:30".
                if (now - since < _opt.BuildBusyLimit)
                    return FloSyncCodeTree.BuildRunningHere(path, busy) +
                        "; goes ahead at " + (since + _opt.BuildBusyLimit).ToLocalTime()
                            .ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) +
                        " if they keep running";
                // After the limit the join goes ahead and this is logged, rather than waiting any
                // longer.
                LogOnce(e.Name + ": the programs in " + path + " kept running for " + TimeText(_opt.BuildBusyLimit) +
                        " (" + FolderBuildCheck.Named(busy) + "), so they are not a short build; the join goes ahead " +
                        "(build output is on the folder's skip list)", false);
            }
        }
        catch { }
        // The source is matched on its trimmed id without regard to case, and only when its card
        // is in the Source phase.
        if (!ready.Any(s => string.Equals(s.DeviceId, (e.TakeoverFrom ?? "").Trim(), StringComparison.OrdinalIgnoreCase) &&
                            s.Phase == TakeoverPhase.Source))
            return null;   // the source's own copy is not there yet: nothing to wait for
        if (IsServerSite) return null;
        // A folder that several PCs hold: the server joins first.
        var server = c.ServerId;
        // A normal copy waits only when the server is another device, gets this folder and has not
        // yet reached Done.
        if (server != null && !string.Equals(server, c.MyDeviceId, StringComparison.OrdinalIgnoreCase) &&
            (c.GetsFolder == null || SafeGets(c.GetsFolder, e.Id, server)) &&
            !ready.Any(s => string.Equals(s.DeviceId, server, StringComparison.OrdinalIgnoreCase) &&
                            s.Phase == TakeoverPhase.Done))
            return "waiting for the server to finish its copy first";
        return null;
    }

    /// <summary>
    /// A move's source publishes its own list of folder files while its
    /// folder is idle, and refreshes it regularly while the move runs, so the
    /// other PCs can join from it.
    /// </summary>
    private void PublishSourceListIfDue(FloSyncFolder e, string path, TakeoverFolderState st,
        JoinStatus status, TakeoverContext c)
    {
        if (IsServerSite || st.Phase != TakeoverPhase.Source || string.IsNullOrEmpty(c.MyDeviceId)) return;
        if (status == null || !status.Idle || status.Error != null) return;
        string dir = StatusFolder(e.Id);
        if (dir == null || TakeoverStatusFiles.IsFinished(dir)) return;
        var now = Now;
        // The now >= last test makes a clock set back count as due, so the list is refreshed.
        if (_sourceListWrittenUtc.TryGetValue(e.Id, out var last) && now >= last &&
            now - last < FloSyncCodeTree.SourceListEvery) return;
        var list = ServerFileLists.FromDisk(e.Id, c.MyDeviceId, st.Phase, path, now);
        if (list == null)
        {
            // Try again in half an hour rather than every loop pass.
            _sourceListWrittenUtc[e.Id] = now - FloSyncCodeTree.SourceListEvery + TimeSpan.FromMinutes(30);
            LogOnce("the list of this computer's files of " + e.Name + " could not be made (a part could not be read); the other PCs wait for it.", true);
            return;
        }
        ServerFileLists.Write(dir, list, "source-files.flosync");
        _sourceListWrittenUtc[e.Id] = now;
        FloSyncLog.WriteInfo("[FloSync] the list of this computer's files of " + e.Name + " was written (" +
                              list.Files.Count + " files), for the PCs that join.");
    }

    /// <summary>
    /// The shared list-of-set-aside-files note for a folder's decided
    /// computer. Refreshed whenever there is something new in the set
    /// aside; the result's own paths point at that computer's local copies.
    /// </summary>
    private SetAsideNote SetAsideNoteFor(FloSyncFolder e, TakeoverFolderState st, TakeoverContext c, string dir)
    {
        if (st.SetAside.Count == 0) return null;
        string file = SafeName(c.Machine) + "__" + SafeName(c.UserLabel) + ".set-aside.txt";
        string full = Path.Combine(dir, file);
        // The mark changes when the number of rows or the number of returned rows changes: 4 rows
        // with 1 returned gives 4*31+1 = 125.
        int mark = st.SetAside.Count * 31 +
                   st.SetAside.Count(s => s.Kind == TakeoverSetAsideKind.Returned);
        bool current;
        // A missing note file forces a rewrite even when the mark is unchanged.
        lock (_setAsideListWritten) current = _setAsideListWritten.TryGetValue(e.Id, out var m) && m == mark && File.Exists(full);
        if (!current)
        {
            try
            {
                Directory.CreateDirectory(dir);
                var lines = new List<string>
                {
                    "Files of " + e.Name + " on " + c.Machine + " (" + c.UserLabel + ") that the move listed, " +
                        Now.ToLocalTime().ToString("d MMM yyyy HH:mm") + ".",
                    "Set-aside copies are in " + KeptRoot(e) + " on that computer until a person removes them. FloSync deleted nothing.",
                    ""
                };
                lines.AddRange(st.SetAside.Select(s => s.Original + "\t" + SetAsideNote.KindText(s.Kind) +
                                                       (s.KeptAt.Length > 0 ? "\t" + s.KeptAt : "")));
                // The note is written to a temporary file and then moved over the old one, so
                // readers never see it half written.
                File.WriteAllLines(full + ".tmp", lines);
                File.Move(full + ".tmp", full, true);
                lock (_setAsideListWritten) _setAsideListWritten[e.Id] = mark;
            }
            catch (Exception ex)
            {
                LogOnce("the list of set-aside files of " + e.Name + " could not be written: " + ex.Message, true);
                // An empty name tells the note there is no file for it.
                file = "";
            }
        }
        return SetAsideNote.Of(st.SetAside, KeptRoot(e) ?? "", file);
    }

    /// <summary>
    /// The decided copies' set-aside lists as this computer can display
    /// them, labelled by device; only this computer's own view is given its
    /// holding place.
    /// </summary>
    private IReadOnlyList<SetAsideView> SetAsidesOf(FloSyncFolder e, string dir,
        IEnumerable<TakeoverStatusFile> cards, TakeoverContext c)
    {
        var result = new List<SetAsideView>();
        if (dir == null) return result;
        foreach (var s in cards)
        {
            try
            {
                if (s.SetAside == null) continue;
                // When no device matches, FirstOrDefault gives the default value; if the label is
                // blank, the machine name is used instead.
                string label = c.Devices.FirstOrDefault(d => string.Equals(d.DeviceId, s.DeviceId, StringComparison.OrdinalIgnoreCase)).Name;
                if (string.IsNullOrWhiteSpace(label)) label = s.Machine;
                bool mine = !string.IsNullOrEmpty(c.MyDeviceId) && string.Equals(s.DeviceId, c.MyDeviceId, StringComparison.OrdinalIgnoreCase);
                // Only this computer's own view gets a holding path, because other computers'
                // paths would not resolve here.
                var view = SetAsideView.Of(s, e.Name, label, mine, dir, mine ? KeptRoot(e) : null);
                if (view != null) result.Add(view);
            }
            catch { }
        }
        return result;
    }

    /// <summary>
    /// A kept-out folder's keep-out lines (the user may have removed any).
    /// </summary>
    private static IEnumerable<string> KeptOutLines(TakeoverFolderState st)
        => st.SetAside.Where(s => s.Kind == TakeoverSetAsideKind.DeletedHere).Select(s => FloSyncSkipList.PathLine(s.Original));
}
