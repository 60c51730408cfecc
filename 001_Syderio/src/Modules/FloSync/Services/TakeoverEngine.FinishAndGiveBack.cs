using System.Security.Cryptography;
using System.Text.Json;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Runs the move of a folder from Resilio: every computer in the folder
/// reports how far it got, the owner finishes the move once every computer
/// is done, shares the move let go of are given back to Resilio once they
/// are gone from the list, and on a computer that was not given the folder
/// the old copy is cleared against the server's list of files.
/// </summary>
public sealed partial class TakeoverEngine
{
    /// <summary>
    /// The problem that keeps a server's list of files from being trusted
    /// yet, or null. When set it alone answers; unset, the answer comes from
    /// this PC's own check, renewed every 30 seconds.
    /// </summary>
    public Func<string?>? StaleListProblemOverride { get; init; }

    private bool IsServerSite => _opt.ServerSite ?? _site.Kind == FloSyncSiteKind.Server;

    /// <summary>
    /// This PC's record of clearing the folder's old copy, or null when
    /// there is none.
    /// </summary>
    public StaleCopyRecord? StaleCopyOf(string folderId)
    {
        lock (_lock) { Load(); return _states!.TryGetValue(folderId, out var st) ? st.StaleCopy : null; }
    }

    // The list of Resilio shares on this PC is read again at most every 30 seconds.
    private List<string>? SharesNow()
    {
        // Reading at 10:00:00 and again at 10:00:20 returns the 10:00:00 list. A time set back
        // also returns the cached list until 30 seconds have passed by the clock.
        if (Now - _sharesReadUtc >= TimeSpan.FromSeconds(30))
        {
            _shares = ResilioLetGo.FindShares(Root, null);
            _sharesReadUtc = Now;
        }
        return _shares;
    }

