/*
 * Gathers the checks that gate a folder takeover and a change to a folder's skip list, and runs
 * two server-side background jobs. PlanFor and MoveRules test a prepared plan against the move
 * with FitsMove and build the skip patterns and code tree. SetFolderSkip validates new patterns,
 * counts their effect on disk, and may refuse when devices lag on folder rules. On a server, a
 * loop relays the computers' control-file changes, and a semaphore lets only one relay pass run at
 * a time. Conflict-copy walks are queued per folder id under _walkLock and drained one at a time
 * by a single worker task.
 */
using Syderio.Data;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Syderio.Modules.FloSync.Services;

public sealed partial class FloSyncService : IDisposable, IFloSyncPageSource
{
    /// <summary>
    /// Returns the prepared takeover plan for a folder about to be added as name, or null. The id
    /// is made by MakeId from name and every id in both the current and removed lists. The plan is
    /// then read from the status folder given by the options hook when set, or the site default.
    /// </summary>
    internal TakeoverPlan PlanFor(string name, out string problem)
    {
        problem = null;
        try
        {
            var list = ReadListFile();
            var id = FloSyncFolders.MakeId(name, list.Folders.Concat(list.Removed).Select(o => o.Id));
            var root = _takeoverOptions?.StatusFolderOf != null
                ? _takeoverOptions.StatusFolderOf(id)
                : TakeoverStatusFiles.FolderFor(_site, id);
            var plan = TakeoverPlan.Read(TakeoverPlan.FileFor(root), out var why);
            if (plan == null)
            {
                // Only a non-empty reason is reported; with an empty one, problem stays null and
                // the caller gets null with no message.
                if (why.Length > 0)
                    problem = "The prepared plan cannot be used: " + why + ".";
                return null;
            }
            var stale = plan.FitsMove(name, MyIdForTakeover);
            if (stale != null)
            {
                problem = "The prepared plan cannot be used: " + stale + ".";
                return null;
            }
            return plan;
        }
        catch (Exception e)
        {
            // Any exception, including a failed read of the list file, becomes a message here
            // instead of propagating.
            problem = "The prepared plan could not be read: " + e.Message;
            return null;
        }
    }

    /// <summary>
    /// Starts the scan at once on the thread pool and returns a function that hands back that same
    /// task, so the caller awaits the result later and repeated calls do not rescan.
    /// </summary>
    private Func<Task<bool>> StartCodeCheck(string name)
    {
        string disk;
        // If the share path cannot be resolved, the returned function yields false without
        // scanning.
        try { disk = ShareDiskPath(name); }
        catch { return () => Task.FromResult(false); }
        var task = Task.Run(() =>
        {
            // A missing folder or any scan exception also counts as no code.
            try { return Directory.Exists(disk) && FloSyncSkipList.HasCodeProjects(disk, 50000, 6); }
            catch { return false; }
        });
        return () => task;
    }

    /// <summary>
    /// Builds the skip list and code tree for a move; on any refusal both are null and the third
    /// value holds the message.
    /// </summary>
    private (FolderSkip skip, FolderCodeTree tree, string problem) MoveRules(
        string name, string disk, bool fromServer, TakeoverMoveSettings s)
    {
        s ??= new TakeoverMoveSettings();
        // With code present, a null KeepBuildOutputLocal means the build-output question is
        // unanswered, so its text is returned as the problem.
        if (s.HasCode && s.KeepBuildOutputLocal == null)
            return (null, null, BuildOutputQuestionText);
        var plan = s.Plan;
        if (plan != null)
        {
            var stale = plan.FitsMove(name, MyIdForTakeover);
            if (stale != null)
                return (null, null, "The prepared plan cannot be used: " + stale + ".");
        }
        // A tree exists when the settings report code or a plan is given; the plan's tree wins,
        // else an empty one. With HasCode true and no plan, the result is a new empty tree; with
        // neither, null.
        FolderCodeTree tree = (s.HasCode || plan != null) ? plan?.CodeTree ?? new FolderCodeTree() : null;
        if (tree != null && fromServer)
            return (null, null, "The files of a code folder must come from this PC (the owner's copy).");

        // Patterns stack in order: defaults, then the build-output preset only when the answer is
        // true, then the plan's own patterns.
        var patterns = new List<string>(FloSyncSkipList.Defaults);
        if (s.KeepBuildOutputLocal == true)
            patterns.AddRange(FloSyncSkipList.BuildOutputPreset);
        if (plan != null)
            patterns.AddRange(plan.Skip);

        var skip = FloSyncSkipList.Clean(patterns, plan?.SkipKeep, s.ConfirmLargeSkip, out var why);
        if (skip == null)
            return (null, null, "The skip list is not valid: " + why + ".");
        // The disk count runs only when the large skip is unconfirmed, some pattern goes beyond
        // the defaults, and the folder exists. Files under .sync\ are left out of the count.
        if (!s.ConfirmLargeSkip
            && skip.Patterns.Any(p => !FloSyncSkipList.Defaults.Contains(p, StringComparer.Ordinal))
            && Directory.Exists(disk))
        {
            var (files, _) = FloSyncSkipList.FilesOnDisk(disk, 2000000);
            var (skipped, kept) = FloSyncSkipList.Count(files.Where(f => !f.StartsWith(".sync\\", StringComparison.OrdinalIgnoreCase)), skip);
            var excessive = FloSyncSkipList.TooMuch(skipped, kept, false);
            if (excessive != null)
                return (null, null, excessive);
        }
        return (skip, tree, null);
    }

