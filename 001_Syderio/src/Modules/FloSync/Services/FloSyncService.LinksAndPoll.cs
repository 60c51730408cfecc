using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Syderio.Modules.FloSync.Services;

public sealed partial class FloSyncService : IDisposable, IFloSyncPageSource
{
    /// <summary>This site's own id for the history ledger when it is the server; otherwise the id of the
    /// device entry named Server, or null when none is known.</summary>
    private string? ServerIdForHistory()
    {
        try
        {
            // The server answers with its own id once known; other sites look up a device entry
            // named Server, ignoring case.
            if (_site.Kind == FloSyncSiteKind.Server && !string.IsNullOrEmpty(_myId)) { return _myId; }
            return _deviceEntries.Values.FirstOrDefault(d =>
                string.Equals(d.UserName, "Server", StringComparison.OrdinalIgnoreCase))?.DeviceId;
        }
        catch { return null; }
    }

    private static string TargetsText(IReadOnlyCollection<string>? targets) =>
        targets is null ? "" : targets.Count == 1 ? "1 computer or storage" : targets.Count + " computers and storages";

    /// <summary>The change history for this folder, for the page to list.</summary>
    public IReadOnlyList<FloSyncHistoryEntry> ReadHistory() => FloSyncHistory.ReadAll(_history.Writer.Folder, 2000);

    /// <summary>Where the history ledger lives.</summary>
    public string HistoryFolder => _history.Writer.Folder;

    /// <summary>Records a change made through a cloud onto the shared ledger.</summary>
    public void RecordCloudChange(CloudProvider provider, string detail) => _history.CloudChanged(provider, detail);

    /// <summary>What the Access tab edits through.</summary>
    public IAccessStore PageAccessStore => new ServiceAccessStore(this);

    /// <summary>The folders the Access tab lists, or null when none can be read.</summary>
    public IReadOnlyList<FloSyncFolder>? AccessFolders() => AccessFolderList();

    private IReadOnlyList<FloSyncFolder>? AccessFolderList()
    {
        var cached = _accessFolders;
        // A cached list is returned as is; only without one is the list file read, with removed
        // folders appended after current ones.
        if (cached != null) { return cached; }
        try
        { var r = ReadListFile(); return r.Status == FolderListStatus.Ok ? r.Folders.Concat(r.Removed).ToList() : null; }
        catch { return null; }
    }

    /// <summary>The folders one cloud's panel lists. Only the folders ticked for it; with no access
    /// view loaded yet, every folder.</summary>
    private Func<IReadOnlyList<FloSyncFolder>>? CloudFoldersFor(CloudProvider provider) => () =>
    {
        var all = _folders;
        var w = _access.View?.World;
        // Without an access view nothing is known to be unticked, so every folder is shown rather
        // than none.
        if (w is null) { return all; }
        var ticked = new HashSet<string>(
            w.WantedOfCloud(AccessTargets.ForProvider(provider)).Select(f => f.Id), StringComparer.Ordinal);
        return all.Where(f => ticked.Contains(f.Id)).ToList();
    };

    /// <summary>One cloud's pull plan, decided by the same ticked boxes that order the push. No access
    /// view leaves an empty plan.</summary>
    private IReadOnlyList<FolderSource> FolderSourcesFor(CloudPeerInfo peers)
    {
        var w = _access.View?.World;
        if (w is null) { return System.Array.Empty<FolderSource>(); }
        var storages = new List<FetchStorage>();
        foreach (var c in _cloud)
        {
            try
            {
                var s = c.Snapshot();
                // A cloud counts as signed in when the fetcher holds a sign-in for it or it is
                // connected on this machine.
                var signedIn = (_fetch?.HasSignIn(c.Provider) ?? false) || c.ConnectedHere;
                storages.Add(new FetchStorage(c.Provider, CloudIsSetUp(s), s.Allocated, signedIn, s.RunnerDeviceId, false));
            }
            catch { /* a cloud whose state can not be read is left out */ }
        }
        // When this PC keeps everything or runs the cloud bridge, every folder counts as kept
        // here.
        var keepsAll = PcKeepAllNow() || CloudRunnerHere();
        var keepFolders = new HashSet<string>(_inPlace?.KeepFolders ?? System.Array.Empty<string>(), StringComparer.Ordinal);
        var marks = _keepMarks;
        return CloudFetchDecider.DecideAll(
            w, AllWanted().ToList(), peers.MyDeviceId, _site.Kind == FloSyncSiteKind.Server,
            _deviceEntries.Values.ToList(),
            CloudBridgeElection.Runnable(peers.ConnectedDeviceIds, PausedOthers()), storages,
            f => keepsAll || keepFolders.Contains(f.Id),
            id => FloSyncKeepAll.IsMarked(marks, id));
    }