    /// <summary>One picture of the move: the shares not taken over yet, a
    /// card per folder in the move with a row per computer and its clashes,
    /// the old copies and the set-aside sections.</summary>
    public TakeoverSnapshot Snapshot(TakeoverContext c)
    {
        var takeovers = c.List.Where(f => f.Takeover && !f.IsDeviceEntry).ToList();
        var taken = new HashSet<string>(
            c.List.Where(f => !f.IsDeviceEntry).Select(f => f.RelativePath.Split('\\')[0]), StringComparer.OrdinalIgnoreCase);
        var discovered = SharesNow()!.Where(n => FloSyncFolders.IsTakeoverCandidate(n, c.SystemReadiness, c.CompanyNeverMove) && !taken.Contains(n))
            .Select(n => new ResilioShareView(n, Root + "\\" + n)).ToList();
        var folders = new List<TakeoverFolderView>();
        var sections = new List<SetAsideView>();
        foreach (var f in takeovers)
        {
            // A finished folder is a normal folder, and its section and card are not built.
            if (TakeoverStatusFiles.IsFinished(StatusFolder(f.Id))) continue; // finished: normal folder now, not shown
            var stored = StateOf(f.Id);
            var statuses = ReadStatuses(f.Id);
            sections.AddRange(SetAsidesOf(f, StatusFolder(f.Id), statuses, c));
            var devices = new List<TakeoverPcRow>();
            var sourceName = c.Devices.FirstOrDefault(x => string.Equals(x.DeviceId, f.TakeoverFrom, StringComparison.OrdinalIgnoreCase)).Name;
            var clashViews = new List<TakeoverClashView>();
            foreach (var d in c.Devices)
            {
                // This PC's row comes from its stored state, not from a status file.
                var s = d.Self ? null : statuses.FirstOrDefault(x => string.Equals(x.DeviceId, d.DeviceId, StringComparison.OrdinalIgnoreCase));
                var isSource = string.Equals(d.DeviceId, f.TakeoverFrom?.Trim(), StringComparison.OrdinalIgnoreCase);
                // not one of the computers for this folder: a computer that
                // still has a Resilio share of it gets a row saying so, any
                // other is left out
                if ((d.Self ? c.MemberIds != null && !c.MemberIds.Contains(f.Id)
                        : s?.Phase == TakeoverPhase.NotHere || (!isSource && c.GetsFolder != null && !SafeGets(c.GetsFolder, f.Id, d.DeviceId))))
                {
                    if (d.Self ? ResilioStillHas(f) : (s?.ResilioShare == true))
                        devices.Add(new TakeoverPcRow(d.DeviceId, d.Name, d.Self, d.Self || d.Online, TakeoverPhase.NotHere,
                            TakeoverText.Row(TakeoverPhase.NotHere, 0, 0, 0, null, null), false, s?.UpdatedUtc, NotMember: true, ResilioHint: ResilioHintFor(f.Name)));
                    continue; // never got the folder and has nothing of it
                }
                TakeoverPhase phase; bool problem; int clashes; DateTime? updated = null; string text; bool? resilio = null;
                if (d.Self)
                {
                    resilio = ResilioStillHas(f); phase = stored.ReportedPhase;
                    problem = !string.IsNullOrWhiteSpace(stored.Problem); clashes = stored.Clashes.Count;
                    text = TakeoverText.WithSetAside(TakeoverText.WithLocalOnly(
                        TakeoverText.Row(phase, stored.Checked, stored.Total, clashes, stored.Problem, sourceName, stored.Activity, stored.ScanPercent, stored.Reason), phase, stored.LocalOnlyFiles, stored.Problem),
                        SetAsideNote.Of(stored.SetAside, "", "")?.Aside ?? 0);
                    foreach (var cl in stored.Clashes) clashViews.Add(new TakeoverClashView(KeptFrom(cl, d.Name, sourceName), cl.Original, cl.Renamed));
                }
                else if (s != null)
                {
                    resilio = s.ResilioShare; phase = s.Phase;
                    problem = !string.IsNullOrWhiteSpace(s.Problem); clashes = s.ClashCount; updated = s.UpdatedUtc;
                    text = TakeoverText.WithSetAside(TakeoverText.WithLocalOnly(
                        TakeoverText.Row(phase, s.Checked, s.Total, clashes, s.Problem, sourceName, s.Activity, s.ScanPercent, s.Reason,
                            s.SyncState == "scanning" ? s.SyncStateSinceUtc : null, Now), phase, s.LocalOnlyFiles, s.Problem),
                        s.SetAside?.Aside ?? 0);
                    foreach (var cl in s.Clashes) clashViews.Add(new TakeoverClashView(KeptFrom(cl, d.Name, sourceName), cl.Original, cl.Renamed));
                }
                else
                {
                    // A computer with no status file yet shows as letting go, with no problem and
                    // no update time.
                    phase = TakeoverPhase.LettingGo; problem = false; updated = null;
                    text = d.Online ? "not started yet" : "off, will catch up when it is on";
                }
                var hint = phase is TakeoverPhase.LettingGo or TakeoverPhase.NotHere
                    && resilio == true ? ResilioHintFor(f.Name) : null;
                devices.Add(new TakeoverPcRow(d.DeviceId, d.Name, d.Self, d.Self || d.Online, phase, text, problem, updated, NotMember: false, ResilioHint: hint));
            }
            var path = PathOf(f);
            // a clash whose renamed copy is gone from disk no longer shows;
            // each file is looked up at most every 30 seconds
            var card = new TakeoverFolderView(f.Id, f.Name, _site.FolderPathFor(f), "", devices,
                clashViews.Where(cl => ClashStillThere(path, cl.Renamed)).ToList());
            // With 2 of 3 rows done this reads "2 of 3 computers done", and with a single row "1
            // of 1 computer done".
            folders.Add(card with
            {
                Summary = card.DoneCount + " of " + card.MemberCount + (card.MemberCount == 1 ? " computer" : " computers") + " done"
            });
        }
        return new TakeoverSnapshot(discovered, folders) { OldCopies = OldCopiesFor(takeovers, c), SetAsides = sections };
    }

    // A provider that throws counts as a yes.
    private static bool SafeGets(Func<string, string, bool> gets, string folderId, string deviceId)
    {
        // A throwing provider counts as yes, so the computer is treated as one that gets the
        // folder and keeps its full row.
        try { return gets(folderId, deviceId); }
        catch { return true; }
    }

    private static string KeptFrom(TakeoverClash cl, string pcName, string? sourceName)
    {
        if (cl.Swap != TakeoverClashSwap.NewerKept) return pcName;
        if (!string.IsNullOrWhiteSpace(sourceName)) return sourceName;
        return "the source";
    }