    /// <summary>
    /// Returns a refusal text when a running process is busy in the folder, else null. An
    /// unresolvable path gives null, and a failed process listing counts as no processes.
    /// </summary>
    private string FolderBuildRefusal(string disk, string name)
    {
        string path;
        // Trimming the trailing backslash gives one form of the path whether or not disk ended
        // with one.
        try { path = Path.GetFullPath(disk).TrimEnd('\\'); }
        catch { return null; }
        IReadOnlyList<RunningProcess> list;
        try { list = _takeoverOptions?.Processes?.Invoke() ?? FolderBuildCheck.ListNow(); }
        catch { list = Array.Empty<RunningProcess>(); }
        var refusal = FolderBuildCheck.Refusal(FolderBuildCheck.Busy(list, path), path, name);
        if (refusal != null)
            FloSyncLog.WriteInfo("[FloSync] " + refusal);
        return refusal;
    }

    /// <summary>
    /// Uses the cached device entries and falls back to a registry read only when the cache is
    /// empty. A failed read leaves the list empty, so every valid id is then reported.
    /// </summary>
    internal List<string> BehindOnFolderRules(IEnumerable<string> deviceIds)
    {
        var cached = _deviceEntries.Values.ToList();
        if (cached.Count == 0)
        {
            try { cached = FloSyncRegistry.ReadAll(_registryFolder, _myId, DateTime.UtcNow); }
            catch { }
        }
        var me = AccessTargets.Normalize(MyIdForTakeover);
        var behind = new List<string>();
        foreach (var raw in deviceIds)
        {
            var id = AccessTargets.Normalize(raw);
            // Blank ids, this device's own id and invalid ids are skipped.
            if (id.Length == 0 || id == me || !FloSyncRegistry.IsValidDeviceId(id))
                continue;
            var entry = cached.FirstOrDefault(r => string.Equals(r.DeviceId, id, StringComparison.OrdinalIgnoreCase));
            // Unknown devices are named by the first seven characters of the id. Known ones with
            // FolderRules below 1 are named by machine name when there is one.
            if (entry == null)
                behind.Add(id.Substring(0, 7));
            else if (entry.FolderRules < 1)
                behind.Add(string.IsNullOrWhiteSpace(entry.Machine) ? id.Substring(0, 7) : entry.Machine);
        }
        // Names are made distinct and sorted, both case-insensitively.
        return behind.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static string BehindText(string name, IReadOnlyList<string> behind)
        => "Every computer that gets " + name + " must run the latest Syderio first (still behind: "
            + string.Join(", ", behind) + ").";

    /// <summary>
    /// Checks run in order: owner, PC site, list file, folder present, valid patterns. The first
    /// failure returns its message and leaves the file untouched.
    /// </summary>
    public FolderAddResult SetFolderSkip(string folderId, IEnumerable<string> patterns, IEnumerable<string> keep, bool confirmed, bool isOwner)
    {
        if (!isOwner)
            return new FolderAddResult(false, "Only the owner changes what a folder skips.", null);
        if (!FloSyncFolders.CanAdd(isOwner, _site))
            return new FolderAddResult(false, "A folder's skip list can only be changed from a PC.", null);
        var file = _listFileOverride ?? FloSyncFolders.FileFor(_site);
        if (file == null)
            return new FolderAddResult(false, "The folder list is not available.", null);
        var current = ReadListFile().Folders.FirstOrDefault(f => f.Id == folderId);
        if (current == null)
            return new FolderAddResult(false, "That folder is not in the list.", null);
        var skip = FloSyncSkipList.Clean(patterns, keep, confirmed, out var why);
        if (skip == null)
            return new FolderAddResult(false, "The skip list is not valid: " + why + ".", null);
        (int, int)? counts = null;
        // Counting is best effort; any error leaves counts null and the change still goes ahead.
        try
        {
            var disk = TakeoverEng.DiskPath(current);
            if (Directory.Exists(disk))
                counts = FloSyncSkipList.Count(FloSyncSkipList.FilesOnDisk(disk, 2000000).Item1, skip);
        }
        catch { }
        // When the new skip list needs the newer rules, every known device that wants this folder
        // must be up to date. With no world view, all known devices must be.
        if (FloSyncCodeTree.NeedsNewRules(current with { Skip = skip }))
        {
            var world = _access.View?.World;
            var devices = _deviceEntries.Keys.Where(id => world == null || world.Wants(id, folderId)).ToList();
            var behind = BehindOnFolderRules(devices);
            if (behind.Count > 0)
                return new FolderAddResult(false, BehindText(current.Name, behind), null);
        }
        var result = FloSyncFolders.SetSkipInFile(file, Path.GetDirectoryName(file), folderId, skip, isOwner, counts);
        if (result.Ok)
        {
            _reconcileNow = true;
            FloSyncLog.WriteInfo("[FloSync] the skip list of " + current.Name + " was changed by the owner (" + string.Join(", ", skip.Patterns) + ").");
        }
        return result;
    }

    public bool Installed { get; }
    public bool Started => _running;
    public string StatusText { get; private set; } = "FloSync is starting.";
    public bool OtherUserRunning { get; private set; }

    public string OtherUserText => OtherUserTextFor(_site);

    public static string OtherUserTextFor(FloSyncSite site)
        => site.MachineMode
            ? "FloSync runs in another Windows user's session on this PC. It is the same FloSync and the same " + site.HealthLabel + " drive, so this PC keeps syncing."
            : "FloSync is running for another Windows user on this PC.";

    public static bool RunsControlRelayLoop(FloSyncSiteKind kind, bool systemFolderOn, bool hasListFileOverride)
        => kind == FloSyncSiteKind.Server && systemFolderOn && !hasListFileOverride;

    private void StartControlRelayLoop()
    {
        // A second start is a no-op while _relayLoop is set, and other site setups never start the
        // loop.
        if (_relayLoop != null || !RunsControlRelayLoop(_site.Kind, _systemFolderOn, _listFileOverride != null))
            return;
        _relayLoop = Task.Run(() => ControlRelayLoopAsync(_cts.Token));
    }

    /// <summary>
    /// Waits before each pass, so the first relay comes one interval after start. Cancellation
    /// during the wait ends the loop. Passes are skipped while the service is not running or has no
    /// id, and each pass is bounded by ControlRelayLimit.
    /// </summary>
    private async Task ControlRelayLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(ControlRelayEvery, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            if (!_running || string.IsNullOrEmpty(_myId))
                continue;
            await RunBoundedAsync(RelayControlOnceAsync, ControlRelayLimit,
                "relay of the computers' changes", ct).ConfigureAwait(false);
        }
    }

