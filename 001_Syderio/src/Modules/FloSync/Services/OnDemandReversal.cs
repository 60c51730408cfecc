using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The existing, working files come back as plain local files again: the
/// placeholder store is copied back into a staging folder, proven equal,
/// folder times and attributes are restored, Syncthing is pointed at the new
/// folder, and only then the old copies are removed.
/// Persisted in reverse.json; nothing is deleted without proof, and what the
/// user changed in the folder is kept.
/// </summary>
public sealed class OnDemandReversal
{
    /// <summary>write times that differ by no more than this count as the same</summary>
    public static readonly TimeSpan TimeTolerance = TimeSpan.FromSeconds(2);

    /// <summary>the decision file; it stays all the way through the clean-up,
    /// so a crash anywhere is resumed by whoever starts next.</summary>
    public const string StateFileName = "reverse.json";

    /// <summary>Subfolders of .stversions in the plain folder for the old
    /// recycle folder, the put-aside versions and the old cloud versions.</summary>
    public const string RecycleSubfolder = "flosync-recycle";
    public const string ReturnSubfolder = "flosync-return";
    public const string CloudSubfolder = "flosync-cloud";

    /// <summary>FloSync's own copy temp files are removed when staging starts
    /// again (~flocopy-….tmp); nothing else is ever treated as a temp file.</summary>
    private const string TempPrefix = "~flocopy-";

    /// <summary>below this the remainder is given the final look without a
    /// copy pass of its own, so a folder to which changes keep coming still
    /// comes back</summary>
    private const int NearlyDoneFiles = 200;
    /// <summary>
    /// 1 GiB, together with the 200-file limit above.
    /// </summary>
    private const long NearlyDoneBytes = 1024L * 1024 * 1024;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly ReversalPaths _p;
    private readonly string _stateFile;
    private readonly string _migrationFile;
    private readonly IReversalSteps _steps;
    private readonly Func<bool> _healthy;
    private readonly Action<string> _log;
    private readonly Func<string, long> _free;
    private readonly Func<string, bool> _internalAllowed;
    private readonly ReversalOptions _o;
    private bool _stateUnreadable;