    private bool ClashStillThere(string folder, string renamed)
    {
        // Only a relative name inside the folder is looked up. A rooted name, one with a drive
        // colon or one with a ".." step counts as gone, so such a clash is dropped from the card.
        if (string.IsNullOrWhiteSpace(renamed) || Path.IsPathRooted(renamed) || renamed.Contains(':')
            || renamed.Split('\\', '/').Any(p => p == ".."))
            return false;
        var full = Path.Combine(folder, renamed);
        var now = Now;
        lock (_clashSeen)
        {
            if (_clashSeen.TryGetValue(full, out var seen))
            {
                var (wasHere, checkedUtc) = seen;
                // A cached answer counts only while it is under 30 seconds old and not from the
                // future. If the clock was set back, the file is looked at again rather than
                // trusting a time that lies ahead of now.
                if (now >= checkedUtc && now - checkedUtc < TimeSpan.FromSeconds(30)) return wasHere;
            }
            bool here;
            try { here = File.Exists(full); }
            catch { here = false; }
            // The cache is bounded by clearing it whole once it passes the limit. This costs one
            // fresh disk look per clash afterwards and never gives a wrong answer.
            if (_clashSeen.Count > RealFileLookLimit) _clashSeen.Clear();
            _clashSeen[full] = (here, now);
            return here;
        }
    }

    /// <summary>
    /// Finishes a folder's move once every computer that gets the folder is
    /// done: writes the finish mark in the folder's company folder and
    /// clears the status files; from then on it is a normal FloSync folder.
    /// </summary>
    public FolderAddResult Finish(TakeoverContext c, string folderId, string? by)
    {
        var f = c.List.FirstOrDefault(x => x.Id == folderId && !x.IsDeviceEntry);
        if (f == null) return new FolderAddResult(false, "That folder is not in the list.");
        if (!f.Takeover) return new FolderAddResult(false, "That folder was not moved from Resilio.");
        var statusFolder = StatusFolder(folderId);
        if (statusFolder == null) return new FolderAddResult(false, "The company folder for the move's records is not available.");
        // Finishing twice is a success that writes nothing.
        if (TakeoverStatusFiles.IsFinished(statusFolder))
            return new FolderAddResult(true, "The move of " + f.Name + " was already finished.", f);
        // Readiness is judged from a fresh snapshot, the same picture the owner sees.
        var me = Snapshot(c).Folders.FirstOrDefault(x => x.FolderId == folderId);
        if (me == null || !me.EveryoneDone)
            return new FolderAddResult(false, "Not every computer is done with " + f.Name + " yet (" + (me?.FoldedLine.Replace("Moved from Resilio: ", "") ?? "not known") + "). The move can be finished once every computer that gets the folder is done.");
        try
        {
            TakeoverStatusFiles.WriteFinished(statusFolder, by, Now);
            var cleared = TakeoverStatusFiles.DeleteAllStatusFiles(statusFolder);
            // The finish mark is written before the status files are cleared, so a failure in
            // between leaves the folder already counted as finished.
            lock (_lock) _statusWritten.Remove(folderId);
            FloSyncLog.WriteInfo("[FloSync] the move of " + f.Name + " from Resilio is finished (" + cleared + " status file(s) cleared); it is a normal FloSync folder now.");
            return new FolderAddResult(true, "Finished.", f);
        }
        catch (Exception ex) { return new FolderAddResult(false, "The move could not be finished: " + ex.Message); }
    }

    /// <summary>The ignore lines this PC imported from Resilio for the
    /// folder, followed by the lines the move left out that are not among
    /// them.</summary>
    public IReadOnlyList<string> ImportedIgnoreOf(string folderId)
    {
        var state = StateOf(folderId);
        var kept = KeptOutLines(state).ToList();
        if (kept.Count == 0) return state.ResilioIgnore;
        // Imported lines come first in their own order. Kept-out lines follow only when not
        // already there, so no line appears twice.
        return state.ResilioIgnore.Concat(kept.Where(k => !state.ResilioIgnore.Contains(k))).ToList();
    }

    /// <summary>Whether the owner finished this folder's move.</summary>
    public bool IsFinished(string folderId) => TakeoverStatusFiles.IsFinished(StatusFolder(folderId));

