using System.Globalization;
using System.Text.Json.Nodes;
using Syderio.Services;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Carries out the requests to remove a Resilio shared folder from this PC's sync root.
///
/// <para>Two rounds, because "look at this one alone" must never remove a whole share. The first
/// round is <see cref="ResilioRemoveKind.LookAlone"/>: this PC only lists what the folder holds,
/// nothing is moved and Resilio is not touched, and the reply carries a verdict
/// (<see cref="ResilioShareVerdict"/>) and a hash of what was seen. The remove round only does
/// something if it belongs to this PC's last look and the folder still looks the same. Then Resilio
/// lets go of the folder and its files go to the Windows Recycle Bin, or to Syderio's Removed copies
/// where the Recycle Bin does not take them.</para>
///
/// <para>Each request is handled once and ignored when it is older than
/// <see cref="ResilioShareRemoval.MaxAge"/>; the answer is written to this PC's answer file.</para>
/// </summary>
public sealed class ResilioRemoveWorker
{
    private const int MaxEntries = 100000;

    private readonly string _folder;
    private readonly string _stateFile;
    private readonly IStaleCopyBin _bin;
    private readonly RemovedCopiesStore _removed;
    private readonly Func<DateTime> _now;
    private readonly object _lock = new();

    /// <param name="bin">The Recycle Bin.</param>
    /// <param name="removed">Where files are put when the Recycle Bin does not take them.</param>
    public ResilioRemoveWorker(string folder, string stateFile, IStaleCopyBin bin,
                               RemovedCopiesStore removed, Func<DateTime>? now = null)
    {
        _folder = folder;
        _stateFile = stateFile;
        _bin = bin;
        _removed = removed;
        _now = now ?? (() => DateTime.UtcNow);
    }

    private record State(List<string> Handled, string? LookId, string? LookShare,
                         string? LookHash, string? LookContentHash, DateTime LookUtc);

    private State Load()
    {
        try
        {
            if (File.Exists(_stateFile)
                && JsonNode.Parse(File.ReadAllText(_stateFile)) is JsonObject o)
            {
                var handled = (o["handled"] as JsonArray)?
                    .Select(n => n?.GetValue<string>() ?? "")
                    .Where(s => s.Length > 0).ToList() ?? [];
                var look = o["look"] as JsonObject;
                // If the time is missing or cannot be parsed, lookUtc stays DateTime.MinValue.
                // Remove then finds the look too old and refuses.
                DateTime.TryParse((string?)look?["utc"], CultureInfo.InvariantCulture,
                                  DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var lookUtc);
                return new State(handled, look?["id"]?.GetValue<string>(), look?["share"]?.GetValue<string>(),
                                 look?["hash"]?.GetValue<string>(), look?["contentHash"]?.GetValue<string>(),
                                 DateTime.SpecifyKind(lookUtc, DateTimeKind.Utc));
            }
        }
        catch { }
        // A missing or unreadable state file gives an empty state with no look, so any remove
        // round is refused until a new look is made.
        return new State([], null, null, null, null, DateTime.MinValue);
    }

    private void Save(State s)
    {
        // The state file keeps at most the 50 most recent handled ids.
        var o = new JsonObject { ["handled"] = new JsonArray(s.Handled.TakeLast(50).Select(h => (JsonNode?)JsonValue.Create(h)).ToArray()) };
        if (s.LookId is not null)
            o["look"] = new JsonObject
            {
                ["id"] = s.LookId,
                ["share"] = s.LookShare,
                ["hash"] = s.LookHash,
                ["contentHash"] = s.LookContentHash,
                ["utc"] = s.LookUtc.ToString("o", CultureInfo.InvariantCulture),
            };
        ResilioShareRemoval.WriteAtomic(_stateFile, o.ToJsonString());
    }

    /// <summary>
    /// Looks for a request once. <c>null</c> when there is nothing new to tell.
    /// </summary>
    public ResilioRemoveOutcome? Process(ResilioRemoveContext c)
    {
        // One request at a time. Load, change and Save of the state file must not overlap.
        lock (_lock)
        {
            try { return ProcessCore(c); }
            catch (Exception ex)
            {
                FloSyncLog.WriteWarn("[FloSync] removing a Resilio share: " + ex.Message);
                return null;
            }
        }
    }