    public OnDemandReversal(ReversalPaths paths, string stateFilePath, string migrationStateFilePath,
        IReversalSteps steps, ReversalOptions? options = null)
    {
        _o = options ?? new ReversalOptions();
        _p = paths with
        {
            View = System.IO.Path.GetFullPath(paths.View).TrimEnd('\\'),
            Store = System.IO.Path.GetFullPath(paths.Store).TrimEnd('\\'),
            Recycle = System.IO.Path.GetFullPath(paths.Recycle).TrimEnd('\\'),
            InternalRoot = System.IO.Path.GetFullPath(paths.InternalRoot).TrimEnd('\\'),
        };
        _stateFile = stateFilePath;
        _migrationFile = migrationStateFilePath;
        _steps = steps;
        _healthy = _o.Healthy ?? (() => true);
        _log = _o.Log ?? FloSyncLog.WriteInfo;
        _free = _o.FreeSpace ?? DefaultFreeSpace;
        _internalAllowed = _o.InternalRootAllowed ?? (_ => true);
        // the store has to sit inside the internal root, the view outside it; a
        // settings mix-up must not make the clean-up see the store as "old"
        // and delete the data
        if (!IsStrictlyUnder(_p.InternalRoot, _p.Store))
            throw new ArgumentException("the store must be inside the internal folder");
        // The equality case is tested separately because IsStrictlyUnder is false for two
        // identical paths.
        if (IsStrictlyUnder(_p.InternalRoot, _p.View) || IsStrictlyUnder(_p.View, _p.InternalRoot)
            || string.Equals(_p.View, _p.InternalRoot, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("the view and the internal folder must be two separate folders that do not contain each other");
    }

    public static string StateFileIn(string stateFolder) => Path.Combine(stateFolder, StateFileName);

    /// <summary>
    /// Human-readable state for the tray: empty when no (unfinished)
    /// reversal is running.
    /// </summary>
    public string Progress { get; private set; } = "";

    /// <summary>Test hook: named points after each step that changes the
    /// disk or Syncthing. Null does nothing.</summary>
    public Action<string>? Trace { get; set; }

    /// <summary>Chaos-test hook: after a file has been copied, verified and
    /// put in place (source, destination).</summary>
    public Action<string, string>? AfterFileCopied { get; set; }

    /// <summary>Chaos-test hook: with the temp file, just before the copy is
    /// verified.</summary>
    public Action<string>? BeforeVerify { get; set; }

    /// <summary>Chaos-test hook: after the old state is complete, in front of
    /// the deletion.</summary>
    public Action? BeforeDeleteOld { get; set; }

    /// <summary>
    /// These are the Windows recall-on-open and recall-on-data-access file attributes, which the
    /// FileAttributes enum does not name.
    /// </summary>
    public const System.IO.FileAttributes RecallOnOpen = (System.IO.FileAttributes)0x40000;
    public const System.IO.FileAttributes RecallOnDataAccess = (System.IO.FileAttributes)0x400000;

    internal static bool IsDehydrated(System.IO.FileAttributes a) => (a & (RecallOnOpen | RecallOnDataAccess)) != 0;

    public ReversalState? ReadState()
    {
        _stateUnreadable = false;
        try
        {
            if (!File.Exists(_stateFile)) return null;
            var st = JsonSerializer.Deserialize<ReversalState>(File.ReadAllText(_stateFile));
            // A state without version 1 or without an Id is handled as corrupt, so the phase is
            // not guessed from it.
            if (st == null || st.Version != 1 || string.IsNullOrEmpty(st.Id))
                return KeepCorruptAside();
            return st;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
        { return KeepCorruptAside(); }
        // IO/ACL errors are transient: it is not corrupt, only not readable
        // right now
        catch (IOException) { _stateUnreadable = true; return null; }
        catch (UnauthorizedAccessException) { _stateUnreadable = true; return null; }
    }

    /// <summary>A corrupt state is kept aside (for diagnostics) and the folder
    /// never decides blindly about its own state</summary>
    private ReversalState? KeepCorruptAside()
    {
        // The corrupt file is renamed rather than deleted. A UTC timestamp keeps several corrupt
        // copies apart.
        try { File.Move(_stateFile, _stateFile + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss")); }
        catch { /* the file may be gone already */ }
        _log("[FloSync] the return-to-plain-folder state file was unreadable and was kept aside; the folders on disk decide.");
        return null;
    }

    private void Save(ReversalState st, string phase, string? error = null)
    {
        st.Phase = phase;
        st.View = _p.View;
        st.Store = _p.Store;
        st.UpdatedUtc = DateTime.UtcNow;
        if (error != null) st.LastError = error;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_stateFile))!);
        // The temp file gets a random suffix and is then moved over the state file. A crash leaves
        // either the old or the new state, never a partial one.
        var tmp = _stateFile + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        try
        {
            File.WriteAllText(tmp, JsonSerializer.Serialize(st, Json));
            File.Move(tmp, _stateFile, overwrite: true);
        }
        finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
    }

    private bool Healthy()
    {
        // A health callback that throws counts as unhealthy, so each caller waits rather than
        // continuing.
        try { return _healthy(); } catch { return false; }
    }

    private void Trc(string point)
    {
        Trace?.Invoke(point);
    }

    private static ReversalResult R(ReversalOutcome o, string msg)
        => new(o, msg);

    /// <summary>
    /// Reports that there is nothing to do only for a persisted phase that
    /// really says so. The persisted phase decides the returned outcome and not
    /// some default, so a standby step that changed nothing cannot report a
    /// finished reversal.
    /// </summary>
    private ReversalResult PhaseResult(ReversalState? st)
    {
        // Switched and Verified both report Switched. Only a persisted Done reports a finished
        // reversal.
        return (st?.Phase ?? "Idle") switch {
            "Done" => R(ReversalOutcome.Done, "already back to the plain folder"),
            "Switched" or "Verified" =>
                R(ReversalOutcome.Switched, "the plain folder is in use, clean-up is pending"),
            "Switching" =>
                R(ReversalOutcome.Staged, "the switch was interrupted and is carried on"),
            _ => R(ReversalOutcome.NotNeeded, "nothing to do"),
        };
    }

    /// <summary>
    /// One step of the reversal, for the tray's time-sliced advancement. The
    /// next step is decided by the persisted phase, not by a counter, so
    /// nothing is done twice and nothing that is already done is skipped.
    /// </summary>
    public async Task<ReversalResult> AdvanceAsync(CancellationToken ct, TimeSpan? budget = null)
    {
        var st = ReadState();
        switch (st?.Phase ?? "Idle")
        {
            case "Done":
                return PhaseResult(st);
            case "Switched":
            case "Verified":
                return await FinishAsync(ct).ConfigureAwait(false);
            case "Switching":
                return await SwitchAsync(ct).ConfigureAwait(false);
        }

        var step = await StageAsync(ct, budget).ConfigureAwait(false);
        // Staging and the switch run in the same call once staging reports Staged.
        return step.Outcome == ReversalOutcome.Staged ? await SwitchAsync(ct).ConfigureAwait(false) : step;
    }

    /// <summary>
    /// Runs the reversal to an outcome. While the folder is switched it waits
    /// for the clean-up up to the rescan limit.
    /// </summary>
    public async Task<ReversalResult> RunAsync(CancellationToken ct)
    {
        var started = DateTime.UtcNow;
        while (true)
        {
            var step = await AdvanceAsync(ct).ConfigureAwait(false);
            // Working loops at once. Without a budget, it is returned only when passes keep
            // changing.
            if (step.Outcome == ReversalOutcome.Working) continue;
            // While switched it polls until the rescan limit. After that the Switched outcome is
            // returned and clean-up continues on a later call.
            if (step.Outcome == ReversalOutcome.Switched
                && DateTime.UtcNow - started <= _o.RescanLimit)
            {
                await Task.Delay(_o.RescanPoll, ct).ConfigureAwait(false);
                continue;
            }
            return step;
        }
    }

    /// <summary>
    /// The copying minus the switch, optionally with a time budget.
    /// </summary>
    public async Task<ReversalResult> StageAsync(CancellationToken ct, TimeSpan? budget = null)
    {
        var st = ReadState();
        if (st == null && _stateUnreadable)
            return R(ReversalOutcome.Waiting, "the state file cannot be read right now");
        // staging or resuming are this step's own work; with a switch already
        // underway there is nothing to copy here anymore
        var phase = st?.Phase ?? "Idle";
        // Any later phase must not re-stage. The persisted phase is reported instead.
        if (phase is not ("Idle" or "Staging"))
            return PhaseResult(st);
        if (!Healthy()) return R(ReversalOutcome.Waiting, "the drive is not healthy");
        if (!Directory.Exists(_p.Store)) return R(ReversalOutcome.NotNeeded, "there is no store folder");
        if (!_internalAllowed(_p.InternalRoot))
            return R(ReversalOutcome.Blocked,
                $"the internal folder {_p.InternalRoot} is not an allowed FloSync path");

        StoreStatus status;
        try { status = await _steps.GetStoreStatusAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) { return R(ReversalOutcome.Waiting, "Syncthing is not ready: " + e.Message); }
        // The store must hold every file before anything is built, or the plain folder would lack
        // data.
        if (!status.Complete) return R(ReversalOutcome.Waiting, status.Message);

        st ??= new ReversalState();
        try
        {
            if (phase == "Idle")
            {
                // A resumed run that already has a stamp keeps it instead of starting a new return
                // folder.
                if (st.Stamp.Length == 0)
                {
                    // one archive moment for all archived old items of this run
                    var now = DateTime.UtcNow;
                    // One stamp per run names the return folder. It is set once and persisted, so
                    // every pass and a resumed run write into the same folder.
                    st.Stamp = now.ToLocalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                    st.ArchiveUtc = now;
                }
                // Staging is saved before any copy, so a crash during copying resumes in
                // StageAsync.
                Save(st, "Staging");
                _log("[FloSync] going back to the plain folder: the store holds every file, building " + _p.Staging + ".");
            }

            var deadline = budget.HasValue ? DateTime.UtcNow + budget.Value : (DateTime?)null;
            return RunPasses(st, deadline, final: false, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { return Fail(st, ex); }
    }

    /// <summary>Records the failure; the current setup stays in use and the
    /// step is tried again later</summary>
    private ReversalResult Fail(ReversalState st, Exception ex)
    {
        st.FailCount++;
        // A failed save is swallowed, so the failure result is still returned and logged.
        try { Save(st, st.Phase, ex.Message); } catch { }
        _log("[FloSync] going back to the plain folder failed (" + ex.Message
             + "). The current setup stays in use and nothing was deleted; it is tried again later.");
        return R(ReversalOutcome.Failed, ex.Message);
    }

    // ---- building the plain folder -------------------------------------

    private static bool IsSyncthingTemp(string name) => (name.StartsWith("~syncthing~", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith(".syncthing.", StringComparison.OrdinalIgnoreCase)) && name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);

    /// <summary>Only FloSync's own copy temp files - never anything else in
    /// the folder.</summary>
    private static bool IsStrayTemp(string name) => name.StartsWith(TempPrefix, StringComparison.Ordinal)
        && name.EndsWith(".tmp", StringComparison.Ordinal);

    /// <summary>The local backup paths: they are not part of the store's
    /// files, and they are not deleted either.</summary>
    private static bool IsSpecialRel(string rel)
    {
        // Paths are compared with backslashes, matching the separator used by Walk for relative
        // paths.
        foreach (var root in new[] { ".stversions\\" + RecycleSubfolder, ".stversions\\" + ReturnSubfolder })
            if (string.Equals(rel, root, StringComparison.OrdinalIgnoreCase)
                || rel.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private sealed record Entry(string Rel, string Full, bool IsDir, long Length, DateTime WriteUtc, DateTime CreateUtc,
        FileAttributes Attr);

    private sealed record CopyTask(string Src, string Dst, long Length, DateTime? WriteOverrideUtc);

    private sealed record BackupItem(string Src, string Rel);

    private sealed class Scan
    {
        public Entry? StoreIgnore;
        public int StoreFiles;
        public readonly List<CopyTask> Tasks = new();
        public readonly HashSet<string> Expected = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, Entry> Dirs = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> Incomplete = new();
    }

    /// <summary>An iterative walk - folder depth is no reason to break off</summary>
    private static IEnumerable<Entry> Walk(string root, Func<string, bool>? skipRel, CancellationToken ct)
    {
        var stack = new Stack<(string full, string rel)>();
        stack.Push((root, ""));
        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var (full, rel) = stack.Pop();
            var items = new DirectoryInfo(full).GetFileSystemInfos();
            // a stable order across runs
            Array.Sort(items, (a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            foreach (var fsi in items)
            {
                var r = rel.Length == 0 ? fsi.Name : rel + "\\" + fsi.Name;
                if (skipRel != null && skipRel(r)) continue;
                var attr = fsi.Attributes;
                // Links anywhere in a walked tree stop the run before any change. The error
                // message says nothing was changed.
                if ((attr & FileAttributes.ReparsePoint) != 0 && IsLink(fsi))
                    throw new IOException($"'{fsi.FullName}' is a link; links are not copied, nothing was changed.");
                if ((attr & FileAttributes.Directory) != 0)
                {
                    yield return new Entry(r, fsi.FullName, true, 0, fsi.LastWriteTimeUtc, fsi.CreationTimeUtc, attr);
                    stack.Push((fsi.FullName, r));
                }
                else
                {
                    yield return new Entry(r, fsi.FullName, false, ((FileInfo)fsi).Length,
                        fsi.LastWriteTimeUtc, fsi.CreationTimeUtc, attr);
                }
            }
        }
    }

    private static bool IsLink(FileSystemInfo fsi) { try { return fsi.LinkTarget != null; } catch { return false; } }

    private static bool SameLengthAndTime(string path, long length, DateTime writeUtc)
    {
        try
        {
            var fi = new FileInfo(path);
            return fi.Exists && fi.Length == length && fi.LastWriteTimeUtc == writeUtc;
        }
        catch { return false; }
    }

    /// <summary>The same versions, with the file dates granularity's
    /// tolerance; the content check decides beyond that.</summary>
    private static bool SameWithinTolerance(Entry view, Entry store)
    {
        if (view.Length != store.Length) return false;
        return (view.WriteUtc - store.WriteUtc).Duration() <= TimeTolerance;
    }

    /// <summary>Where the put-aside versions of this run go</summary>
    private string ReturnDir(string root, ReversalState st) =>
        Path.Combine(root, ".stversions", ReturnSubfolder, st.Stamp);

    /// <summary>
    /// Compares the store with the current folder and lists what has to be
    /// copied into the staging folder; of two differing versions the newer
    /// one goes into the folder, the other one into the return folder.
    /// </summary>
    private Scan BuildScan(ReversalState st, CancellationToken ct)
    {
        var s = new Scan();
        var staging = _p.Staging;

        var storeFiles = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        // Syncthing's own temporary files in the store are in-flight transfers and are never
        // staged.
        foreach (var e in Walk(_p.Store, rel => IsSyncthingTemp(Path.GetFileName(rel)), ct))
        {
            // Store folders are recorded so FixDirectories can recreate them with their times,
            // even when empty.
            if (e.IsDir) { s.Dirs[e.Rel] = e; s.Expected.Add(e.Rel); continue; }
            // The store's .stignore is held apart. It is rewritten, not copied, and it is not
            // added to Expected.
            if (string.Equals(e.Rel, ".stignore", StringComparison.OrdinalIgnoreCase)) { s.StoreIgnore = e; continue; }
            storeFiles[e.Rel] = e;
            s.Expected.Add(e.Rel);
        }
        s.StoreFiles = storeFiles.Count;

        var candidates = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        var userFiles = new List<BackupItem>();
        if (Directory.Exists(_p.View))
        {
            foreach (var e in Walk(_p.View, null, ct))
            {
                if (e.IsDir)
                {
                    // Folders that exist only in the view are kept too. Store folder entries win
                    // for times and attributes.
                    if (!s.Dirs.ContainsKey(e.Rel)) { s.Dirs[e.Rel] = e; s.Expected.Add(e.Rel); }
                    continue;
                }
                if (IsDehydrated(e.Attr))
                {
                    // a placeholder with no content in the store: it cannot
                    // be restored yet
                    if (!storeFiles.ContainsKey(e.Rel)) s.Incomplete.Add(e.Rel);
                    continue;
                }
                // The view's .stignore is ignored. The plain folder's .stignore is built from the
                // store's copy by WritePlainIgnore.
                if (string.Equals(e.Rel, ".stignore", StringComparison.OrdinalIgnoreCase)) continue;
                if (!storeFiles.TryGetValue(e.Rel, out var sv))
                {
                    candidates[e.Rel] = e;
                    s.Expected.Add(e.Rel);
                    continue;
                }
                if (SameWithinTolerance(e, sv)) continue;
                // Same length and times beyond the tolerance can still be equal content. Only a
                // differing length or hash counts as a real conflict.
                if (e.Length != sv.Length || !string.Equals(Sha256Of(e.Full, ct), Sha256Of(sv.Full, ct), StringComparison.Ordinal))
                {
                    // the later change goes into the folder; the older one is kept aside
                    if (e.WriteUtc >= sv.WriteUtc - TimeTolerance)
                    {
                        candidates[e.Rel] = e;
                        userFiles.Add(new BackupItem(sv.Full, e.Rel));
                    }
                    else
                    {
                        userFiles.Add(new BackupItem(e.Full, e.Rel));
                    }
                }
            }
        }
        // With incomplete placeholders, the task list is left empty. The caller reports Waiting
        // and copies nothing.
        if (s.Incomplete.Count > 0) return s;

        // Store files come first, then files found only in the view. When both have a file, the
        // view candidate (the newer version) replaces the store entry as source.
        foreach (var rel in storeFiles.Keys.Concat(candidates.Keys.Where(k => !storeFiles.ContainsKey(k))))
        {
            var src = candidates.TryGetValue(rel, out var c) ? c : storeFiles[rel];
            var dst = Path.Combine(staging, rel);
            // A destination already matching length and exact write time is skipped. A resumed
            // pass copies only what is missing or changed.
            if (SameLengthAndTime(dst, src.Length, src.WriteUtc)) continue;
            s.Tasks.Add(new CopyTask(src.Full, dst, src.Length, null));
        }

        foreach (var u in userFiles)
        {
            var src = new FileInfo(u.Src);
            var dst = Path.Combine(ReturnDir(staging, st), u.Rel);
            // Put-aside copies carry the run's archive time as write time, so the skip test
            // compares against ArchiveUtc, not the source's own time.
            if (SameLengthAndTime(dst, src.Length, st.ArchiveUtc)) continue;
            s.Tasks.Add(new CopyTask(u.Src, dst, src.Length, st.ArchiveUtc));
        }

        AddRecycleTasks(s, Path.Combine(staging, ".stversions", RecycleSubfolder), st.ArchiveUtc, ct);
        return s;
    }

    /// <summary>The old recycle folder's files, dated by their day folder
    /// (noon UTC) or else by the fallback time</summary>
    private void AddRecycleTasks(Scan s, string destRoot, DateTime fallbackUtc, CancellationToken ct)
    {
        if (!Directory.Exists(_p.Recycle)) return;
        foreach (var e in Walk(_p.Recycle, null, ct))
        {
            if (e.IsDir) continue;
            // Only the first path component can be a day folder. Files directly in the recycle
            // root use the fallback time.
            var first = e.Rel.Contains('\\') ? e.Rel[..e.Rel.IndexOf('\\')] : "";
            var when = fallbackUtc;
            // The length check leaves out names that only start with a date-like prefix.
            // TryParseExact would reject those anyway.
            if (first.Length == 8 && DateTime.TryParseExact(first, "yyyyMMdd", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var day))
                when = day.AddHours(12);
            var dst = Path.Combine(destRoot, e.Rel);
            if (SameLengthAndTime(dst, e.Length, when)) continue;
            s.Tasks.Add(new CopyTask(e.Full, dst, e.Length, when));
        }
    }

    /// <summary>The last traces of the internal FloSync folder are swept away
    /// once no store is left.</summary>
    public ReversalResult CleanLeftovers(CancellationToken ct)
    {
        if (!Healthy()) return R(ReversalOutcome.Waiting, "the drive is not healthy");
        var root = _p.InternalRoot;
        if (!Directory.Exists(root)) return R(ReversalOutcome.NotNeeded, "nothing to clear");
        if (Directory.Exists(_p.Store)) return R(ReversalOutcome.Blocked, "the store folder still exists");
        if (!_internalAllowed(root))
            return R(ReversalOutcome.Blocked, $"the internal folder {root} is not an allowed FloSync path");
        try
        {
            // The recycle folder is moved only when it lies inside the internal root; otherwise it
            // is not this code's to remove.
            var hasRecycle = Directory.Exists(_p.Recycle) && IsStrictlyUnder(root, _p.Recycle);
            var hasCloud = Directory.Exists(_p.LegacyCloudVersions);
            if ((hasRecycle || hasCloud) && !Directory.Exists(_p.View))
                return R(ReversalOutcome.Failed, "the folder " + _p.View + " is not there to take the old "
                    + (hasRecycle && hasCloud ? "recycle folder and cloud versions" : hasRecycle ? "recycle folder" : "cloud versions"));
            if (hasRecycle)
            {
                var s = new Scan();
                AddRecycleTasks(s, Path.Combine(_p.View, ".stversions", RecycleSubfolder), DateTime.UtcNow, ct);
                CheckSpace(s);
                foreach (var t in s.Tasks) CopyFileVerified(t.Src, t.Dst, t.WriteOverrideUtc, ct);
                // The recycle tree is deleted only after every file was copied and verified. Any
                // copy failure throws before this line.
                DeleteTree(_p.Recycle);
                _log("[FloSync] the old recycle folder was moved into .stversions\\" + RecycleSubfolder + " of the folder and removed.");
            }
            if (hasCloud) MoveCloudVersions(ct);
            var left = RemoveInternalRootIfEmpty();
            return left == null
                ? R(ReversalOutcome.Done, "the old internal folder was cleared")
                : (hasRecycle || hasCloud ? R(ReversalOutcome.Done, "the old internal folder was cleared, but it still holds other items")
                    : R(ReversalOutcome.NotNeeded, "nothing FloSync knows is left in the old internal folder")) with { Note = left };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { return R(ReversalOutcome.Failed, ex.Message); }
    }

    private ReversalResult RunPasses(ReversalState st, DateTime? deadline, bool final, CancellationToken ct)
    {
        // The time-sliced staging gives up after 3 passes and returns Working. The paused final
        // pass gets 6.
        var maxPasses = final ? 6 : 3;
        for (var pass = 1; pass <= maxPasses; pass++)
        {
            ct.ThrowIfCancellationRequested();
            var s = BuildScan(st, ct);
            if (s.Incomplete.Count > 0)
                return R(ReversalOutcome.Waiting, s.Incomplete.Count + " file(s) of the folder are placeholders"
                    + " that the store does not hold yet (for example " + s.Incomplete[0] + "). Nothing was switched.");
            CheckSpace(s);
            if (s.Tasks.Count > 0) Directory.CreateDirectory(_p.Staging);

            var totalBytes = s.Tasks.Sum(t => t.Length);
            long doneBytes = 0;
            var done = 0;
            foreach (var task in s.Tasks)
            {
                // The budget is checked only after at least one file, so every time slice makes
                // progress even with a very short budget.
                if (deadline.HasValue && done > 0 && DateTime.UtcNow >= deadline.Value)
                {
                    _log("[FloSync] going back to the plain folder: " + Progress + ", the rest follows at the next reconcile.");
                    // Working is returned with no state change. The next call rescans, and files
                    // already copied are skipped by the length-and-time test.
                    return R(ReversalOutcome.Working, Progress);
                }
                CopyFileVerified(task.Src, task.Dst, task.WriteOverrideUtc, ct);
                doneBytes += task.Length;
                done++;
                Progress = "copied " + done + " of " + s.Tasks.Count + " files (" +
                           FormatSize(doneBytes) + " of " + FormatSize(totalBytes) + ")";
            }
            if (done > 0) _log("[FloSync] going back to the plain folder: " + Progress + ".");

            var removed = MirrorExtras(s, ct);
            var fixedDirs = FixDirectories(s);
            var wroteIgnore = WritePlainIgnore(s);
            // A pass that had to change nothing at all is proof that staging matches the sources.
            var nothingToDo = s.Tasks.Count == 0 && removed == 0 && fixedDirs == 0 && !wroteIgnore;
            // a pass that copied just a few files counts as staged: the final
            // pass of the switch catches up with the rest
            var nearlyDone = !final && s.Tasks.Count <= NearlyDoneFiles && totalBytes <= NearlyDoneBytes;
            if (nothingToDo || nearlyDone)
            {
                Progress = "";
                return R(ReversalOutcome.Staged, "the plain folder is complete and verified ("
                    + s.StoreFiles + " store files)");
            }
        }
        // The final pass runs with the folder paused. Six unsettled passes therefore fail the
        // switch, which rolls back.
        if (final) throw new IOException("the folders kept changing during the final pass");
        return R(ReversalOutcome.Working, "the folders are still changing, copying again");
    }

    private void CheckSpace(Scan s)
    {
        var byDrive = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in s.Tasks)
        {
            // Needs are summed per drive root, because the return and recycle targets may sit on
            // another drive than staging.
            var root = Path.GetPathRoot(Path.GetFullPath(t.Dst)) ?? "";
            byDrive[root] = byDrive.GetValueOrDefault(root) + t.Length;
        }
        foreach (var (root, need) in byDrive)
        {
            long free;
            try { free = _free(root); } catch { continue; }
            // Each drive's total need plus the configured margin must fit. A free-space query that
            // throws skips that drive rather than blocking.
            if (free < need + _o.SpaceMargin)
            {
                var msg = "not enough free space on " + root.TrimEnd('\\') + " to build the plain folder"
                    + " (it needs " + FormatSize(need) + " plus " + FormatSize(_o.SpaceMargin)
                    + " spare, " + FormatSize(Math.Max(0, free)) + " is free). Nothing was changed.";
                _log("[FloSync] " + msg);
                throw new InsufficientSpaceException(msg);
            }
        }
    }

    private static long DefaultFreeSpace(string root) => new DriveInfo(root).AvailableFreeSpace;

    private static string FormatSize(long bytes)
    {
        if (bytes >= 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024 * 1024)).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
        if (bytes >= 1024L * 1024) return (bytes / (1024.0 * 1024)).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        return bytes.ToString(CultureInfo.InvariantCulture) + " bytes";
    }

    private static FileAttributes CopyAttributes(FileAttributes a)
    {
        // Only these four attributes are carried over. The recall and reparse bits of a
        // placeholder are never copied onto a real file.
        var keep = a & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System | FileAttributes.Archive);
        // Setting an empty attribute set is not allowed, so Normal stands in for it.
        return keep != 0 ? keep : FileAttributes.Normal;
    }

    private static string Sha256Of(string path, CancellationToken ct)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1 << 16,
            FileOptions.SequentialScan);
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[1 << 20];
        int n;
        while ((n = fs.Read(buf, 0, buf.Length)) > 0) { ct.ThrowIfCancellationRequested(); h.AppendData(buf, 0, n); }
        return Convert.ToHexString(h.GetHashAndReset());
    }

    /// <summary>
    /// One file: copy into a temporary file of its own, compare length and
    /// SHA-256 with the source, only then replace the destination.
    /// </summary>
    private void CopyFileVerified(string src, string dst, DateTime? writeOverrideUtc, CancellationToken ct)
    {
        var dir = Path.GetDirectoryName(dst)!;
        Directory.CreateDirectory(dir);
        // The prefix marks the file as FloSync's own temp file, so MirrorExtras and
        // DeleteStrayTemps can remove leftovers after a crash.
        var tmp = Path.Combine(dir, TempPrefix + Guid.NewGuid().ToString("N")[..10] + ".tmp");
        var srcInfo = new FileInfo(src);
        var length = srcInfo.Length;
        var writeUtc = srcInfo.LastWriteTimeUtc;
        var createUtc = srcInfo.CreationTimeUtc;
        var attrs = srcInfo.Attributes;
        // A dehydrated source is refused. Reading it would either fail or trigger a recall.
        if (IsDehydrated(attrs)) throw new IOException($"'{src}' is a placeholder without data and cannot be copied.");
        try
        {
            long n = 0;
            string srcHash;
            using (var from = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete,
                1 << 16, FileOptions.SequentialScan))
            using (var to = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16,
                FileOptions.SequentialScan))
            using (var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buf = new byte[1 << 20];
                int r;
                while ((r = from.Read(buf, 0, buf.Length)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    h.AppendData(buf, 0, r);
                    to.Write(buf, 0, r);
                    n += r;
                }
                to.Flush(flushToDisk: true);
                srcHash = Convert.ToHexString(h.GetHashAndReset());
            }
            var fresh = new FileInfo(src);
            // The source is checked again after copying. A length or write-time change since the
            // start means the copy reflects a moving file and is discarded.
            if (n != length || fresh.Length != length || fresh.LastWriteTimeUtc != writeUtc)
                throw new IOException($"'{src}' changed while it was being copied; it is copied again.");
            BeforeVerify?.Invoke(tmp);
            // The temp file is re-read from disk and hashed again, so a write that did not land as
            // read is caught before replacing the destination.
            if (new FileInfo(tmp).Length != n) throw new IOException($"verification failed for '{dst}': the size differs from the source.");
            if (!string.Equals(Sha256Of(tmp, ct), srcHash, StringComparison.Ordinal))
                throw new IOException($"verification failed for '{dst}': the SHA-256 differs from the source.");
            // The times and attributes go on the temp file before the move, so the destination
            // never appears with copy-time dates.
            File.SetCreationTimeUtc(tmp, createUtc);
            File.SetLastWriteTimeUtc(tmp, writeOverrideUtc ?? writeUtc);
            File.SetAttributes(tmp, CopyAttributes(attrs));
            // A read-only destination is cleared first, otherwise the overwriting move would be
            // refused.
            if (File.Exists(dst)) File.SetAttributes(dst, FileAttributes.Normal);
            // The destination is replaced only by an already verified file. A failure before this
            // leaves the old destination intact.
            File.Move(tmp, dst, overwrite: true);
        }
        catch
        {
            // On any failure, only this call's own temp file is removed and the error is rethrown.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            throw;
        }
        AfterFileCopied?.Invoke(src, dst);
    }

    private int MirrorExtras(Scan s, CancellationToken ct)
    {
        var staging = _p.Staging;
        if (!Directory.Exists(staging)) return 0;
        var removed = 0;
        var dirs = new List<string>();
        foreach (var e in Walk(staging, null, ct).ToList())
        {
            var name = Path.GetFileName(e.Rel);
            if (e.IsDir) { dirs.Add(e.Rel); continue; }
            // our own copy temp files are always removed
            if (IsStrayTemp(name)) { DeleteFile(e.Full); removed++; continue; }
            // The return and recycle backup trees in staging are never mirrored away, although
            // they are not in Expected.
            if (IsSpecialRel(e.Rel)) continue;                  // backup paths stay
            if (string.Equals(e.Rel, ".stignore", StringComparison.OrdinalIgnoreCase)) continue;
            if (s.Expected.Contains(e.Rel)) continue;
            DeleteFile(e.Full);
            removed++;
        }
        // Longest paths first, so child folders are emptied and removed before their parents. Only
        // empty folders are deleted.
        foreach (var d in dirs.OrderByDescending(x => x.Length))
        {
            if (IsSpecialRel(d)) continue;
            if (s.Expected.Contains(d)) continue;
            // .stversions itself stays, because it holds the special backup subfolders.
            if (string.Equals(d, ".stversions", StringComparison.OrdinalIgnoreCase)) continue;
            var full = Path.Combine(staging, d);
            try
            {
                if (Directory.Exists(full) && !Directory.EnumerateFileSystemEntries(full).Any())
                {
                    Directory.Delete(full);
                    removed++;
                }
            }
            catch { }
        }
        return removed;
    }

    private int FixDirectories(Scan s)
    {
        var changed = 0;
        // Shortest paths first create parents before children.
        foreach (var d in s.Dirs.Values.OrderBy(x => x.Rel.Length))
        {
            var full = Path.Combine(_p.Staging, d.Rel);
            if (!Directory.Exists(full)) { Directory.CreateDirectory(full); changed++; }
        }
        // Times are set in a second loop, after all folders exist. Creating a child would
        // otherwise change its parent's write time again.
        foreach (var d in s.Dirs.Values)
        {
            var di = new DirectoryInfo(Path.Combine(_p.Staging, d.Rel));
            if (di.LastWriteTimeUtc != d.WriteUtc || di.CreationTimeUtc != d.CreateUtc)
            {
                di.CreationTimeUtc = d.CreateUtc;
                di.LastWriteTimeUtc = d.WriteUtc;
                changed++;
            }
            // Only Hidden and System are mirrored onto folders. Other attribute bits stay as they
            // are.
            var attrs = d.Attr & (FileAttributes.Hidden | FileAttributes.System);
            if ((di.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != attrs)
            {
                di.Attributes = (di.Attributes & ~(FileAttributes.Hidden | FileAttributes.System)) | attrs;
                changed++;
            }
        }
        return changed;
    }

    /// <summary>
    /// The store's own .stignore, FloSync's two header lines removed. An empty
    /// result is kept as an empty file: copying nothing and leaving Syncthing's
    /// own default in place are different wishes.
    /// </summary>
    public static string PlainIgnoreText(string? storeIgnoreText)
    {
        var kept = StoreIgnore.BuildLines(Array.Empty<string>(), StoreIgnore.SplitLines(storeIgnoreText), null, null, true, null)
            .Where(l => l != "// flosync on-demand store: keeps every file" && l != "// flosync on-demand store: wanted files below, everything else is ignored")
            .ToList();
        // The result always ends in a newline, so an empty result is a single "\n". That is a real
        // file, distinct from having no .stignore.
        return string.Join("\n", kept) + "\n";
    }

    private bool WritePlainIgnore(Scan s)
    {
        string? store = null;
        if (s.StoreIgnore != null) { try { store = File.ReadAllText(s.StoreIgnore.Full); } catch { } }
        var want = PlainIgnoreText(store);
        var dest = Path.Combine(_p.Staging, ".stignore");
        string? current = null;
        try { if (File.Exists(dest)) current = File.ReadAllText(dest); } catch { }
        // An unchanged .stignore counts as no work, so it does not keep a pass from being
        // nothing-to-do.
        if (current == want) return false;
        Directory.CreateDirectory(_p.Staging);
        var tmp = dest + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        // UTF-8 without a byte-order mark. The text is written to a temp file and moved over, so a
        // crash never leaves a half-written .stignore.
        try { File.WriteAllText(tmp, want, new UTF8Encoding(false)); File.Move(tmp, dest, overwrite: true); }
        finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
        return true;
    }


    /// <summary>Only FloSync's own copy temp files - only their names.</summary>
    private static void DeleteStrayTemps(string? root)
    {
        if (root == null || !Directory.Exists(root)) return;
        try
        {
            var di = new DirectoryInfo(root);
            foreach (var f in di.EnumerateFiles(TempPrefix + "*.tmp", SearchOption.AllDirectories))
                try { f.Attributes = FileAttributes.Normal; f.Delete(); } catch { }
        }
        catch { }
    }

    private static void DeleteFile(string path)
    {
        var attrs = File.GetAttributes(path);
        if ((attrs & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
        File.Delete(path);
    }

    // ---- the switch ----------------------------------------------------

    /// <summary>
    /// Switches from the store to the staged plain folder: pauses the folder,
    /// runs a final pass, moves the folders and points Syncthing at the plain
    /// folder. Before the plain folder is in place a failure is rolled back.
    /// </summary>
    public async Task<ReversalResult> SwitchAsync(CancellationToken ct)
    {
        var st = ReadState();
        if (st == null || st.Phase is not ("Staging" or "Switching"))
            return PhaseResult(st);
        if (!Healthy()) return R(ReversalOutcome.Waiting, "the drive is not healthy");

        // a switch resumed from its own phase does not ask the store again
        var resuming = st.Phase == "Switching";
        if (!resuming)
        {
            StoreStatus status;
            try { status = await _steps.GetStoreStatusAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e) { return R(ReversalOutcome.Waiting, "Syncthing is not ready: " + e.Message); }
            if (!status.Complete) return R(ReversalOutcome.Waiting, status.Message);
            // what the store holds at this moment - the clean-up waits for
            // the rescan to reach these counters
            st.ExpectedFiles = status.LocalFiles;
            st.ExpectedDirectories = status.LocalDirectories;
            st.ExpectedExact = false;
            // Switching is persisted before the folder is paused. A crash from here on is resumed
            // by SwitchAsync and never restarts staging.
            Save(st, "Switching");
        }
        Trc("switching");

        var stagingExists = Directory.Exists(_p.Staging);
        var viewExists = Directory.Exists(_p.View);
        var oldExists = Directory.Exists(_p.Old);

        // All three folders existing means no consistent point to resume from. Nothing is moved,
        // so no copy is lost.
        if (stagingExists && viewExists && oldExists)
            return R(ReversalOutcome.Blocked,
                "the folder, its put-aside copy and the new plain folder all exist; nothing was changed");
        if (!stagingExists && !viewExists)
            return R(ReversalOutcome.Blocked,
                "neither the plain folder nor its staging folder exists; nothing was changed");

        // Rollback is only possible while the staging folder still exists to move back. Once
        // staging becomes the view, undoable turns false and failures are carried forward instead.
        var undoable = stagingExists;
        // With no staging folder, a view still full of placeholders would otherwise be treated as
        // the finished plain folder.
        if (!stagingExists && viewExists && LooksLikePlaceholders(_p.View, ct))
            return R(ReversalOutcome.Blocked,
                "the folder " + _p.View + " still holds placeholders and there is no new plain folder to put in its place; nothing was changed");

        try
        {
            await _steps.PauseFolderAsync(ct).ConfigureAwait(false);
            Trc("paused");
            await _steps.StopViewAsync(ct).ConfigureAwait(false);
            Trc("view stopped");

            if (!resuming)
            {
                // after the pause the store is still: the counters now are what
                // the clean-up will wait for exactly
                try
                {
                    var after = await _steps.GetStoreStatusAsync(ct).ConfigureAwait(false);
                    // An all-zero reading is not trusted as exact. In that case the earlier,
                    // non-exact reading and its slack stay in force.
                    if (after.LocalFiles > 0 || after.LocalDirectories > 0)
                    {
                        st.ExpectedFiles = after.LocalFiles;
                        st.ExpectedDirectories = after.LocalDirectories;
                        st.ExpectedExact = true;
                        Save(st, "Switching");
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch { /* the first reading stays the reference */ }
            }

            // Without staging, the view is taken to be already the plain folder from an
            // interrupted run. The placeholder check above has already refused a view that still
            // holds placeholders.
            if (stagingExists)
            {
                // If Old already exists, a previous attempt got as far as moving the view aside.
                // The final pass and that move are skipped so the put-aside copy is not
                // overwritten.
                if (!oldExists)
                {
                    // the final pass with the folder paused
                    var final = RunPasses(st, null, final: true, ct);
                    // The final pass runs with the folder paused and may take up to 6 passes.
                    // Anything other than Staged becomes an exception, so the rollback handler
                    // puts things back.
                    if (final.Outcome != ReversalOutcome.Staged) throw new IOException(final.Message);
                    Trc("final pass done");
                    if (viewExists)
                    {
                        MoveDirectory(_p.View, _p.Old);
                        Trc("view moved aside");
                    }
                }
                MoveDirectory(_p.Staging, _p.View);
                Trc("plain folder in place");
            }
            // From here on the view is the new plain folder. A failure no longer rolls back, but
            // stays in Switching and is resumed later.
            undoable = false;

            SweepOldIntoView(st, ct);
            Trc("swept");

            await _steps.PointFolderAtAsync(_p.View, ct).ConfigureAwait(false);
            Trc("pointed");
            // a scan request from before this moment does not count, only a
            // new scan afterwards
            st.ScanRequestedUtc = null;
            Save(st, "Switched");
            _log("[FloSync] back to the plain folder " + _p.View + ": the real files are in place and Syncthing works on it. The old copies are removed once Syncthing has scanned it.");
            Trc("switched");
            return R(ReversalOutcome.Switched, "the plain folder is in place");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        // before the plain folder is in place the old setup is restored
        catch (Exception ex) when (undoable)
        {
            return await RollBackSwitchAsync(st, ex).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // a failure after the move is carried on at the next reconcile;
            // one log line only when the message changes
            var repeated = st.LastError == ex.Message;
            st.FailCount++;
            try { Save(st, "Switching", ex.Message); } catch { }
            if (!repeated) _log("[FloSync] the switch to the plain folder is not finished (" + ex.Message + "); it is carried on later. Nothing was deleted.");
            return R(ReversalOutcome.Failed, ex.Message);
        }
    }

    /// <summary>
    /// Before the view folder was changed: the plain folder built in the staging folder was not
    /// switched onto. The store gets its folder back, nothing in it was
    /// touched; the reversal is tried again later. Nothing is deleted during
    /// the undo either.
    /// </summary>
    private async Task<ReversalResult> RollBackSwitchAsync(ReversalState st, Exception cause)
    {
        _log("[FloSync] the switch to the plain folder failed (" + cause.Message + "), putting everything back.");
        try
        {
            // Old is only moved back when the view is gone. This keeps a view that already exists
            // from being overwritten during the undo.
            if (!Directory.Exists(_p.View) && Directory.Exists(_p.Old)) MoveDirectory(_p.Old, _p.View);
        }
        catch (Exception undo)
        {
            st.FailCount++;
            try { Save(st, "Switching", "could not put the folder back: " + undo.Message); } catch { }
            return R(ReversalOutcome.Blocked, "could not put the folder back: " + undo.Message);
        }
        try
        {
            // The 20-second limit is separate from the caller's token, so the undo still tries to
            // repoint Syncthing when the caller is already cancelling.
            using var t = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await _steps.PointFolderAtAsync(_p.Store, t.Token).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _log("[FloSync] Syncthing could not be started on the store again yet: " + e.Message);
        }
        st.FailCount++;
        // Going back to Staging lets the next step rebuild or reuse the staging folder and attempt
        // the switch again.
        try { Save(st, "Staging", cause.Message); } catch { }
        return R(ReversalOutcome.Failed, cause.Message);
    }

    private static void MoveDirectory(string from, string to)
    {
        // The parent of the target is created first, so Directory.Move does not fail on a missing
        // parent.
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        for (var attempt = 1; ; attempt++)
        {
            try { Directory.Move(from, to); return; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // a preview the user has just closed still holds the file for
                // a moment; after a few attempts the error says what is locked
                if (attempt >= 5) throw new IOException("the folder " + from + " could not be renamed (is a file or folder in it open in a program?): " + ex.Message, ex);
                Thread.Sleep(600);
            }
        }
    }

    /// <summary>
    /// What is in the put-aside old folder but not in the plain folder is
    /// taken over; of two differing versions the newer one stays in the
    /// folder and the other one goes into the return folder.
    /// </summary>
    private void SweepOldIntoView(ReversalState st, CancellationToken ct)
    {
        if (!Directory.Exists(_p.Old)) return;
        var ret = ReturnDir(_p.View, st);
        // Folders only in the put-aside copy are recreated, and files only there are copied in, so
        // edits made around the switch reach the plain folder.
        foreach (var e in Walk(_p.Old, null, ct))
        {
            var into = Path.Combine(_p.View, e.Rel);
            if (e.IsDir)
            {
                if (!Directory.Exists(into))
                {
                    Directory.CreateDirectory(into);
                    _log("[FloSync] folder " + e.Rel + " was only in the put-aside copy and was made in the plain folder.");
                }
                continue;
            }
            // Placeholders in the put-aside copy have no data to carry over.
            if (IsDehydrated(e.Attr)) continue;            // a placeholder has no local data
            if (string.Equals(e.Rel, ".stignore", StringComparison.OrdinalIgnoreCase)) continue;
            if (!File.Exists(into))
            {
                CopyFileVerified(e.Full, into, null, ct);
                _log("[FloSync] " + e.Rel + " was only in the put-aside copy and was taken over.");
                continue;
            }
            var v = new FileInfo(into);
            // Equal length with times within the tolerance counts as the same file, without
            // hashing.
            if (v.Length == e.Length && (v.LastWriteTimeUtc - e.WriteUtc).Duration() <= TimeTolerance) continue;
            if (v.Length == e.Length && string.Equals(Sha256Of(into, ct), Sha256Of(e.Full, ct), StringComparison.Ordinal)) continue;
            var dest = Path.Combine(ret, e.Rel);
            // The put-aside version wins when not older than the tolerance. The plain folder's
            // version is copied into the return folder first, so both survive.
            if (e.WriteUtc >= v.LastWriteTimeUtc - TimeTolerance)
            {
                CopyFileVerified(into, dest, st.ArchiveUtc, ct);
                CopyFileVerified(e.Full, into, null, ct);
                _log("[FloSync] " + e.Rel + " was changed in the folder while it was switched, the newer version was taken over (the other one is kept in .stversions).");
            }
            else
            {
                CopyFileVerified(e.Full, dest, st.ArchiveUtc, ct);
            }
        }
    }

    // ---- finishing -----------------------------------------------------

    /// <summary>
    /// The old copies go when Syncthing has scanned the freshly built plain
    /// folder cleanly; only a scan requested after the switch counts.
    /// </summary>
    public async Task<ReversalResult> FinishAsync(CancellationToken ct)
    {
        var st = ReadState();
        if (st == null || st.Phase is not ("Switched" or "Verified"))
            return PhaseResult(st);

        // with the drive gone mid-clean-up the persisted phase stays exactly
        // as it is and the clean-up is carried on later
        if (!Healthy()) return R(ReversalOutcome.Switched, "the drive is not healthy, clean-up waits");

        // Verified is saved once the rescan is clean. A clean-up that fails later then resumes
        // without waiting for another scan.
        if (st.Phase == "Switched")
        {
            RescanStatus rescan;
            // The expected counters are lowered by the slack, so a rescan taken while the folder
            // was not paused can still pass. For example, 10000 expected files without an exact
            // reading gives 10000 - 50 = 9950.
            try { rescan = await _steps.CheckRescanAsync(st.ScanRequestedUtc, st.ExpectedFiles - SlackFor(st), st.ExpectedDirectories - SlackFor(st), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e) { return R(ReversalOutcome.Switched, "waiting for Syncthing: " + e.Message); }
            // The first scan-request time Syncthing reports is persisted once. Later checks then
            // measure against the same request, even after a restart.
            if (st.ScanRequestedUtc == null && rescan.RequestedUtc.HasValue)
            { st.ScanRequestedUtc = rescan.RequestedUtc; Save(st, "Switched"); }
            if (!rescan.Finished) return R(ReversalOutcome.Switched, "Syncthing is still scanning the plain folder");
            // An unclean scan keeps the phase at Switched. The old copies are never deleted on a
            // failed or partial confirmation.
            if (!rescan.Clean)
            {
                // the folder as a whole is not confirmed (needed files, errors,
                // folder problems): the old copies stay until it is
                var newError = st.LastError != rescan.Message;
                st.FailCount++;
                Save(st, "Switched", rescan.Message);
                if (newError) _log("[FloSync] the plain folder is in use but the old copies are kept: " + rescan.Message);
                return R(ReversalOutcome.Failed, rescan.Message);
            }
            Save(st, "Verified");
            Trc("verified");
        }

        try
        {
            // the put-aside folder's registration goes first
            if (Directory.Exists(_p.Old))
            {
                try { _steps.UnregisterView(_p.Old); } catch { }
                Trc("unregistered");
            }
            // The allowed-path check is repeated just before deletion, because the setting may
            // have changed since staging.
            if (!_internalAllowed(_p.InternalRoot))
                return R(ReversalOutcome.Blocked,
                    "the internal folder " + _p.InternalRoot + " is not an allowed FloSync path; nothing was deleted");
            // the plain folder is in use: the marker proves the finished
            // folder, the placeholder check the hand-over has completed
            if (!Directory.Exists(Path.Combine(_p.View, ".stfolder")))
                return R(ReversalOutcome.Blocked,
                    "the plain folder " + _p.View + " has no .stfolder marker; the old copies were kept");
            if (LooksLikePlaceholders(_p.View, ct))
                return R(ReversalOutcome.Blocked,
                    "the plain folder " + _p.View + " still holds placeholders; the old copies were kept");

            BeforeDeleteOld?.Invoke();
            DeleteLegacy(ct);
            Trc("deleted");
            // The migration file is marked before Done is saved. A crash between the two repeats
            // only the clean-up, which finds nothing left and marks again.
            OnDemandMigration.MarkReverted(_migrationFile);
            Save(st, "Done");
            _log("[FloSync] back to the plain folder: the old two-folder copies were removed.");
            return R(ReversalOutcome.Done, "back to the plain folder");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // The message is compared before Save overwrites LastError, so that an identical
            // repeated failure logs only once.
            var repeated = st.LastError == ex.Message;
            st.FailCount++;
            // Any clean-up failure resumes from Verified, so the rescan is not required a second
            // time.
            try { Save(st, "Verified", ex.Message); } catch { }
            if (!repeated) _log("[FloSync] clean-up of the old two-folder copies is not finished (" + ex.Message + "); it is tried again later.");
            return R(ReversalOutcome.Switched, "clean-up not finished: " + ex.Message);
        }
    }

    /// <summary>
    /// How many items the rescan may fall short of the expected counters: none
    /// when they were read with the folder paused, otherwise at least 2 or one
    /// per 200 files.
    /// </summary>
    private static long SlackFor(ReversalState st) => st.ExpectedExact ? 0 : Math.Max(2, st.ExpectedFiles / 200);

    private void DeleteLegacy(CancellationToken ct)
    {
        var rootX = _p.InternalRoot;
        // The cloud versions are moved out before the roots are deleted, so they cannot be removed
        // together with the internal folder.
        MoveCloudVersions(ct);

        var roots = new List<string> { _p.Old, _p.Store, _p.StagingParent, _p.Recycle };
        foreach (var root in roots)
        {
            ct.ThrowIfCancellationRequested();
            // Each root is deleted only when it lies strictly inside the internal root. A path set
            // wrongly to the view, or to anything outside, is logged and left in place rather than
            // removed.
            if (!IsStrictlyUnder(rootX, root))
            {
                if (Directory.Exists(root)) _log("[FloSync] " + root + " is not inside " + rootX + " and was left alone.");
                continue;
            }
            if (!Directory.Exists(root)) continue;
            DeleteTree(root);
            _log("[FloSync] removed " + root + ".");
        }
        var storeDir = Path.GetDirectoryName(_p.Store);
        // The store's parent is removed only when it is inside the internal root and already
        // empty.
        if (storeDir != null && IsStrictlyUnder(rootX, storeDir) && Directory.Exists(storeDir) && IsEmptyDir(storeDir)) Directory.Delete(storeDir);
        var warning = RemoveInternalRootIfEmpty();
        if (warning != null) _log("[FloSync] " + warning);
    }

    /// <summary>
    /// The old internal root is removed once it is empty; otherwise it is left
    /// in place and nothing inside is changed.
    /// </summary>
    /// <returns>the remark for the log, or null when the root is gone</returns>
    private string? RemoveInternalRootIfEmpty()
    {
        var root = _p.InternalRoot;
        if (!Directory.Exists(root)) return null;
        if (IsEmptyDir(root))
        {
            // The attributes are reset to a plain directory, so a read-only or hidden flag does
            // not block deleting the empty folder.
            new DirectoryInfo(root) { Attributes = FileAttributes.Directory }.Delete();
            _log("[FloSync] removed the empty internal folder " + root + ".");
            return null;
        }
        return "the old internal folder " + root + " was left in place because it still holds other items ("
            + DescribeContents(root) + "). Nothing in them was changed.";
    }

    private static string DescribeContents(string dir)
    {
        try
        {
            var names = new DirectoryInfo(dir).EnumerateFileSystemInfos().Select(i => i.Name)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            var shown = string.Join(", ", names.Take(8));
            return names.Count <= 8 ? shown : shown + " and " + (names.Count - 8) + " more";
        }
        catch { return "unreadable"; }
    }

    /// <summary>
    /// The old cloud versions are moved file by file into
    /// <see cref="ReversalPaths.CloudVersionsTarget"/> and only then removed.
    /// Anything that is already there wins (the moved one is kept under a new
    /// name); links are left where they are.
    /// </summary>
    private int MoveCloudVersions(CancellationToken ct)
    {
        var oldCloud = _p.LegacyCloudVersions;
        // A cloud-versions folder outside the internal root is not moved.
        if (!Directory.Exists(oldCloud) || !IsStrictlyUnder(_p.InternalRoot, oldCloud)) return 0;
        // never move a link as if it were a folder
        var info = new DirectoryInfo(oldCloud);
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0 && IsLink(info))
        {
            _log("[FloSync] " + oldCloud + " is a link and was left alone.");
            return 0;
        }
        // the folder itself must be there; the target folder is created by the move
        var dst = _p.CloudVersionsTarget;
        if (!Directory.Exists(_p.View))
            throw new IOException("the folder " + _p.View + " is not there to take the old cloud versions");
        // A file in place of the target folder would make every file move fail part-way, so this
        // is checked first.
        if (File.Exists(dst)) throw new IOException("'" + dst + "' is a file, the old cloud versions cannot be moved into it");
        // Only FloSync temp files are cleared from the target, leftovers of an interrupted
        // cross-drive copy.
        DeleteStrayTemps(dst);
        var left = new List<string>();
        var moved = MoveTree(oldCloud, dst, DateTime.UtcNow, left, ct);
        // This may fail silently while linked items are still in the folder. Those items stay
        // where they are.
        TryDeleteEmptyDirectory(oldCloud);
        Trc("cloud versions moved");
        if (moved > 0) _log("[FloSync] the old cloud versions ("
            + moved + " files) were moved into " + dst + ".");
        if (left.Count > 0) _log("[FloSync] " + left.Count + " item(s) of the old cloud versions were not moved"
            + " and stay where they are (" + string.Join(", ", left.Take(5)) + (left.Count > 5 ? ", ..." : "") + ").");
        return moved;
    }

    /// <summary>
    /// One tree moved entry by entry. Links are left; the number of moved
    /// files is returned.
    /// </summary>
    private int MoveTree(string srcDir, string dstDir, DateTime whenUtc, List<string> left, CancellationToken ct)
    {
        var moved = 0;
        var items = new DirectoryInfo(srcDir).GetFileSystemInfos();
        // a stable order across runs
        Array.Sort(items, (a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        foreach (var fsi in items)
        {
            ct.ThrowIfCancellationRequested();
            // links are never followed - left where they are
            if ((fsi.Attributes & FileAttributes.ReparsePoint) != 0 && IsLink(fsi))
            { left.Add(fsi.FullName); continue; }
            var destination = Path.Combine(dstDir, fsi.Name);
            if ((fsi.Attributes & FileAttributes.Directory) != 0)
            {
                // a folder name already taken up by a file gets a free similar name
                if (File.Exists(destination)) destination = TakenName(destination, isDir: true);
                moved += MoveTree(fsi.FullName, destination, whenUtc, left, ct);
                TryDeleteEmptyDirectory(fsi.FullName);
            }
            else
            {
                // An existing entry of the same name is never overwritten. The moved version gets
                // a numbered name instead.
                if (File.Exists(destination) || Directory.Exists(destination))
                {
                    var keep = TakenName(destination, isDir: false);
                    _log("[FloSync] " + destination + " already exists, the old cloud version is kept as "
                        + Path.GetFileName(keep) + ".");
                    destination = keep;
                }
                MoveFileVerified(fsi.FullName, destination, whenUtc, ct);
                moved++;
            }
        }
        return moved;
    }

    /// <summary>
    /// One file moved with the given write time; on another drive it is
    /// copied verified and then deleted. The result is checked for size,
    /// write time and the source being gone.
    /// </summary>
    private void MoveFileVerified(string src, string dst, DateTime whenUtc, CancellationToken ct)
    {
        var fi = new FileInfo(src);
        var length = fi.Length;
        // The write time is set on the source before moving. A same-drive rename keeps it, and the
        // copy path copies it.
        SetWriteTimeUtc(fi, whenUtc);
        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
        if (string.Equals(Path.GetPathRoot(Path.GetFullPath(src)), Path.GetPathRoot(Path.GetFullPath(dst)), StringComparison.OrdinalIgnoreCase))
        {
            // File.Move without overwrite throws when the destination appeared meanwhile. Nothing
            // is replaced.
            File.Move(src, dst);
        }
        else
        {
            if (File.Exists(dst)) throw new IOException("'" + dst + "' appeared while the old cloud version was moved; nothing was overwritten.");
            CopyFileVerified(src, dst, null, ct);
            DeleteFile(src);
        }
        var after = new FileInfo(dst);
        // The write time is checked within the tolerance, because some file systems store times
        // more coarsely.
        if (!after.Exists || after.Length != length || (after.LastWriteTimeUtc - whenUtc).Duration() > TimeTolerance || File.Exists(src))
            throw new IOException("the move of '" + src + "' to '" + dst + "' could not be verified.");
    }

    private static void SetWriteTimeUtc(FileInfo fi, DateTime utc)
    {
        var attrs = fi.Attributes;
        var readOnly = (attrs & FileAttributes.ReadOnly) != 0;
        if (readOnly) fi.Attributes = attrs & ~FileAttributes.ReadOnly;
        try { fi.LastWriteTimeUtc = utc; }
        finally { if (readOnly) { try { fi.Attributes = attrs; } catch { } } }
    }

    /// <summary>A similar free name in the same folder (extension kept), when
    /// the own name is already taken</summary>
    private static string TakenName(string path, bool isDir)
    {
        var dir = Path.GetDirectoryName(path)!;
        var name = Path.GetFileName(path);
        var ext = isDir ? "" : Path.GetExtension(name);
        // A name like ".hidden" has its whole name as the extension. The number then goes after
        // the name.
        var stem = name[..^ext.Length];
        if (stem.Length == 0) { stem = name; ext = ""; }
        // Numbering starts at 2, since the original name counts as the first. For example, "a.txt"
        // becomes "a (2).txt".
        for (var n = 2; n < 100000; n++)
        {
            var candidate = Path.Combine(dir, stem + " (" + n + ")" + ext);
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
        throw new IOException("no free name next to '" + path + "'");
    }

    private static void TryDeleteEmptyDirectory(string path)
    {
        try
        {
            var info = new DirectoryInfo(path);
            if ((info.Attributes & FileAttributes.ReadOnly) != 0)
                info.Attributes &= ~FileAttributes.ReadOnly;
            info.Delete();
        }
        // not empty with what is left of the move, or locked: the clean-up
        // runs again later
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>Any placeholder under a folder - best-effort: a failed read
    /// counts as no placeholders found</summary>
    internal static bool LooksLikePlaceholders(string folder, CancellationToken ct = default)
    {
        try
        {
            var stack = new Stack<string>();
            stack.Push(folder);
            while (stack.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var fsi in new DirectoryInfo(stack.Pop()).EnumerateFileSystemInfos())
                {
                    // Folders that are reparse points are not descended into. A dehydrated entry
                    // at any level is enough.
                    if (IsDehydrated(fsi.Attributes)) return true;
                    if ((fsi.Attributes & FileAttributes.Directory) != 0
                        && (fsi.Attributes & FileAttributes.ReparsePoint) == 0) stack.Push(fsi.FullName);
                }
            }
        }
        // only an explicit stop means something here
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { }
        return false;
    }

    private static bool IsEmptyDir(string dir)
    {
        try { return !Directory.EnumerateFileSystemEntries(dir).Any(); }
        catch { return false; }
    }

    /// <summary>Removes folder and content without touching anything
    /// outside - and a link is removed as a link, never by following it.</summary>
    private static void DeleteTree(string path)
    {
        var info = new DirectoryInfo(path);
        // A linked folder is deleted as the link itself. Its target is never entered.
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0 && IsLink(info)) { info.Delete(); return; }
        foreach (var fsi in info.GetFileSystemInfos())
        {
            if ((fsi.Attributes & FileAttributes.Directory) != 0)
            {
                DeleteTree(fsi.FullName);
            }
            else
            {
                // Read-only is cleared on each file and folder, since deleting a read-only entry
                // fails.
                if ((fsi.Attributes & FileAttributes.ReadOnly) != 0) fsi.Attributes &= ~FileAttributes.ReadOnly;
                fsi.Delete();
            }
        }
        if ((info.Attributes & FileAttributes.ReadOnly) != 0) info.Attributes &= ~FileAttributes.ReadOnly;
        info.Delete();
    }

    private static bool IsStrictlyUnder(string root, string path)
    {
        var rtFull = Path.GetFullPath(root).TrimEnd('\\') + "\\";
        var ptFull = Path.GetFullPath(path).TrimEnd('\\') + "\\";
        // The trailing separator on both sides keeps a sibling such as C:\data2 from counting as
        // under C:\data. The length test makes a path never strictly under itself, so equal paths
        // return false.
        return ptFull.Length > rtFull.Length && ptFull.StartsWith(rtFull, StringComparison.OrdinalIgnoreCase);
    }
}