    /// <summary>None when no access view or no own id is loaded yet, so the page can grey the sender;
    /// otherwise whether this machine has a folder to fetch from that cloud.</summary>
    private bool? SelfMayFetch(CloudProvider provider)
    {
        var w = _access.View?.World;
        var me = _myId;
        // Null, not false, while either the view or the own id is missing, so the page can tell
        // unknown apart from nothing to fetch.
        return w is not null && !string.IsNullOrEmpty(me)
            ? CloudFetchDecider.FoldersToFetch(w, me, provider).Count > 0 : null;
    }

    /// <summary>The machines the fetch button could move, by name. A machine that has nothing to fetch
    /// from the chosen cloud is left out, as are this PC and the server.</summary>
    private IReadOnlyList<HandoverTarget> FetchTargetsFor(CloudProvider provider)
    {
        try
        {
            var world = _access.View?.World;
            if (world is null) { return System.Array.Empty<HandoverTarget>(); }
            var offering = _deviceEntries.Values
                .Where(e => CloudFetchDecider.FoldersToFetch(world, e.DeviceId, provider).Count > 0)
                .ToList();
            return HandoverTargets.Build(offering, _myId, id => CustomNameOf(id))
                .Where(t => !t.IsThisPc && !t.IsServer).ToList();
        }
        catch { return System.Array.Empty<HandoverTarget>(); }
    }

    /// <summary>Asks Syncthing for the folder's own summary. True only when the service is up and
    /// the status reads cleanly with nothing to move; a dead service reads as not quiet.</summary>
    public async Task<bool> IsFolderQuietAsync(string folderId, CancellationToken ct)
    {
        var api = _api;
        // A stopped service or missing client reads as not quiet, so callers waiting for quiet
        // keep waiting.
        if (!_running || api is null) { return false; }
        try
        {
            var st = await api.GetFolderStatusAsync(folderId, ct, false).ConfigureAwait(false);
            return st is not null && IsQuietStatus(st);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return false; }
    }

    /// <summary>No error text and a state that has settled to idle. Anything else still has work in flight.</summary>
    public static bool IsQuietStatus(JsonObject st) =>
        string.IsNullOrWhiteSpace(st["error"]?.GetValue<string>())
        && st["state"]?.GetValue<string>() == "idle";

    /// <summary>The shared link counter, created on first use; it asks Syncthing through the current API client.</summary>
    private LinkCountRunner LinkCounterNow() =>
        _linkCounter ??= new LinkCountRunner(new LinkCounter(
            ct => _api?.GetConfigAsync(ct) ?? Task.FromResult<JsonObject?>(null),
            (folder, device, ct) => _api?.GetCompletionAsync(folder, device, ct) ?? Task.FromResult<JsonObject?>(null)));

