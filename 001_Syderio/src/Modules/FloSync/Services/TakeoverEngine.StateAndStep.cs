using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

public sealed partial class TakeoverEngine
{
    // ---- rule "everything lands as on a new device" -------
    /// <summary>
    /// The rule applied to a folder already being watched. A Due clash row
    /// becomes SourceStays. Every file that was kept off this computer as
    /// deleted here now arrives. A kept copy that is newer than the file that
    /// took its name waits to take its name back.
    /// </summary>
    private TakeoverFolderState ApplyNewDeviceRule(FloSyncFolder e, string folder, TakeoverFolderState st)
    {
        // Only Due rows change; every other swap value is kept as it stands.
        if (st.Clashes.Any(cl => cl.Swap == TakeoverClashSwap.Due))
        {
            st = st with
            {
                Clashes = st.Clashes
                    .Select(cl => cl.Swap != TakeoverClashSwap.Due ? cl : cl with { Swap = TakeoverClashSwap.SourceStays })
                    .ToList()
            };
        }
        // With nothing set aside there is no deleted or differed row to act on, so the state
        // returns with only the clash change.
        if (st.SetAside.Count == 0) return st;

        // Deleted rows leave the set-aside list and their ignore lines are
        // released; this is reported once.
        var dels = st.SetAside.Where(s => s.Kind == TakeoverSetAsideKind.DeletedHere).ToList();
        if (dels.Count > 0)
        {
            // Released lines build on any not yet confirmed removed, so lines from an earlier pass
            // are not lost. Lines of one character or less are dropped, and duplicates are dropped
            // by exact, case-sensitive match.
            var released = st.ReleasedIgnore.Concat(dels.Select(s => FloSyncSkipList.PathLine(s.Original)))
                .Where(l => l.Length > 1).Distinct(StringComparer.Ordinal).ToList();
            st = st with
            {
                SetAside = st.SetAside.Where(s => s.Kind != TakeoverSetAsideKind.DeletedHere).ToList(),
                ReleasedIgnore = released
            };
            // The message holds no folder-specific count beyond the name, so LogOnce reports it
            // once per folder and count, not on every pass.
            LogOnce($"{e.Name}: {dels.Count.ToString("N0", CultureInfo.InvariantCulture)} files that were kept off this computer now arrive (rule of 15 Oct 2026: nothing missing on a joining computer counts as its delete)");
        }

        var keptRoot = KeptRoot(e);

        // A file that was set off to one side may be newer than the copy of
        // it that has taken its name. Such a copy waits to take its name back.
        if (FloSyncCodeTree.Applies(e) && !string.IsNullOrEmpty(keptRoot) && st.SetAside.Any(s => s.Kind == TakeoverSetAsideKind.Differed))
        {
            // A single trailing backslash is forced so that a prefix test on this root cannot
            // match a sibling folder that only shares the start of its name.
            var rootPrefix = Path.GetFullPath(folder).TrimEnd('\\') + "\\";
            var comes = 0;
            var items = new List<TakeoverSetAside>(st.SetAside.Count);
            foreach (var it in st.SetAside)
            {
                // Only Differed rows whose kept copy is newer become WaitsToReturn. Every other
                // row is copied over unchanged so the list keeps its order and length.
                if (it.Kind == TakeoverSetAsideKind.Differed && NewerKeptCopy(rootPrefix, keptRoot, it))
                {
                    items.Add(it with { Kind = TakeoverSetAsideKind.WaitsToReturn });
                    comes++;
                }
                else items.Add(it);
            }
            // The state is replaced only when at least one row changed, so an unchanged pass
            // leaves the same list.
            if (comes > 0)
            {
                st = st with { SetAside = items };
                LogOnce($"{e.Name}: {comes.ToString("N0", CultureInfo.InvariantCulture)} kept versions of this computer are newer than the files that took their name; they take their name back once the folder is send and receive (rule of 15 Oct 2026: the newest wins)");
            }
        }
        return st;
    }