    private ResilioRemoveOutcome? ProcessCore(ResilioRemoveContext c)
    {
        // Never if there is no device ID of its own: nothing could be ours then.
        if (!FloSyncRegistry.IsValidDeviceId(FloSyncAccess.NormalizeDevice(c.MyDeviceId))) return null;
        var req = ResilioShareRemoval.ReadRequest(_folder, c.MyDeviceId);
        // No matter which round: without a request there is nothing to answer.
        if (req is null) return null;
        var state = Load();
        // Each request id is answered once; a later pass over the same request file returns null.
        if (state.Handled.Contains(req.Id)) return null;
        var now = _now();
        // A request more than an hour in the future is treated like one that is too old. The hour
        // allows for clocks on the two devices not agreeing.
        if (now - req.CreatedUtc > ResilioShareRemoval.MaxAge || req.CreatedUtc > now + TimeSpan.FromHours(1))
        {
            // An expired request is marked handled so the warning is logged once and not on every
            // pass.
            Save(state with { Handled = [.. state.Handled, req.Id] });
            FloSyncLog.WriteInfo("[FloSync] a request to remove the Resilio share " + req.Share
                                 + " was ignored: it is older than " + ResilioShareRemoval.MaxAge.Days + " days.");
            return null;
        }
        // Returns before the id is marked handled, so the same request is tried again on a later
        // pass once the folders are known.
        if (c.Folders is null) return null;

        string? shareFolder;
        ResilioRemoveAnswer answer;
        var refusal = Guard(req, c, out shareFolder);
        if (refusal is not null)
            answer = Answer(req, c, ResilioRemoveState.Refused, null, null, refusal);
        else if (req.Kind == ResilioRemoveKind.Look)
            answer = Look(req, c, shareFolder!, ref state);
        else
            answer = Remove(req, c, shareFolder!, state);

        ResilioShareRemoval.WriteAtomic(
            ResilioShareRemoval.AnswerFile(_folder, c.Machine, c.UserName),
            ResilioShareRemoval.Serialize(answer));
        // Look has already saved the new look to the state file, so the file is read again here;
        // marking the id handled then keeps that look for the remove round.
        state = Load();
        Save(state with { Handled = [.. state.Handled, req.Id] });

        var line = ResilioShareRemoval.AnswerLine(answer, "this PC");
        if (answer.State is ResilioRemoveState.Removed or ResilioRemoveState.Problem)
            FloSyncLog.WriteWarn("[FloSync] " + line);
        else
            FloSyncLog.WriteInfo("[FloSync] " + line + " (asked by " + req.RequestedBy + ")");
        return new ResilioRemoveOutcome(req, answer);
    }