    /// <summary>
    /// Gives back, locally, every share on this PC that the move let go of,
    /// once it is gone from the folder list and nothing configured here uses
    /// its location. Returns what was given back, for the log.
    /// </summary>
    public List<string> GiveBack(TakeoverContext c, IReadOnlySet<string> removedFolderIds)
    {
        var done = new List<string>();
        // When the list could not be read, the gate is reset and nothing is given back, since a
        // missing answer must not look like a removed folder.
        if (!c.ListReadOk) { _giveBackGate.Reset(); return done; } // no answer from the server: give nothing back
        // shares still in the move, by their top folder name, and the names
        // just removed are not given back
        var inList = new HashSet<string>(c.AllTakeovers.Select(f => f.RelativePath.Split('\\')[0]), StringComparer.OrdinalIgnoreCase);
        // Names removed just now are kept out of this round.
        foreach (var removed in c.RemovedNames) inList.Add(removed);
        // every share on this PC that the move let go of, found locally
        var let = ResilioLetGo.FindShares(Root!, ResilioLetGo.HasSyncFolder)!
            .Where(n => !inList.Contains(n) && ResilioLetGo.StateOf(Root + "\\" + n) == LetGoState.LetGo).ToList();
        foreach (var name in _giveBackGate.Observe(let))
        {
            var path = _opt.PathOf != null
                ? _opt.PathOf(new FloSyncFolder(FloSyncFolders.MakeId(name, []), name, name, "", null))
                : Root! + "\\" + name;
            // a place a configured folder still uses is never given back
            if (c.Configured.Any(kv => string.Equals(kv.Value.TrimEnd('\\'), path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) && !removedFolderIds.Contains(kv.Key))) continue;
            var gave = ResilioLetGo.GiveBack(path);
            if (!gave.Ok) { LogOnce("could not give " + name + " back to Resilio: " + gave.Message, true); continue; }
            FloSyncLog.WriteInfo("[FloSync] " + name + " is given back to Resilio on this PC: " + gave.Message);
            _giveBackGate.Forget(name);
            // Only a share that was given back is forgotten. A failed give-back stays and is tried
            // again on a later round.
            done.Add(name); ForgetFolder(name, c); // folder gone locally: its state and status file go with it
        }
        return done;
    }