    private async Task RelayControlOnceAsync(CancellationToken ct)
    {
        // The conditions are checked again on every pass, now also requiring a healthy state.
        if (_site.Kind != FloSyncSiteKind.Server || !_systemFolderOn || string.IsNullOrEmpty(_myId) || !SafeHealthy())
            return;
        // A zero timeout makes a pass that finds another one running return at once instead of
        // waiting.
        if (!await _relayGate.WaitAsync(0, ct).ConfigureAwait(false))
            return;
        try
        {
            var systemRoot = SyderioSystemLayout.SystemRoot(_site.RootFolder);
            if (!SyderioControlRelay.RelayRuns(SyderioAreaFiles.ReadState(systemRoot, SyderioArea.FloSync).Stage, new SyderioDataLocations(_site.RootFolder, null, null).IsNative))
                return;
            var myId = _myId;
            // Stems come from a fresh registry read plus the cached entries. Duplicates are
            // harmless, since StemsByDevice keeps distinct stems.
            var ours = FloSyncRegistry.ReadAll(_registryFolder, myId, DateTime.UtcNow).ToList();
            var cached = _deviceEntries;
            if (cached != null) ours.AddRange(cached.Values);
            var stems = StemsByDevice(ours);
            // The relay work runs on the thread pool. A device id missing from the map gets an
            // empty stem list, and _relaySeen is carried across passes.
            var result = await Task.Run(() => SyderioControlRelay.Apply(systemRoot,
                id => stems.TryGetValue(id, out var devices) ? devices : Array.Empty<string>(),
                _relaySeen), ct).ConfigureAwait(false);
            if (result.Applied + result.Deleted > 0)
                FloSyncLog.WriteInfo("[FloSync] FloSync's own files: " + result.Applied + " change(s) and " + result.Deleted + " deletion(s) from the computers were taken.");
            // The refusal warning is written only when the count changes and is above zero, so a
            // steady count is not logged on every pass.
            if (result.Refused != _lastRelayRefused && result.Refused > 0)
                FloSyncLog.WriteWarn("[FloSync] FloSync's own files: " + result.Refused + " change(s) from a computer are refused (a computer may not change another computer's own file).");
            _lastRelayRefused = result.Refused;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e)
        {
            LogOnce("the changes to FloSync's own files from the computers could not be taken: " + e.Message);
        }
        finally { _relayGate.Release(); }
    }