    /// <summary>
    /// The request is about a folder of its own: an exact top level name, under this PC's sync
    /// root, a real Resilio share (it has a real <c>.sync</c> folder) that is <b>not</b> a FloSync
    /// folder and <b>not</b> a folder FloSync syncs on this PC. The name check comes first.
    /// </summary>
    private static string? Guard(ResilioRemoveRequest req, ResilioRemoveContext c, out string shareFolder)
    {
        // Refusals leave shareFolder empty, and the caller uses it only when Guard returns null.
        shareFolder = "";
        if (c.IsServer)
            return "the server does not remove Resilio shares this way (it has no Recycle Bin for a person).";
        // The name check comes before any path is built or any disk access.
        var name = ResilioShareRemoval.NameRefusal(req.Share, c.Folders);
        if (name is not null) return name;
        var root = c.Root.TrimEnd('\\');
        // For example, a root "D:\Sync\" and a share " Photos " give "D:\Sync\Photos".
        var candidate = root + "\\" + req.Share.Trim();
        string full;
        try { full = Path.GetFullPath(candidate).TrimEnd('\\'); }
        catch { return "“" + req.Share + "” is not a folder name."; }
        // The full path is one level below this computer's own sync root; this keeps relative or
        // drive tricks out.
        if (!string.Equals(Path.GetDirectoryName(full)?.TrimEnd('\\'),
                           Path.GetFullPath(root + "\\").TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            return "“" + req.Share + "” is not a top level folder.";
        try
        {
            if (!Directory.Exists(full)) return "“" + req.Share + "” is not on this PC.";
            // Linked folders are refused, so removal cannot follow a link out of the sync root.
            if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
                return "“" + req.Share + "” is a linked folder, so it is not removed.";
        }
        catch (Exception ex) { return "“" + req.Share + "” cannot be read: " + ex.Message; }
        // A Resilio share has a real .sync folder.
        if (!ResilioLetGo.HasSyncFolder(full))
            return "“" + req.Share + "” is not a Resilio share on this PC (it has no real .sync folder).";
        try
        {
            // .stfolder marks a FloSync folder, which must not be confused with a share.
            if (Directory.Exists(Path.Combine(full, ".stfolder")) || File.Exists(Path.Combine(full, ".stfolder")))
                return "“" + req.Share + "” is a FloSync folder on this PC.";
        }
        catch { return "“" + req.Share + "” cannot be read."; }
        // A folder FloSync syncs on this PC, one inside it or one around it, is never let go of.
        foreach (var sp in c.SyncthingPaths)
        {
            string fs;
            // A synced path that cannot be resolved is skipped.
            try { fs = Path.GetFullPath(sp).TrimEnd('\\'); } catch { continue; }
            // Refused on an exact match, a synced folder inside the share (for example
            // "D:\Sync\Photos\A"), or the share inside a synced folder. The "\\" suffix keeps
            // "Photos2" from matching "Photos".
            if (string.Equals(fs, full, StringComparison.OrdinalIgnoreCase)
                || fs.StartsWith(full + "\\", StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(fs + "\\", StringComparison.OrdinalIgnoreCase))
                return "“" + req.Share + "” holds a folder FloSync syncs on this PC.";
        }
        shareFolder = full;
        return null;
    }

    private ResilioRemoveAnswer Answer(ResilioRemoveRequest req, ResilioRemoveContext c,
                                       ResilioRemoveState st, ShareListing? listing,
                                       ResilioShareVerdict? verdict, string message,
                                       string hash = "", string where = "")
    {
        // Files first so a list that was cut at the row cap still shows the files.
        var entries = (listing?.Entries ?? [])
            .OrderBy(e => e.Kind switch { ShareEntryKind.File => 0, ShareEntryKind.Link or ShareEntryKind.Unreadable => 1,
                                          ShareEntryKind.Stub => 2, ShareEntryKind.Resilio => 3, _ => 4 })
            .ThenBy(e => e.Path, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // At most 2000 rows are sent. The list is marked cut when the scan was not complete or
        // there were more rows than that.
        return new ResilioRemoveAnswer(req.Id, req.Kind, req.Share, c.MyDeviceId, c.Machine, c.UserName, _now(), st, verdict,
                                       entries.Take(2000).ToList(),
                                       listing?.FileCount ?? 0, listing?.Bytes ?? 0, listing is not null && (!listing.Complete || entries.Count > 2000),
                                       hash, message, where);
    }

    /// <summary>
    /// Lists what the folder holds, judges it and remembers the list for the real round. Nothing
    /// is moved.
    /// </summary>
    private ResilioRemoveAnswer Look(ResilioRemoveRequest req, ResilioRemoveContext c,
                                     string shareFolder, ref State state)
    {
        var listing = ResilioShareRemoval.Scan(shareFolder, MaxEntries);
        // The stub check is only asked for when the listing holds stubs. A problem it reports
        // makes the verdict stricter.
        var stubProblem = listing.Entries.Any(e => e.Kind == ShareEntryKind.Stub) ? c.StubProblem(req.Share) : null;
        var verdict = ResilioShareRemoval.Verdict(listing, stubProblem is null);
        var hash = ResilioShareRemoval.Hash(listing, req.Share, c.MyDeviceId, false);
        var message = ResilioShareRemoval.VerdictText(verdict) + (listing.Complete ? "" : " (more than " + MaxEntries.ToString("N0", CultureInfo.InvariantCulture) + " entries, not all were listed)")
                      + (stubProblem is null ? "" : " (" + stubProblem + ")") + ".";
        // The look's content hash is stored with it, for the check made after Resilio lets go.
        state = state with { LookId = req.Id, LookShare = req.Share, LookHash = hash,
                             LookContentHash = ResilioShareRemoval.Hash(listing, req.Share, c.MyDeviceId, true),
                             LookUtc = _now() };
        Save(state);
        return Answer(req, c, ResilioRemoveState.Looked, listing, verdict, message, hash);
    }

    /// <summary>
    /// Makes Resilio let go of exactly this one folder and sends its files to the Recycle Bin, but
    /// only when the folder still matches the list this PC sent.
    /// </summary>
    private ResilioRemoveAnswer Remove(ResilioRemoveRequest req, ResilioRemoveContext c, string shareFolder, State state)
    {
        var now = _now();
        // The remove must name this PC's last look and the same share (case ignored), and must
        // carry the exact hash that look sent.
        if (state.LookId is null || req.LookId != state.LookId
            || !string.Equals(state.LookShare, req.Share, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(req.ReportHash, state.LookHash, StringComparison.Ordinal))
            return Answer(req, c, ResilioRemoveState.Refused, null, null,
                "this remove does not belong to the last list this PC sent. Look at the files again.");
        // Uses the time the look was made, not the time of the request.
        if (now - state.LookUtc > ResilioShareRemoval.MaxAge)
            return Answer(req, c, ResilioRemoveState.Refused, null, null,
                "the list is more than " + ResilioShareRemoval.MaxAge.Days + " days old. Look at the files again.");

        var before = ResilioShareRemoval.Scan(shareFolder, MaxEntries);
        var hash = ResilioShareRemoval.Hash(before, req.Share, c.MyDeviceId, false);
        var stubProblem = before.Entries.Any(e => e.Kind == ShareEntryKind.Stub) ? c.StubProblem(req.Share) : null;
        var verdict = ResilioShareRemoval.Verdict(before, stubProblem is null);
        // The full hash (false) must match the report, so the folder must still look exactly as it
        // did when the list was sent.
        if (!string.Equals(hash, req.ReportHash, StringComparison.Ordinal))
            return Answer(req, c, ResilioRemoveState.Kept, before, verdict,
                "the folder changed since the list was made. Look at the files again.", hash);
        if (!ResilioShareRemoval.MayRemove(verdict))
            return Answer(req, c, ResilioRemoveState.Kept, before, verdict,
                "the folder has files" + (stubProblem is null ? "" : " (" + stubProblem + ")") + ". They are listed.", hash);

        // 1. Resilio lets go of the folder first; nothing is removed if that fails.
        var letGo = ResilioLetGo.LetGo(shareFolder, false);
        if (!letGo.Ok)
            return Answer(req, c, ResilioRemoveState.Problem, before, verdict,
                "Resilio could not be told to let go (" + letGo.Message + "). Nothing was removed.", hash);
        // 2. Look again after letting go, comparing the content only: if something changed in the
        //    meantime, Resilio gets the folder back and it is kept.
        var after = ResilioShareRemoval.Scan(shareFolder, MaxEntries);
        // After letting go, only the content hash (true) is compared, against the one stored by
        // the look.
        if (!string.Equals(ResilioShareRemoval.Hash(after, req.Share, c.MyDeviceId, true), state.LookContentHash, StringComparison.Ordinal))
        {
            // The folder is kept, so Resilio is asked to take it back. If that fails, the message
            // says so.
            var back = ResilioLetGo.GiveBack(shareFolder);
            return Answer(req, c, ResilioRemoveState.Kept, after, ResilioShareRemoval.Verdict(after, stubProblem is null),
                "the folder changed while it was being removed, so nothing was removed" + (back.Ok ? " and Resilio has it back." : " (Resilio's list could not be put back: " + back.Message + ")."), hash);
        }
        // 3. The whole folder goes to the Recycle Bin. Lost means it is gone but could not be
        //    found in the Recycle Bin, which must not count as removed.
        var stillListed = $"Resilio may still list {req.Share} as missing; it can be removed from Resilio's list by hand, files are already safe in the Recycle Bin.";
        // A single path goes in, so at most one result comes back. A null result falls through to
        // the file-by-file round.
        var put = _bin.PutMany([shareFolder]).FirstOrDefault();
        if (put is not null && put.State == BinPutState.Done)
            return Answer(req, c, ResilioRemoveState.Removed, after, verdict,
                "Removed the Resilio share “" + req.Share + "” from " + c.Machine
                + ": the folder is in the Recycle Bin. " + stillListed, hash, put.Message);
        // A Lost folder is reported as Problem, not Removed, and no file-by-file round follows.
        if (put is not null && put.State == BinPutState.Lost)
            return Answer(req, c, ResilioRemoveState.Problem, after, verdict,
                "the folder is gone but Windows did not show it in the Recycle Bin. Look in the Recycle Bin of " + c.UserName + " on " + c.Machine + ".", hash);
        // The Recycle Bin did not take the folder: send the files file by file instead, folders last.
        return FileByFile(req, c, shareFolder, after, verdict, hash, put?.Message ?? "the Recycle Bin did not answer");
    }

    /// <summary>
    /// The Recycle Bin did not take the whole folder: the files are sent to it one by one, and those
    /// it does not take go to Syderio's Removed copies. <see cref="BinPutState.Lost"/> stops at once.
    /// Emptied folders are removed afterwards, deepest first.
    /// </summary>
    private ResilioRemoveAnswer FileByFile(ResilioRemoveRequest req, ResilioRemoveContext c, string shareFolder,
                                           ShareListing listing, ResilioShareVerdict verdict, string hash, string binWhy)
    {
        var files = listing.Entries.Where(e => e.Kind is ShareEntryKind.File or ShareEntryKind.Link or ShareEntryKind.Unreadable)
            .Select(e => (rel: e.Path, full: Path.Combine(shareFolder, e.Path))).ToList();
        int bin = 0, kept = 0;
        var stayed = new List<string>();
        // An empty file list skips the bin call.
        var putNow = files.Count == 0 ? Array.Empty<BinPut>() : _bin.PutMany(files.Select(f => f.full).ToList());
        for (int i = 0; i < files.Count; i++)
        {
            // If the bin returns fewer results than files, the rest count as NotDone and go to
            // Removed copies.
            var put = i < putNow.Count ? putNow[i] : new BinPut(files[i].full, BinPutState.NotDone, "not reached");
            // Lost stops the round at once. Later files are not touched and no folders are
            // deleted.
            if (put.State == BinPutState.Lost)
                return Answer(req, c, ResilioRemoveState.Problem, listing, verdict,
                    "stopped: " + files[i].rel + " is gone but Windows did not show it in the Recycle Bin. "
                    + bin + " files went to the Recycle Bin before it.", hash);
            if (put.State == BinPutState.Done)
            {
                bin++;
                continue;
            }
            // Files the bin did not take go to Removed copies. Those that fail there are listed as
            // staying.
            var keep = _removed.Put(files[i].full, files[i].rel, req.Share);
            if (keep.State == BinPutState.Done) kept++;
            else if (keep.State == BinPutState.Lost)
                return Answer(req, c, ResilioRemoveState.Problem, listing, verdict,
                    "stopped: " + files[i].rel + " could not be checked in Syderio's Removed copies (" + keep.Message + ").", hash);
            else stayed.Add(files[i].rel + " (" + keep.Message + ")");
        }
        // Longest paths first, so child folders are deleted before their parents.
        foreach (var dir in listing.Entries.Where(e => e.Kind == ShareEntryKind.Folder)
                 .Select(e => Path.Combine(shareFolder, e.Path)).OrderByDescending(p => p.Length))
        {
            // Only folders that are empty are deleted. Failures are ignored, and the folder stays.
            try { if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); } catch { }
        }
        bool gone = false;
        try
        {
            // The share folder itself is deleted only when it is empty. gone tells the message
            // which way it went.
            if (Directory.Exists(shareFolder) && !Directory.EnumerateFileSystemEntries(shareFolder).Any())
                Directory.Delete(shareFolder);
            gone = !Directory.Exists(shareFolder);
        }
        catch { }
        var folder = _removed.FolderOf(req.Share);
        // For example, bin 3 and kept 1 give "3 files in the Recycle Bin, 1 file in Syderio's
        // Removed copies for 30 days (…)".
        var detail = (bin > 0 ? bin + (bin == 1 ? " file" : " files") + " in the Recycle Bin" : "")
                   + (bin > 0 && kept > 0 ? ", " : "")
                   + (kept > 0 ? kept + (kept == 1 ? " file" : " files") + " in Syderio's Removed copies for 30 days (" + folder + ")" : "");
        if (stayed.Count > 0)
            return Answer(req, c, ResilioRemoveState.Problem, listing, verdict,
                stayed.Count + (stayed.Count == 1 ? " file" : " files") + " could not be moved and stayed in the folder: " + string.Join(", ", stayed.Take(10))
                + (stayed.Count > 10 ? " and " + (stayed.Count - 10) + " more" : "")
                + (detail.Length > 0 ? ". Moved: " + detail : "") + ". The Recycle Bin did not take the folder (" + binWhy + ").", hash, folder);
        var stillListedWhy = string.Format(CultureInfo.InvariantCulture,
            "Resilio may still list {0} as missing; it can be removed from Resilio's list by hand, files are already safe in the Recycle Bin.", req.Share);
        // When some files went to Removed copies, the closing text names where they are instead of
        // only the Recycle Bin.
        if (kept > 0)
            stillListedWhy = "Resilio may still list " + req.Share + " as missing; it can be removed from Resilio's list by hand, the files are safe (" + detail + ").";
        return Answer(req, c, ResilioRemoveState.Removed, listing, verdict,
            "Removed the Resilio share “" + req.Share + "” from " + c.Machine + " (" + (detail.Length > 0 ? detail : "no files") + ")"
            + (gone ? "." : "; the empty folder " + shareFolder + " could not be removed (something still holds it), it is empty.")
            + " " + stillListedWhy, hash, kept > 0 ? folder : "");
    }
}