    /// <summary>A folder whose share was given back here is forgotten completely: its state and this PC's own status file go together.</summary>
    private void ForgetFolder(string name, TakeoverContext c)
    {
        lock (_lock)
        {
            Load();
            // ToList takes a copy, so entries can be removed from _states inside the loop.
            foreach (var kv in _states!.Where(kv => string.Equals(kv.Value.Name, name, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                _states.Remove(kv.Key); _statusWritten.Remove(kv.Key); _lastWalkUtc.Remove(kv.Key);
                var statusFolder = StatusFolder(kv.Key);
                if (statusFolder != null) TakeoverStatusFiles.DeleteOwn(statusFolder, c.Machine, c.UserLabel);
            }
            Save();
        }
    }

    private string? StaleListProblem()
    {
        if (StaleListProblemOverride != null) return StaleListProblemOverride();
        var now = Now;
        // Here, unlike the clash cache, a time before the last check forces a new check.
        if (now >= _staleListCheckedUtc && now - _staleListCheckedUtc < TimeSpan.FromSeconds(30)) return _staleListProblem;
        _staleListProblem = TakeoverStaleListGuard.ProblemFor(_site, now);
        _staleListCheckedUtc = now;
        return _staleListProblem;
    }

    private bool StaleCardKept(string folderId)
    {
        var rec = StaleCopyOf(folderId);
        // The card counts as kept only when the clearing is done and its card was written.
        return rec != null && rec.DoneUtc.HasValue && rec.CardWritten;
    }

    private void SaveStaleRecord(FloSyncFolder e, StaleCopyRecord rec)
    {
        lock (_lock)
        {
            Load();
            // A new state carries the folder name, so ForgetFolder can find it by name later.
            var stored = _states!.TryGetValue(e.Id, out var existing) ? existing : new TakeoverStoredState { Name = e.Name };
            _states[e.Id] = stored with { StaleCopy = rec };
            Save();
        }
    }

    /// <summary>On the server, once the move is finished and the folder is
    /// idle, writes the list of the server's files for the computers that
    /// were not given the folder, again after <see cref="ServerFileLists.WriteEvery"/>.</summary>
    private void PublishServerListIfDue(FloSyncFolder e, string path, TakeoverFolderState st, JoinStatus? status, TakeoverContext c)
    {
        if (!IsServerSite || !st.IsFinished || string.IsNullOrEmpty(c.MyDeviceId)) return;
        var statusFolder = StatusFolder(e.Id);
        if (statusFolder == null || !TakeoverStatusFiles.IsFinished(statusFolder)) return;
        if (status == null || !status.Idle || status.Error != null || status.NeedFiles > 0 || status.NeedDeletes > 0) return;
        var now = Now;
        // After a restart the memory is empty. The file's own write time stands in, so a list
        // written shortly before is not written again at once.
        if (!_serverListWrittenUtc.ContainsKey(e.Id))
        {
            var onDisk = ServerListFileTime(statusFolder, now);
            if (onDisk.HasValue) _serverListWrittenUtc[e.Id] = onDisk.Value;
        }
        // This also rewrites at once when the remembered time lies in the future, as after the
        // clock is set back.
        if (_serverListWrittenUtc.TryGetValue(e.Id, out var written) && now >= written && now - written < ServerFileLists.WriteEvery) return;
        var list = ServerFileLists.FromDisk(e.Id, c.MyDeviceId, st.Phase, path, now);
        if (list != null)
            list = list with
            {
                Files = list.Files.Where(kv => !FloSyncSkipList.IsSkippedAnywhere(kv.Key, e.Skip))
                    .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase)
            };
        if (list == null)
        {
            // try again in 30 minutes
            _serverListWrittenUtc[e.Id] = now - ServerFileLists.WriteEvery + TimeSpan.FromMinutes(30);
            LogOnce("the list of the server's files of " + e.Name + " could not be made (a part of the folder could not be read, or it has too many files); computers that were not given the folder keep their old copy.", true);
            return;
        }
        ServerFileLists.Write(statusFolder, list);
        _serverListWrittenUtc[e.Id] = now;
        FloSyncLog.WriteInfo("[FloSync] the list of the server's files of " + e.Name + " was written (" + list.Files.Count + " files), for the computers that were not given the folder.");
    }

    private static DateTime? ServerListFileTime(string statusFolder, DateTime nowUtc)
    {
        try
        {
            var file = new FileInfo(Path.Combine(statusFolder, "server-files.flosync"));
            if (!file.Exists) return null;
            var written = file.LastWriteTimeUtc;
            // A write time later than now is ignored, so a file stamped in the future cannot hold
            // back new lists.
            return written <= nowUtc ? written : null;
        }
        catch { return null; }
    }

    /// <summary>On a computer that was not given a finished folder, clears
    /// its old copy a slice at a time: only files the server has in the same
    /// version go, everything else stays.</summary>
    private void ClearStaleCopyIfDue(FloSyncFolder e, TakeoverContext c, TakeoverPass pass)
    {
        if (IsServerSite) return;
        if (!(_opt.StaleCopies ?? true)) return;
        var top = FloSyncAccess.CanonPath(e.RelativePath);
        // Only a folder directly under the root is considered. An empty path, a nested path or a
        // name on the never-touch list is left alone.
        if (top.Length == 0 || top.Contains('\\') || TakeoverStaleCopies.NeverTouched(top)) return;
        if (string.IsNullOrEmpty(c.MyDeviceId)) return;
        if (string.Equals(e.TakeoverFrom, c.MyDeviceId, StringComparison.OrdinalIgnoreCase)) return;
        // A folder that is in this PC's list or configured here is a live folder, not an old copy.
        if (c.List.Any(f => f.Id == e.Id) || c.Configured.ContainsKey(e.Id)) return;
        if (!FloSyncPathGuard.IsAllowedFolderPath(_site.FolderPathFor(e), _site, c.AllFolders ?? c.List)) return;
        var statusFolder = StatusFolder(e.Id);
        if (statusFolder == null || !TakeoverStatusFiles.IsFinished(statusFolder)) return;
        var finishedKey = TakeoverStaleCopies.FinishedKey(statusFolder);
        TakeoverStoredState? stored;
        lock (_lock)
        {
            Load();
            _states!.TryGetValue(e.Id, out stored);
        }
        var rec = stored?.StaleCopy;
        // The clearing already finished for this finish mark, so only writing the card is retried.
        // A new finish mark gives a new key and starts over.
        if (rec != null && rec.FinishedKey == finishedKey && rec.DoneUtc.HasValue)
        {
            if (!rec.CardWritten && WriteStaleCard(e, c, statusFolder, NoteOf(rec, "")))
                SaveStaleRecord(e, rec with { CardWritten = true });
            return;
        }
        var state = stored?.State;
        // A folder this PC began joining, may set up, or has clashes in is never cleared as an old
        // copy.
        if (state != null && (state.JoinStartedUtc.HasValue || state.MayConfigure || state.Clashes.Count > 0)) return;
        if (!TakeoverStaleCopies.IsSwitchedOn(statusFolder))
        {
            LogOnce("clearing old copies of " + e.Name + " is switched off by the owner (clearOldCopies in the move's finish mark).", false);
            return;
        }
        var listProblem = StaleListProblem();
        if (listProblem != null)
        {
            LogOnce("the old copy of " + e.Name + " on this PC stays as it is for now: " + listProblem + ".", false);
            return;
        }
        var path = PathOf(e);
        string full;
        try { full = Path.GetFullPath(path).TrimEnd('\\'); }
        catch { return; }
        if (c.Configured.Values.Any(p => SamePath(p, full))) return;
        try
        {
            // A missing folder or a reparse point is left alone, and so is a folder holding a
            // .stfolder entry. Any error reading them also leaves the copy as it is.
            if (!Directory.Exists(full) || (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) return;
            if (Directory.Exists(Path.Combine(full, ".stfolder")) || File.Exists(Path.Combine(full, ".stfolder"))) return;
        }
        catch { return; }
        if (!ResilioLetGo.HasSyncFolder(full)) return;
        // If the share was not let go, the Resilio settings must be readable and must no longer
        // share this path. Otherwise nothing is cleared.
        if (ResilioLetGo.StateOf(full) != LetGoState.LetGo)
        {
            var settings = ResilioSettings();
            if (settings == null || ResilioLetGo.StillShared(full, settings)) return;
        }
        var list = ServerFileLists.Read(statusFolder);
        var serverProblem = TakeoverStaleCopies.ServerListProblem(list, e.Id, Now, c.MyDeviceId);
        if (serverProblem != null)
        {
            LogOnce("the old copy of " + e.Name + " on this PC stays as it is for now: " + serverProblem + ".", false);
            return;
        }
        // A server with no status file does not block the clearing. Only a server status that is
        // not done does.
        var server = ReadStatuses(e.Id).FirstOrDefault(s => string.Equals(s.DeviceId, list!.DeviceId, StringComparison.OrdinalIgnoreCase));
        if (server != null && !server.IsDone)
        {
            LogOnce("the old copy of " + e.Name + " on this PC stays as it is for now: the server is not done with the move.", false);
            return;
        }
        // On a shared disk the copy is never cleared here, only logged.
        var shared = c.SharedDisk;
        if (shared != null)
        {
            LogOnce(SharedDiskGuard.NotClearedText(e.Name, shared), true);
            return;
        }
        var inside = FloSyncFoldersInside(e, c, full);
        var plan = StaleCopyPlanner.Plan(full, list, inside);
        // Skipped paths leave both lists, so they are neither cleared nor reported as kept.
        plan = new StaleCopyPlan(
            plan.Clear.Where(i => !FloSyncSkipList.IsSkippedAnywhere(i.RelativePath, e.Skip)).ToList(),
            plan.Keep.Where(k => !FloSyncSkipList.IsSkippedAnywhere(k.RelativePath, e.Skip)).ToList());
        // A record from an earlier finish mark is replaced, which resets the counts and the start
        // time.
        if (rec == null || rec.FinishedKey != finishedKey)
        {
            rec = new StaleCopyRecord { FinishedKey = finishedKey, StartedUtc = Now };
            FloSyncLog.WriteInfo("[FloSync] clearing the old copy of " + e.Name + " on this PC (this PC was not given the folder): " + plan.Clear.Count + " file(s) the server has in the same version go, " + plan.Keep.Count + " stay.");
        }
        var slice = RunStaleSlice(e, plan);
        // Counts add up across passes. Passes includes this one, so the first slice leaves it at
        // 1.
        rec = rec with { ToBin = rec.ToBin + slice.ToBin, Held = rec.Held + slice.Held, Passes = rec.Passes + 1 };
        // The slice state is saved and the method returns while files remain, or while some files
        // failed and fewer than 3 passes have run. A problem ends the clearing at once. Failed
        // files still there after the third pass are kept.
        if (slice.Problem.Length == 0 && (slice.More || (slice.Failed.Count > 0 && rec.Passes < 3)))
        {
            SaveStaleRecord(e, rec);
            return;
        }
        FinishStaleCopy(e, c, statusFolder, full, inside,
            plan.Keep.Concat(slice.Failed).OrderBy(k => k.RelativePath, StringComparer.OrdinalIgnoreCase).ToList(),
            rec, slice.Problem, pass);
    }
}