    public static bool WalksConflictsInBackground(FloSyncSiteKind kind) => kind == FloSyncSiteKind.Server;
    /// <summary>
    /// Read under the same lock that guards queueing and draining.
    /// </summary>
    internal int ConflictWalksWaiting { get { lock (_walkLock) return _walkQueue.Count; } }

    /// <summary>
    /// The queue is keyed by folder id, so a newer request replaces one still waiting for the same
    /// folder. A worker starts only when none exists or the last one has completed.
    /// </summary>
    private void QueueConflictWalk(FloSyncFolder entry, string folderPath, bool store, IReadOnlyList<FloSyncFolder> list)
    {
        CancellationToken ct;
        lock (_walkLock)
        {
            _walkQueue[entry.Id] = (entry, folderPath, store, list);
            if (_conflictWalker is { IsCompleted: false }) return;
            ct = _cts.Token;
            _conflictWalker = Task.Run(() => RunConflictWalks(ct));
        }
    }

    /// <summary>
    /// Takes the first queued item each time. When the queue is empty it clears _conflictWalker
    /// under the same lock, so a concurrent enqueue either is picked up here or starts a new
    /// worker.
    /// </summary>
    private void RunConflictWalks(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            (FloSyncFolder entry, string path, bool store, IReadOnlyList<FloSyncFolder> list) task;
            lock (_walkLock)
            {
                if (_walkQueue.Count == 0) { _conflictWalker = null; break; }
                var pick = _walkQueue.First();
                task = pick.Value;
                _walkQueue.Remove(pick.Key);
            }
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // One folder's failure is logged and the loop moves on to the next.
            try { HandleConflictCopies(task.entry, task.path, task.store, task.list); }
            catch (Exception e) { LogOnce("conflict copies check failed: " + e.Message); }
            // Walks of two minutes or more are logged in whole minutes; for example, 150 seconds
            // is reported as 2 min.
            if (clock.Elapsed >= TimeSpan.FromMinutes(2))
                FloSyncLog.WriteInfo("[FloSync] the conflict copy check of " + task.entry.Name + " took " + (int)clock.Elapsed.TotalMinutes
                    + " min (beside the reconcile).");
        }
    }

    /// <summary>
    /// Groups entries by normalized device id and keeps each device's distinct stems,
    /// case-insensitively. Two entries of one device with the same stem give one stem.
    /// </summary>
    public static Dictionary<string, IReadOnlyCollection<string>> StemsByDevice(IEnumerable<FloSyncDeviceEntry> entries)
        => entries.GroupBy(e => FloSyncAccess.NormalizeDevice(e.DeviceId))
            .ToDictionary(g => g.Key, g => (IReadOnlyCollection<string>)g.Select(SyderioControlRelay.StemOf).Distinct(StringComparer.OrdinalIgnoreCase).ToList());

    /// <summary>
    /// The disk-full warning comes first, then problems from the hook. An empty result or any
    /// exception returns null instead of an empty list.
    /// </summary>
    private IReadOnlyList<ReportedProblem> CurrentProblems()
    {
        try
        {
            var list = new List<ReportedProblem>();
            var warning = _diskWatch.Current();
            if (warning != null)
                list.Add(new ReportedProblem("disk-full", warning.Text, _diskWatch.SinceUtc));
            var own = _reportedProblems?.Invoke();
            if (own != null && own.Count > 0)
                list.AddRange(own);
            return list.Count > 0 ? list : null;
        }
        catch { return null; }
    }

    private string NotInstalledText => _site.Kind == FloSyncSiteKind.Server
        ? "FloSync is not installed on this server."
        : "FloSync is not installed on this PC. Reinstall Syderio to get it.";
}