    /// <summary>
    /// Republishes this machine's link file, waiting between passes as long as the link state asks,
    /// and writes it only when it has changed enough to be worth writing.
    /// </summary>
    private async Task PublishLinksAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // The delay comes before the first pass, so nothing is published until one wait has
            // passed; its length depends on whether links were lit on the last pass.
            try { await Task.Delay(FloSyncLinks.NextDelay(_linksLit), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            try
            {
                var api = _api; var me = _myId;
                // Skipping with continue keeps the loop alive while the service is down, unhealthy
                // or has no own id yet; the next pass tries again after the usual delay.
                if (!_running || api is null || string.IsNullOrEmpty(me) || !SafeHealthy()) { continue; }
                if (!FloSyncSite.IsKnownRegistryFolder(_registryFolder)) { continue; } // not a registry folder
                var conns = await api.GetConnectionsAsync(ct).ConfigureAwait(false);
                var built = _linkRates.Build(conns, me, Environment.MachineName, _site.UserLabel, DateTime.UtcNow);
                var file = await WithCountsAsync(built, me, ct).ConfigureAwait(false);
                file = file with { Hold = OwnHoldMark() };

                // Which files are moving right now, and how much is left of that set, taken on the
                // same pass that writes the link file.
                await RefreshBusyAsync(api, ct).ConfigureAwait(false);
                var busy = _busy.Current(FolderNameOf, 10);
                file = file with { Getting = busy.Any ? busy.Files : null, GettingTotal = busy.Total };

                // Nothing is written when the file has not changed enough since the last write, so
                // an idle machine does not rewrite the same link file every pass.
                if (!FloSyncLinks.ShouldWrite(_linksWritten, file, _linksWrittenUtc, DateTime.UtcNow,
                        _linksLit)) { continue; }
                var linkWriteFailure = await FloSyncLinks.TryWriteAsync(() =>
                    FloSyncLinks.WriteOwnRouted(_site, file), ct).ConfigureAwait(false);
                if (linkWriteFailure is null)
                {
                    // The last written file and its time are updated only after a write succeeds,
                    // so a failed write is compared against the last good one and retried.
                    _linksWritten = file;
                    _linksWrittenUtc = DateTime.UtcNow;
                    if (_linkWrites.Succeeded() is { } back) { FloSyncLog.WriteInfo("[FloSync] " + back); }
                }
                else
                {
                    // Only a repeated trouble, not every pass, so the log itself keeps its room.
                    if (_linkWrites.Failed(linkWriteFailure.Message) is { } why) { FloSyncLog.WriteWarn("[FloSync] " + why); }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { LogOnce("link file could not be built: " + ex.Message); }
        }
    }

    /// <summary>
    /// Reads Syncthing's recent ItemFinished and DownloadProgress events into the busy-file tracker,
    /// waiting at most three seconds; a read that fails is skipped until the next pass.
    /// </summary>
    private async Task RefreshBusyAsync(SyncthingApiClient api, CancellationToken ct)
    {
        try
        {
            // A linked source, so either the three second limit or the caller's stop ends the
            // wait, and disposal happens on every path.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(3));
            var evs = await api.GetEventsWaitAsync("ItemFinished,DownloadProgress", 0, 0, BusyEventLimit,
                cts.Token).ConfigureAwait(false);
            _busy.Apply(evs?.OfType<JsonObject>(), true);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; } // our own stop
        catch { /* one missed survey; the next pass tries again */ }
    }

    /// <summary>Adds the latest per-peer file and byte counts to the link file and records whether any
    /// connected peer is exchanging more than system data.</summary>
    private Task<FloSyncLinkFile> WithCountsAsync(FloSyncLinkFile file, string me, CancellationToken ct)
    {
        var runner = LinkCounterNow();
        // Every peer online right now, whether or not it is exchanging bytes at this instant.
        var peerIds = file.Peers.Where(p => p.Connected).Select(p => p.PeerId).ToList();
        // A peer counts as exchanging only while connected and moving bytes in at least one
        // direction; a connected but quiet peer is in peerIds only.
        var exchangingIds = file.Peers
            .Where(p => p.Connected && (FloSyncLinks.IsActive(p.InBytesPerSec) || FloSyncLinks.IsActive(p.OutBytesPerSec)))
            .Select(p => p.PeerId).ToList();
        runner.Kick(peerIds, exchangingIds, me, file.UpdatedUtc, ct);
        if (runner.TakeError() is { } why) { LogOnce("link counts could not be read: " + why); }
        var systemOnly = runner.NothingToSend;
        // Lit only when some exchanging peer has more than system data to send, so links that only
        // carry system traffic do not shorten the publish delay.
        _linksLit = exchangingIds.Any(id => !systemOnly.Contains(id));
        var counts = runner.Latest;
        // Counts never read yet are stamped with the link file's own time.
        var countsUtc = runner.LatestUtc ?? file.UpdatedUtc;
        // Kept for the page even when empty, so it shows the same counts and time that went into
        // the link file.
        _ownCounts = counts; _ownCountsUtc = countsUtc;
        // With no counts yet the file goes out without them and without CountsUtc, rather than
        // with zeroes that would read as nothing left.
        if (counts.Count == 0) { return Task.FromResult(file); }
        var withCounts = file.Peers.Select(p =>
            counts.TryGetValue(p.PeerId, out var n)
                ? p with { OutFiles = n.Files, OutBytes = n.Bytes, BatchFiles = n.BatchFiles, BatchBytes = n.BatchBytes }
                : p).ToList();
        return Task.FromResult(file with { Peers = withCounts, CountsUtc = countsUtc });
    }

    /// <summary>
    /// Walks a folder for sync-conflict copies only when a walk is due, renames this machine's own
    /// copies, and records what is left for the page.
    /// </summary>
    private void HandleConflictCopies(FloSyncFolder entry, string folderPath, bool isStore,
        IReadOnlyList<FloSyncFolder> list)
    {
        if (!SafeHealthy() || !Directory.Exists(folderPath)) { return; }
        var now = DateTime.UtcNow;
        // A walk runs only when the last walk for this folder is old enough or none is recorded;
        // the time is set before walking, so a walk that throws still waits out the full interval.
        if (!FloSyncConflicts.WalkDue(
                _conflictWalkAt.TryGetValue(entry.Id, out var lastWalk) ? lastWalk : null,
                now, ConflictWalkEvery)) { return; }
        _conflictWalkAt[entry.Id] = now;
        var devices = DeviceListForNames();
        // A folder under the new rules leaves what its ignore patterns hide out of the walk.
        Func<string, bool>? oldIgnored = null;
        // If the filter cannot be built the walk goes on without it and sees every file, including
        // ignored ones.
        try { if (FloSyncCodeTree.NeedsNewRules(entry)) oldIgnored = TakeoverEngine.WalkFilterFor(entry, IgnorePatternsFor(entry).ToList()); }
        catch { oldIgnored = null; }
        var candidates = FloSyncConflicts.ConflictCandidates(folderPath, oldIgnored);
        var renamed = FloSyncConflicts.RenameOwnCopies(
            folderPath, candidates, _myId, devices, () => SafeHealthy(), now,
            FloSyncLog.WriteInfo);
        // Candidates are read again after renames, so the scan does not report copies under names
        // they no longer have.
        candidates = FloSyncConflicts.AfterRenames(folderPath, candidates, renamed);
        var copies = FloSyncConflicts.Scan(folderPath, candidates, devices, BusyEventLimit)
            .Select(FloSyncService.DisplayCopy).ToList();
        _conflictCopiesByFolder[entry.Id] = copies;
        // On a store, each conflict copy is kept on the wanted list so its bytes arrive.
        if (isStore && _onDemand?.Engine is { } engine)
        {
            foreach (var c in copies)
            {
                // One copy that fails to be added does not stop the rest from being added.
                try { engine.AddWanted(c.RelPath); } catch { /* a copy that can not be added is skipped */ }
            }
        }
    }

    /// <summary>Extra ignore patterns the current access round asks for on this folder; none without a round.</summary>
    private IReadOnlyList<string> ExtraIgnoreFor(FloSyncFolder entry)
    {
        var round = _round;
        return round is not null ? _access.ExtraIgnore(round, entry) : System.Array.Empty<string>();
    }

    /// <summary>
    /// Writes <c>.stignore</c> through the shared path guard, merging in <paramref name="patterns"/>
    /// (the usual set when null) and dropping <paramref name="remove"/>, and logs a failure.
    /// False when the folder may not be used or the file could not be written.
    /// </summary>
    private bool WriteStignoreFile(string folderPath, IReadOnlyList<FloSyncFolder> list,
        IEnumerable<string>? patterns = null, IReadOnlyList<string>? remove = null)
    {
        // The guard is checked before any read or write, so a folder that may not be used has its
        // .stignore left untouched.
        if (!FloSyncPathGuard.MayUseFolder(folderPath, SafeHealthy(), _site, list, _myId)) { return false; }
        var stignorePath = Path.Combine(folderPath, ".stignore");
        try
        {
            var want = (patterns ?? IgnorePatterns).ToList();
            var existing = StignoreWriter.Read(stignorePath) ?? "";
            // The file is rewritten only when a wanted pattern is missing or a pattern to remove
            // is still present; a pattern in both lists is kept, not removed.
            if (!(StignoreWriter.HasAll(existing, want) && !StignoreWriter.HasAny(existing, remove?.Where(r => !want.Contains(r)) ?? System.Array.Empty<string>())))
            {
                StignoreWriter.Write(folderPath, SyncthingConfigPlanner.MergeIgnoreLines(existing, want, remove), 4, null);
            }
            // Runs after every successful pass, so a folder whose earlier write failed logs its
            // recovery once it is readable again.
            var recovered = StignoreWriter.RecoveredLine(stignorePath, DateTime.UtcNow);
            if (recovered is not null) { FloSyncLog.WriteInfo(recovered); }
            return true;
        }
        catch (Exception ex)
        {
            var fail = StignoreWriter.FailureLine(stignorePath, ex, DateTime.UtcNow);
            if (fail is not null) { FloSyncLog.WriteWarn(fail); }
            return false;
        }
    }

    /// <summary>The cached reading, or null when it is older than <paramref name="maxAge"/>.</summary>
    public FloSyncSnapshot? FreshSnapshot(TimeSpan maxAge)
    {
        lock (_pollLock)
        {
            var age = DateTime.UtcNow - _lastSnapshotUtc;
            // A negative age means the clock went back since the reading; such a reading is not
            // handed out as fresh.
            return _lastSnapshot is not null && age >= TimeSpan.Zero && age <= maxAge
                ? _lastSnapshot : null;
        }
    }

    public async Task<FloSyncSnapshot> PollAsync(CancellationToken ct)
    {
        var snap = await GetSnapshotAsync(ct).ConfigureAwait(false);
        // The reading and its time are set together under the lock, so FreshSnapshot never pairs a
        // new reading with an old time.
        lock (_pollLock) { _lastSnapshot = snap; _lastSnapshotUtc = DateTime.UtcNow; }
        return snap;
    }

    private string? DiskWarningText()
    {
        try { return _diskWatch.Current()?.Text; }
        catch { return null; }
    }

    private bool DiskWarningEarlyNow()
    {
        try { return _diskWatch.Current()?.Early ?? false; }
        catch { return false; }
    }

    private string? FolderNameOf(string? folderId) =>
        folderId is null ? null : AllWanted().FirstOrDefault(f => f.Id == folderId)?.Name;

    private IReadOnlyList<string>? TickedOf(string folderId)
    {
        try { return _access.View?.World?.DevicesFor(folderId, null); }
        catch { return null; }
    }

    private FloSyncFolderView MakeFolderView(FloSyncFolder f, JsonObject? st)
    {
        _conflictCopiesByFolder.TryGetValue(f.Id, out var copies);
        var warning = WarningOf(f.Id);
        var state = DescribeFolder(st, out var percent);
        return new FloSyncFolderView(f.Id, f.Name, f.RelativePath, _site.FolderPathFor(f), state, percent,
            st?["needBytes"]?.GetValue<long>() ?? 0,
            st?["globalBytes"]?.GetValue<long>() ?? 0,
            st?["localFiles"]?.GetValue<long>() ?? 0,
            st?["globalFiles"]?.GetValue<long>() ?? 0,
            copies?.Count ?? 0, warning, _access.View?.DevicesOf.Invoke(f.Id),
            _inPlace?.InfoFor(f), f.ServerKeepsPlaceholdersOnly, _fetch?.ViewOf(f.Id),
            st?["needFiles"]?.GetValue<long>(), TickedOf(f.Id));
    }

    /// <summary>Every folder's marker warning, one per line, prefixed with the folder name when
    /// there is more than one folder; null when there is none.</summary>
    private string? MarkerWarningText(IReadOnlyList<FloSyncFolder> folders)
    {
        var lines = new List<string>();
        foreach (var f in folders)
        {
            var warning = WarningOf(f.Id);
            if (warning is not null) { lines.Add(folders.Count > 1 ? f.Name + ": " + warning : warning); }
        }
        // Null rather than an empty string when no folder has a warning, so the page can hide the
        // line.
        return lines.Count != 0 ? string.Join("\n", lines) : null;
    }

    /// <summary>The known devices (upper case ids) that have no folder yet.</summary>
    private IReadOnlyCollection<string> NoFoldersYetNow(IEnumerable<FloSyncDeviceView> devices)
    {
        try
        {
            var read = _access.View?.Read;
            var isServer = ServerPredicate();
            // Without a read view or a server predicate no device is reported, rather than every
            // device.
            if (read is null || isServer is null) { return System.Array.Empty<string>(); }
            return devices
                .Where(d => d.DeviceId.Length > 0 && AccessApply.NoFoldersYet(read, d.DeviceId, isServer))
                .Select(d => d.DeviceId.ToUpperInvariant())
                .ToHashSet(StringComparer.Ordinal);
        }
        catch { return System.Array.Empty<string>(); }
    }

    /// <summary>The holds files, read again at most every ten seconds or when the clock went back.</summary>
    private IReadOnlyDictionary<string, AccessHolds.HoldsFile>? HoldsCached(DateTime now)
    {
        try
        {
            // A clock that went back would otherwise keep the old reading until the new time
            // caught up, so that case forces a reread too.
            if (now - _holdsReadUtc >= TimeSpan.FromSeconds(10) || now < _holdsReadUtc)
            {
                // The time is moved only after a successful read, so a failing read is retried on
                // the next call while the last reading stays.
                _holdsCache = _access.HoldsFilesNow();
                _holdsReadUtc = now;
            }
        }
        catch { /* the last reading stays */ }
        return _holdsCache;
    }

    /// <summary>What each device is waiting on before letting go, with this machine's own entry taken
    /// from its live state rather than from the files.</summary>
    private IReadOnlyDictionary<string, IReadOnlyDictionary<string, AccessHolds.HoldWait>> LettingGoNow(DateTime now)
    {
        try
        {
            var all = new Dictionary<string, IReadOnlyDictionary<string, AccessHolds.HoldWait>>(
                AccessHolds.WaitingOf(HoldsCached(now)), StringComparer.Ordinal);
            if (!string.IsNullOrEmpty(_myId))
            {
                var me = FloSyncAccess.NormalizeDevice(_myId);
                var own = _access.OwnWaiting;
                // This machine's entry always comes from live state; with nothing waiting the file
                // entry is dropped, so a stale file cannot show a hold already released.
                if (own.Count > 0) { all[me] = new Dictionary<string, AccessHolds.HoldWait>(own, StringComparer.Ordinal); }
                else { all.Remove(me); }
            }
            return all;
        }
        catch { return new Dictionary<string, IReadOnlyDictionary<string, AccessHolds.HoldWait>>(); }
    }

    /// <summary>What each device is removing right now, with this machine's own entry taken from its
    /// live state and only while still fresh.</summary>
    private IReadOnlyDictionary<string, IReadOnlyList<AccessHolds.HoldRemoving>> RemovingNow(DateTime now)
    {
        try
        {
            var all = new Dictionary<string, IReadOnlyList<AccessHolds.HoldRemoving>>(
                AccessHolds.RemovingOf(HoldsCached(now), now), StringComparer.Ordinal);
            if (!string.IsNullOrEmpty(_myId))
            {
                var me = FloSyncAccess.NormalizeDevice(_myId);
                // Only fresh removals count, matching how entries from the files are filtered by
                // the same time.
                var own = _access.OwnRemoving.Where(r => r.IsFresh(now)).ToList();
                if (own.Count > 0) { all[me] = own; }
                else { all.Remove(me); }
            }
            return all;
        }
        catch { return new Dictionary<string, IReadOnlyList<AccessHolds.HoldRemoving>>(); }
    }
}