    /// <summary>
    /// True when the copy that was set off to one side, and that stands in
    /// the holding place, is newer than the one that has taken its name.
    /// </summary>
    private static bool NewerKeptCopy(string root, string keptRoot, TakeoverSetAside it)
    {
        try
        {
            var live = Inside(root, it.Original);
            // The kept copy must lie under the holding place. The backslash added to keptRoot
            // stops a neighbour folder with a longer name from passing the prefix test.
            if (live == null || string.IsNullOrEmpty(it.KeptAt)
                || !it.KeptAt.StartsWith(keptRoot.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) return false;
            // A file that may be a placeholder is left alone, since its write time need not match
            // a real local copy.
            if (!File.Exists(it.KeptAt) || !File.Exists(live) || MaybePlaceholder(live)) return false;
            return FloSyncCodeTree.KeepJoinersVersion(File.GetLastWriteTimeUtc(it.KeptAt), File.GetLastWriteTimeUtc(live));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    public IReadOnlyList<string> IgnoreToRemoveOf(string folderId) => StateOf(folderId).ReleasedIgnore;

    public void IgnoreRemoved(string folderId, IEnumerable<string> lines)
    {
        // A null list is treated as empty. The lines are matched by exact, case-sensitive text, as
        // they were stored.
        var done = new HashSet<string>(lines ?? Array.Empty<string>(), StringComparer.Ordinal);
        if (done.Count == 0) return;
        lock (_lock)
        {
            // Loading inside the lock makes sure a removal reported before any read still finds
            // the saved rows.
            Load();
            // An unknown folder, or one with nothing released, needs no write.
            if (!_states.TryGetValue(folderId, out var row) || row.State.ReleasedIgnore.Count == 0) return;
            _states[folderId] = row with
            {
                State = row.State with
                {
                    ReleasedIgnore = row.State.ReleasedIgnore.Where(l => !done.Contains(l)).ToList()
                }
            };
            Save();
        }
    }

    private readonly Dictionary<string, int> _setAsideListWritten = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTime> _sourceListWrittenUtc = new(StringComparer.Ordinal);

    // Guarded by _lock: two runs can overlap, and Dictionary is unsafe to
    // write from two threads.
    private readonly object _lock = new();
    private Dictionary<string, TakeoverStoredState> _states = new(StringComparer.Ordinal);
    private string _savedText = "";

    private readonly FolderRemovalGate _giveBackGate = new();
    // one of each problem per cause for the whole run
    private readonly HashSet<string> _logged = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTime> _lastWalkUtc = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _lastPending = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTime> _buildBusySince = new(StringComparer.Ordinal);
    // the card last written for a folder and when
    private readonly Dictionary<string, (string Text, DateTime AtUtc)> _statusWritten = new(StringComparer.Ordinal);
    private DateTime _sharesReadUtc = DateTime.MinValue;
    private List<string> _shares = new();
    private DateTime _resilioSettingsReadUtc = DateTime.MinValue;
    private readonly Dictionary<string, DateTime> _statusFailLoggedUtc = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (bool Has, DateTime Utc)> _clashSeen = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTime> _serverListWrittenUtc = new(StringComparer.Ordinal);
    private DateTime _removedPurgedUtc = DateTime.MinValue;
    private DateTime _staleListCheckedUtc = DateTime.MinValue;
    private readonly Dictionary<string, (List<TakeoverStatusFile> Cards, DateTime Utc)> _oldCopyCards = new(StringComparer.Ordinal);
    public TakeoverEngine(FloSyncSite site, TakeoverOptions? options = null)
    {
        _site = site;
        _opt = options ?? new TakeoverOptions();
        var dir = Path.GetDirectoryName(site.HomeFolder.TrimEnd('\\'));
        // With no folder above the home folder and no path given, there is no state file. Load and
        // Save then do nothing, and progress lives only in memory.
        _stateFile = _opt.StateFile ?? (string.IsNullOrEmpty(dir) ? null! : Path.Combine(dir, StateFileName));
    }

    private DateTime Now => (_opt.Now ?? (() => DateTime.UtcNow))();
    private string PathOf(FloSyncFolder e) => _opt.PathOf is null ? _site.FolderPathFor(e) : _opt.PathOf(e);
    private string Root => _opt.RootFolder ?? _site.RootFolder;

    /// <summary>
    /// The folder on disk for an entry.
    /// </summary>
    public string DiskPath(FloSyncFolder e) => PathOf(e);

    /// <summary>True while a take-over is not finished.</summary>
    public bool Busy => _busy;

    // one log note per cause for the whole run, not per folder
    private void LogOnce(string msg, bool warn = false)
    {
        // The set is cleared past 500 notes so a long run cannot grow it without bound; a cleared
        // note may then be logged a second time.
        lock (_logged) { if (!_logged.Add(msg)) return; if (_logged.Count > 500) _logged.Clear(); }
        if (warn) FloSyncLog.WriteWarn($"[FloSync] {msg}");
        else FloSyncLog.WriteInfo($"[FloSync] {msg}");
    }

    private void Load()
    {
        if (_loaded) return;
        // The flag is set before reading so that a file that fails to read is not retried on every
        // call.
        _loaded = true;
        if (_stateFile is null) return;
        try
        {
            if (!File.Exists(_stateFile)) return;
            var text = File.ReadAllText(_stateFile);
            // Capturing the text at load time keeps Save's same-content guard
            // effective.
            var loaded = JsonSerializer.Deserialize<Dictionary<string, TakeoverStoredState>>(text, Json);
            if (loaded is not null)
            {
                // The loaded table is copied with an ordinal comparer, because the deserializer's
                // own dictionary does not carry the comparer set here.
                _states = new Dictionary<string, TakeoverStoredState>(loaded, StringComparer.Ordinal);
                _savedText = text;
            }
        }
        catch (Exception ex)
        {
            // ignore boundary: an unreadable state file must not stop the folders
            // from syncing; the pass starts again from what is on disk
            LogOnce($"the saved take-over state could not be read, starting again from what is on disk: {ex.Message}", warn: true);
        }
    }

    private void Save()
    {
        if (_stateFile is null) return;
        try
        {
            var text = JsonSerializer.Serialize(_states, Json);
            // Comparing against the last text written or loaded skips a disk write on every pass
            // where nothing changed.
            if (text == _savedText) return; // nothing changed, so do not write the disk
            var dir = Path.GetDirectoryName(_stateFile);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Writing to a side file and then moving it over the state file means a crash
            // mid-write leaves the old state whole rather than a cut-off file.
            var tmp = _stateFile + ".tmp";
            File.WriteAllText(tmp, text, new System.Text.UTF8Encoding(false));
            File.Move(tmp, _stateFile, overwrite: true);
            _savedText = text;
        }
        catch (Exception ex)
        {
            // ignore boundary: losing the record of progress costs a retry at
            // worst; the disk has not been touched away from the original paths
            LogOnce($"the take-over state could not be saved: {ex.Message}", warn: true);
        }
    }

    /// <summary>The phase a folder has reached.</summary>
    public TakeoverFolderState StateOf(string folderId)
    {
        lock (_lock)
        {
            Load();
            return _states.TryGetValue(folderId, out var s) ? s.State : new TakeoverFolderState();
        }
    }

    /// <summary>
    /// The folder a take-over is holding the copy app's update back for, or
    /// null when none is. The hold ends once <see cref="MaxUpdateHold"/> has
    /// passed since the join started or the copy app let go.
    /// </summary>
    public static string? UpdateHeldBy(IEnumerable<KeyValuePair<string, TakeoverStoredState>> states, DateTime nowUtc)
    {
        foreach (var kv in states)
        {
            var st = kv.Value.State;
            // A folder holds the update while it is waiting, joining or settling, and either has no
            // start time yet or started no longer than MaxUpdateHold ago. The join start wins over
            // the let-go time when both are set.
            if ((st.Phase == TakeoverPhase.WaitingForSource || st.Phase == TakeoverPhase.Joining
                || st.Phase == TakeoverPhase.Settling) && ((st.JoinStartedUtc ?? st.LetGoUtc) is not DateTime t || nowUtc - t <= MaxUpdateHold))
                return string.IsNullOrEmpty(kv.Value.Name) ? kv.Key : kv.Value.Name;
        }
        return null;
    }

    private int? PendingAtLastWalk(string folderId) => _lastPending.TryGetValue(folderId, out var n) ? n : null;

    /// <summary>The folder holding the copy app's update back, or null when none is.</summary>
    public string? UpdateHeldBy()
    {
        lock (_lock) { Load(); return UpdateHeldBy(_states.ToList(), Now); }
    }

    /// <summary>
    /// One pass over the take-overs. Safe to call whenever: it waits as long
    /// as it has to for each folder, and returns at once when there is nothing
    /// to do. Returns what it saw finishing and what it is holding back.
    /// </summary>
    public async Task<TakeoverPass> StepAsync(TakeoverContext c, CancellationToken ct)
    {
        var pass = new TakeoverPass();
        var busy = false;
        // Device entries are skipped here; HoldSubFolders handles them after the folders they lie
        // in.
        foreach (var e in c.List.Where(f => f.Takeover && !f.IsDeviceEntry))
        {
            try
            {
                await StepFolderAsync(e, c, pass, ct).ConfigureAwait(false);
                // The state is read after the step, so a folder that finished during this pass no
                // longer counts as busy.
                if (!StateOf(e.Id).IsFinished) busy = true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // A failed folder that may not yet be configured is held back, so no half-prepared
                // folder gets set up.
                if (!StateOf(e.Id).MayConfigure) pass.Held.Add(e.Id);
                busy = true;
                LogOnce($"take-over of {e.Name} failed: {ex.Message}", warn: true);
            }
        }
        // Folders this PC works on were handled above. Every other take-over still needs Resilio
        // kept away from it here.
        var mine = new HashSet<string>(c.List.Where(f => f.Takeover && !f.IsDeviceEntry).Select(f => f.Id), StringComparer.Ordinal);
        var noLock = new HashSet<string>(StringComparer.Ordinal);
        foreach (var e in c.AllTakeovers.Where(f => !mine.Contains(f.Id)))
        {   // a take-over this PC does not work on still has Resilio kept away
            // from it and its old copy cleared
            try { if (!KeepResilioAwayHere(e, c)) noLock.Add(e.Id); }
            catch (Exception ex) { noLock.Add(e.Id); LogOnce($"keeping Resilio away from {e.Name} failed: {ex.Message}", warn: true); }
            try { ClearStaleCopyIfDue(e, c, pass); }
            catch (Exception ex) { LogOnce($"clearing the old copy of {e.Name} on this PC failed, nothing more is done with it in this pass: {ex.Message}", warn: true); }
        }
        PurgeRemovedCopiesIfDue();
        HoldSubFolders(c, pass, noLock);
        _busy = busy;
        // One save closes the pass, writing everything the folder steps changed.
        lock (_lock) { Save(); }
        return pass;
    }

    /// <summary>
    /// Tells the copy app to let go of a folder FloSync has taken over; true
    /// once it has, or when the folder is not the copy app's.
    /// </summary>
    private bool EnsureLetGo(FloSyncFolder e, string path)
    {
        if (!ResilioLetGo.IsResilioShare(path)) return true;   // not the copy app's to remove
        if (ResilioLetGo.StateOf(path) == LetGoState.LetGo) return true;
        var backup = ResilioLetGo.HasBackup(path);
        var r = ResilioLetGo.LetGo(path, backup);
        if (!r.Ok) { LogOnce($"Resilio could not be told to let go of {e.Name}: {r.Message}", warn: true); return false; }
        if (backup && r.State == LetGoState.LetGo)
            LogOnce($"Resilio's IgnoreList of {e.Name} on this PC had been changed since FloSync took the folder over; FloSync put its \"ignore everything\" list back.",
                warn: true);
        else LogOnce($"Resilio let go of {e.Name} on this PC: {r.Message}", warn: false);
        return r.State == LetGoState.LetGo;
    }

    private bool KeepResilioAwayHere(FloSyncFolder e, TakeoverContext c)
    {
        // A path that is not allowed counts as done, so nothing is ever written or let go outside
        // the allowed folders.
        if (!FloSyncPathGuard.IsAllowedFolderPath(_site.FolderPathFor(e), _site, c.AllFolders ?? c.List)) return true;
        var mine = PathOf(e);
        var mark = EnsureLetGo(e, mine);
        var own = StatusFolder(e.Id);
        if (own is null || string.IsNullOrEmpty(c.MyDeviceId)) return mark;
        if (TakeoverStatusFiles.IsFinished(own))
        {
            // the take-over is finished: this device's card comes down
            bool spent;
            // Removing the written mark while testing it tells whether this device put up a card
            // in this run.
            lock (_lock) spent = _statusWritten.Remove(e.Id);
            if (StaleCardKept(e.Id)) return mark;
            // The card comes down only when this device wrote one this run or one with its device
            // id is on file, which avoids a delete for a card that never existed.
            if (spent || ReadStatuses(e.Id).Any(s => string.Equals(s.DeviceId, c.MyDeviceId, StringComparison.OrdinalIgnoreCase)))
                TakeoverStatusFiles.DeleteOwn(own, c.Machine, c.UserLabel);
            return mark;
        }
        PublishStatus(e, new TakeoverFolderState { Phase = TakeoverPhase.NotHere }, null,
            c, resilioShare: ResilioLetGo.StillShared(mine, ResilioSettings()));
        return mark;
    }

    /// <summary>
    /// Holds a device entry that lies inside a take-over folder while that
    /// folder is held or its copy app has not let go
    /// (<paramref name="notLetGo"/>), and makes it receive only when its
    /// parent is.
    /// </summary>
    public static void HoldSubFolders(TakeoverContext c, TakeoverPass pass, IReadOnlySet<string> notLetGo)
    {
        // A folder can appear in both lists; grouping by id keeps the first copy of each, so no
        // folder is tested twice.
        var folders = c.AllTakeovers.Concat(c.List.Where(f => f.Takeover && !f.IsDeviceEntry))
            .GroupBy(f => f.Id, StringComparer.Ordinal).Select(g => g.First()).ToList();
        foreach (var sub in c.List.Where(f => f.IsDeviceEntry))
        {
            // Only a parent strictly containing the entry counts, so a folder is never treated as
            // its own parent.
            var parent = folders.FirstOrDefault(t => FloSyncAccess.StrictlyInside(
                FloSyncAccess.CanonPath(t.RelativePath), FloSyncAccess.CanonPath(sub.RelativePath)));
            if (parent is null) continue;
            // Held wins over receive-only: an entry under a held parent is held even if the parent
            // were also receive-only.
            if (pass.Held.Contains(parent.Id) || notLetGo.Contains(parent.Id)) pass.Held.Add(sub.Id);
            else if (pass.ReceiveOnly.Contains(parent.Id)) pass.ReceiveOnly.Add(sub.Id);
        }
    }

    /// <summary>The copy app's settings, read at most once a minute.</summary>
    private byte[]? ResilioSettings()
    {
        // Rereads at most once a minute; the second test forces a reread when the clock has moved
        // back behind the last read time.
        var now = Now;
        if (now - _resilioSettingsReadUtc < TimeSpan.FromMinutes(1) && now >= _resilioSettingsReadUtc)
            return _resilioSettings;
        _resilioSettingsReadUtc = now;
        _resilioSettings = null;
        try
        {
            var candidates = new List<string>();
            if (_opt.ResilioSettingsFile is { } seam) candidates.Add(seam);
            else
            {
                candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Resilio Sync", "sync.dat"));
                // not found for the signed-in account: look in every profile
                if (!File.Exists(candidates[0]))
                {
                    var publicHome = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments).TrimEnd('\\'));
                    var users = (publicHome is null ? null : Path.GetDirectoryName(publicHome)) ?? @"C:\Users";
                    // The profile search is capped at 200 folders. An unreadable users folder just
                    // leaves the one path already tried.
                    try { foreach (var home in Directory.EnumerateDirectories(users).Take(200)) candidates.Add(Path.Combine(home, "AppData", "Roaming", "Resilio Sync", "sync.dat")); }
                    catch { }
                }
            }
            // every readable settings file adds its shares
            using var all = new MemoryStream();
            foreach (var f in candidates)
            {
                var d = TakeoverEngine.ReadResilioFile(f);
                // When the main file cannot be read or gives no active shares, its ".old" copy is
                // tried instead.
                if (d is null || ResilioLetGo.ActiveSharePaths(d) is null)
                {
                    var old = TakeoverEngine.ReadResilioFile(f + ".old");
                    d = old is not null && ResilioLetGo.ActiveSharePaths(old) is not null ? old : null;
                }
                // The bytes of every readable file are joined end to end, so shares from all
                // profiles are seen together.
                if (d is { Length: > 0 }) all.Write(d, 0, d.Length);
            }
            _resilioSettings = all.Length > 0 ? all.ToArray() : null;
        }
        catch { _resilioSettings = null; }
        return _resilioSettings;
    }

    /// <summary>
    /// Reads a file the copy app may be writing at this moment, trying once
    /// more after a short pause.
    /// </summary>
    public static byte[]? ReadResilioFile(string file, TimeSpan? pause = null)
    {
        for (var tries = 0; tries < 2; tries++)
        {
            try
            {
                if (!File.Exists(file))
                    return null;
                var len = new FileInfo(file).Length;
                // Files over 64 MiB are not read at all, to keep a single read bounded.
                if (len > 64L * 1024 * 1024)
                    return null;
                using var fs = new FileStream(file,
                    FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var ms = new MemoryStream();
                fs.CopyTo(ms);
                // An empty file is treated like a missing one, since it may be caught in the
                // middle of being rewritten.
                if (ms.Length == 0)
                    return null;
                return ms.ToArray();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only the first failure waits, 250 ms by default, before the one retry; a second
                // failure returns null.
                if (tries == 0)
                    Thread.Sleep(pause ?? TimeSpan.FromMilliseconds(250));
            }
        }
        return null;
    }

    /// <summary>Whether Resilio still shares the folder on this computer.</summary>
    public bool ResilioStillHas(FloSyncFolder e) => ResilioLetGo.StillShared(PathOf(e), ResilioSettings());

    /// <summary>
    /// The line shown when the folder the files should come from is not on
    /// this computer.
    /// </summary>
    public static string SourceFolderMissingText(string name) => $"{name} is not on this computer, so the files cannot come from here";

    /// <summary>
    /// The hint shown while Resilio still has the folder on this computer.
    /// </summary>
    private static string ResilioHintFor(string name) => $"Resilio still has {name} here: remove it in Resilio (keep files)";

    private void QuietAfterFinish(FloSyncFolder e, TakeoverContext c)
    {
        lock (_lock) { _statusWritten.Remove(e.Id); }
        var own = StatusFolder(e.Id);
        if (own != null && !string.IsNullOrEmpty(c.MyDeviceId))
            TakeoverStatusFiles.DeleteOwn(own, c.Machine, c.UserLabel);
    }

    /// <summary>
    /// Maps a folder status as the sync tool reports it to a join status.
    /// </summary>
    public static JoinStatus? MapStatus(JsonObject? st, string? diskPath = null)
    {
        if (st is null) return null;
        var state = st["state"]?.GetValue<string>() ?? "";
        var rawState = state;
        var globalFiles = st["globalFiles"]?.GetValue<long>() ?? 0L;
        var localFiles = st["localFiles"]?.GetValue<long>() ?? 0L;
        var needFiles = st["needFiles"]?.GetValue<long>() ?? 0L;
        var needDeletes = st["needDeletes"]?.GetValue<long>() ?? 0L;
        var error = st["error"]?.GetValue<string>();
        // idle with no local files while files stand on disk: the scan has not run yet
        if (state == "idle" && localFiles == 0 && diskPath != null && HasRealFiles(diskPath))
            state = "scan-waiting";
        long receiveOnlyChanged;
        // A value of the wrong JSON type makes GetValue throw; that is read as zero, and a
        // negative count is raised to zero.
        try { receiveOnlyChanged = Math.Max(0L, st["receiveOnlyChangedFiles"]?.GetValue<long>() ?? 0L); }
        catch { receiveOnlyChanged = 0; }
        DateTime? stateChanged = null;
        try
        {
            // A missing or unparsable time leaves stateChanged null rather than failing the whole
            // mapping.
            if (DateTimeOffset.TryParse(st["stateChanged"]?.GetValue<string>(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var changed))
                stateChanged = changed.UtcDateTime;
        }
        catch { stateChanged = null; }
        return new JoinStatus(state, string.IsNullOrWhiteSpace(error) ? null : error,
            globalFiles, localFiles, needFiles, needDeletes, receiveOnlyChanged, rawState, stateChanged);
    }
}
