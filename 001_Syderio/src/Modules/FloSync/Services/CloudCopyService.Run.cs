using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Syderio.Modules.FloSync.Services;

// Syncs the FloDrive folder with ONE cloud provider through rclone bisync. Every
// connected computer keeps a member file in the company folder; only the computer the
// allocation (or the fallback election) picks runs the copy.
public sealed class CloudCopyService : IDisposable, ICloudDeleter
{
    /// <summary>
    /// A delete everywhere that could not get the run gate holds new runs for at most this long;
    /// after that DeleteWaiting reads false again and runs resume even if the delete never came
    /// back.
    /// </summary>
    public static readonly TimeSpan DeleteWaitLimit = TimeSpan.FromHours(3);
    public bool DeleteWaiting
    {
        get
        {
            // Zero means no delete is waiting; the ticks are set with a compare-exchange so the
            // first waiting time is kept when the delete is asked again.
            var ticks = Interlocked.Read(ref _deleteWaitingSinceTicks);
            return ticks != 0 && DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc) < DeleteWaitLimit;
        }
    }
    /// <summary>
    /// The run clock: a test can set it through the options, otherwise UTC now. Run timing and
    /// folder schedules use it, while file stamps use the real UTC time.
    /// </summary>
    DateTime NowUtc => _opt.Clock?.Invoke() ?? DateTime.UtcNow;
    public bool SyncingNow => _syncing;

    // The store of device key pairs: the one a test set, otherwise the site's own.
    DeviceKeyStore Keys => _keysOverride ?? DeviceKeyStore.ForSite(_site);

    public CloudProvider Provider => _provider;

    // The folder the sign-ins of this computer are kept in.
    public string TokenFolder => _tokens.Folder;

    readonly FloSyncSite _site;
    readonly CloudProvider _provider;
    readonly Func<bool> _healthy;
    readonly Func<CancellationToken, Task<bool>> _folderIdle;

    readonly CloudCopyOptions _opt;
    readonly CloudTokenStore _tokens;
    bool _hasToken;
    readonly string _cloudFolder;       // the company's cloud status folder
    readonly string _memberFolder;      // company cloud status\<provider key>
    readonly string _rcloneExe;
    readonly string _machine;
    readonly string _user;
    readonly string _workdir;
    readonly string? _versionsOverride;
    long _deleteWaitingSinceTicks;
    string _cloudRoot;                  // the root folder in the cloud: FloDrive unless set otherwise
    KillOnCloseJob? _job;
    Task? _loop;
    readonly CancellationTokenSource _cts = new();
    readonly SemaphoreSlim _runGate = new(1, 1);
    readonly object _lock = new();
    volatile bool _lastRunRefused;
    DateTime? _waitingSinceUtc;
    string? _lastWaitingLogged;

    // All member files of this provider in the company folder, the runner election picks
    // one of them, and the legacy single-PC status is still read as an alias after update.
    List<CloudMember> _members = new();
    CloudMember? _own;                  // this PC's member file
    CloudStatus? _legacy;               // the old single-PC status, for the migration
    DateTime _lastAttemptUtc = DateTime.MinValue;
    DateTime _lastRefreshUtc = DateTime.MinValue;
    DateTime _accountVerifiedUtc = DateTime.MinValue;
    string? _lastLogged;
    volatile bool _connecting;
    CancellationTokenSource? _connectCts;
    volatile bool _syncing;
    bool? _lastElected;                 // to log the choice only when it changes
    bool _lastRunnerPausedLogged;       // to log the runner-pause override only when it starts

    // The device key store a test sets; null uses the site's own.
    readonly DeviceKeyStore? _keysOverride;

    // Cloud-wide runner allocation (the owner sets it). null = unallocated,
    // fall back to the demand election when more than one PC shares the cloud.
    CloudAllocation? _alloc;
    HandoverStatus? _runnerStatus;
    bool _handoverPending;
    CloudBandwidthLimit _limit = CloudBandwidthLimit.None;
    DateTime _lastHandoverCheckUtc = DateTime.MinValue;
    int _removeStreak;                  // consecutive "other PC is runner" checks before removal
    string? _lastFailureKey;            // handover failure already reported for this handover+error
    DateTime _lastProgressWriteUtc = DateTime.MinValue;

    // Conflict copies not renamed yet, per folder id, and the folders that already ran
    // after the cloud root was moved.
    readonly Dictionary<string, HashSet<string>> _pendingConflicts = new(StringComparer.Ordinal);
    readonly HashSet<string> _movedDone = new(StringComparer.Ordinal);
    volatile bool _movedRoot;
    readonly Dictionary<string, FolderRunState> _folderStates = new(StringComparer.Ordinal);
    string? _lastNoRunText;
    volatile bool _electedNow;
    string? _pendingNas;
    DateTime _lastFetchIssueUtc = DateTime.MinValue;
    readonly HashSet<string> _fetchKeyChangeLogged = new(StringComparer.Ordinal);

    // Live progress of the run in progress, written into the member status file so the
    // other computers of the company can show it.
    CloudRunProgress? _progress;
    volatile CloudRunFolder? _currentFolder;
    int _progressWriting;               // at most one progress write is in flight
    volatile bool _acceptProgress;      // progress writes are stopped once the run's result is written
    DateTime _lastRunningWriteUtc = DateTime.MinValue;

    // Writes of the member file and the result write of a run are serialized: the
    // progress write runs in the background, and two writes on the same file would race.
    readonly object _memberWriteLock = new();

    // One line in the log when the writes start failing and one when they work again.
    readonly CloudMemberWriteReporter _memberWrites = new();

    // The state of one folder of the company run, by folder id: its last result and
    // text, when it ran, whether it is still syncing or waits for the folder gate, and
    // when it is next due.
    sealed class FolderRunState
    {
        public CloudSyncResult? Result;
        public DateTime? RanUtc;
        public bool StillSyncing;
        public bool GateWaited;
        public DateTime? WaitingSinceUtc;
        public DateTime? StillSyncingSinceUtc;
        public bool StuckLogged;
        public string? LastWaitingLogged;
        public string? LastLogged;

        // A folder that is still syncing or whose last run was refused is retried soon.
        public bool RetrySoon => StillSyncing || (Result is { Ok: false, Refused: true });
        public DateTime NextDueUtc = DateTime.MinValue;
        public string Text = "";
    }

    /// <summary>
    /// The folder idle check and the health check are called on every tick, so both should return
    /// quickly; a throw from either reads as not idle or not healthy.
    /// </summary>
    public CloudCopyService(FloSyncSite site, CloudProvider provider, Func<bool> healthy,
        Func<CancellationToken, Task<bool>> folderIdle, CloudCopyOptions? options = null)
    {
        _site = site;
        _provider = provider;
        _healthy = healthy;
        _folderIdle = folderIdle;
        _opt = options ?? new CloudCopyOptions();
        _rcloneExe = _opt.RcloneExe ?? site.RcloneExePath ?? "";
        // The sign-ins live in a "cloud" folder beside the site's home folder unless the
        // options name one.
        var tokenFolder = _opt.TokenFolder;
        if (tokenFolder == null)
        {
            // The trailing backslash is trimmed first so that the parent of the home folder is
            // returned rather than the home folder itself.
            var parent = Path.GetDirectoryName(site.HomeFolder.TrimEnd('\\'));
            tokenFolder = parent == null
                ? CloudTokenStore.DefaultFolder
                : Path.Combine(parent, "cloud");
        }
        // Server sites and machine-mode sites get a machine-wide token store; other sites get a
        // per-user one, as the second argument selects.
        _tokens = new CloudTokenStore(tokenFolder,
            site.Kind == FloSyncSiteKind.Server || site.MachineMode);
        _keysOverride = _opt.Keys;
        _cloudFolder = _opt.StatusFolder ?? CloudMemberStore.CloudFolderFor(site);
        // Each provider writes its own member files; without a status folder there are none.
        _memberFolder = _cloudFolder == null
            ? null
            : CloudMemberStore.FolderIn(_cloudFolder, provider);
        _machine = _opt.MachineName ?? Environment.MachineName;
        _user = _opt.UserName ?? site.UserLabel;
        _cloudRoot = _opt.CloudRoot ?? "FloDrive";
        // One working folder per provider: the bisync listings and backups must never be
        // shared between two clouds.
        _workdir = Path.Combine(tokenFolder, "bisync-" + CloudProviderInfo.Key(provider));
        _versionsOverride = _opt.VersionsFolder;
    }

    public bool Installed
        => !string.IsNullOrEmpty(_rcloneExe) && File.Exists(_rcloneExe);

    public string VersionsRootFor(string syncedFolder)
        => _versionsOverride ?? CloudVersions.DefaultRoot(syncedFolder, _provider);

    public bool ConnectedHere
    {
        get
        {
            Refresh();
            lock (_lock) return _hasToken;
        }
    }

    public void Start()
    {
        // A second call does nothing, even after Dispose, because the loop task is never reset.
        if (_loop != null) return;              // one runner per service
        // Without rclone a tick could only log an error on every interval, so the loop
        // waits until the next start.
        if (!Installed) return;
        _loop = Task.Run(() => LoopAsync(_cts.Token));
    }

    // Whether the background loop of this provider is running.
    public bool Running => _loop != null;

    async Task LoopAsync(CancellationToken ct)
    {
        try
        {
            // The first tick waits 30 seconds so that the peers and the site can finish starting;
            // a cancel during the wait ends the loop without a tick.
            await Task.Delay(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await TickAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                LogOnce("cloud sync error: " + ex.Message);
            }
            try
            {
                await Task.Delay(_opt.CheckEvery, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
        }
    }

    // Keeps THIS PC's member file alive when this provider has a token here, and runs the
    // copy only on the PC the allocation (or the fallback election) picked.
    public async Task TickAsync(CancellationToken ct)
    {
        if (!Installed) return;
        Refresh(true);
        bool has;
        CloudMember? own;
        lock (_lock)
        {
            has = _hasToken;
            own = _own;
        }
        // The five-second slack keeps the check from slipping a whole tick when the timer fires a
        // little early. For example, with a one-minute check interval and ticks about 60 seconds
        // apart, a tick 59.9 seconds after the last check still qualifies.
        bool checkHandover = DateTime.UtcNow - _lastHandoverCheckUtc
                             >= _opt.HandoverCheckEvery - TimeSpan.FromSeconds(5);
        CloudPeerInfo? peerInfo = null;
        if (has || checkHandover)
        {
            // The peers are asked only when this PC has a token or a handover check is due.
            peerInfo = await SafePeersAsync(ct).ConfigureAwait(false);
        }
        // The handover is checked first so a token it brings counts in this same tick;
        // EnforceAllocation then sees the new handover marker.
        if (checkHandover && peerInfo != null)
        {
            _lastHandoverCheckUtc = DateTime.UtcNow;
            PickUpHandover(peerInfo.MyDeviceId);
            Refresh(true);
        }
        // EnforceAllocation runs before the token is read again so a sign-in it removes already
        // stops this tick.
        EnforceAllocation(peerInfo?.MyDeviceId);
        lock (_lock)
        {
            has = _hasToken;
            own = _own;
        }
        // Without a token this PC takes no part: its member file is removed so the election no
        // longer counts it, and the old single-PC status is left for the migration to settle.
        if (!has)
        {
            if (_memberFolder != null && own != null)
                CloudMemberStore.Delete(_memberFolder, _machine, _user);
            ApplyMigration(null);
            Refresh(true);
            _electedNow = false;
            return;
        }
        if (peerInfo != null)
            MaintainMember(peerInfo.MyDeviceId);    // also claims an unclaimed legacy member file
        if (peerInfo != null)
            IssueFetchSignIns(peerInfo.MyDeviceId);

        bool healthy = SafeHealthy();
        List<CloudMember> members;
        CloudMember? ownNow;
        CloudAllocation? alloc;
        lock (_lock)
        {
            members = _members.ToList();
            ownNow = _own;
            alloc = _alloc;
        }
        // "Pause this PC" is read only to choose who runs the copy: a paused PC is not
        // the one to run it.
        bool ownPaused = false;
        // A throw from either pause callback counts as not paused, so a broken callback never
        // takes a PC out of the election.
        try { ownPaused = _opt.PausedHere?.Invoke() == true; } catch { /* ignore */ }
        IReadOnlySet<string>? pausedPeers = null;
        try { pausedPeers = _opt.PausedPeers?.Invoke(); } catch { /* ignore */ }
        bool runnerPaused = CloudRunnerPolicy.RunnerPaused(alloc, pausedPeers);
        // With an allocation the copy runs on exactly the named runner. Without one, or
        // while the named runner is paused, the demand election picks one connected PC.
        bool demandRunner = (alloc == null || runnerPaused)
            && peerInfo != null && ownNow != null
            && CloudBridgeElection.ShouldRunHere(ownNow with { DeviceId = peerInfo.MyDeviceId },
                                                 members,
                                                 CloudBridgeElection.Runnable(peerInfo.ConnectedDeviceIds, pausedPeers),
                                                 DateTime.UtcNow);
        // Without peer information this PC is never elected, so a peer outage stops the copy here
        // instead of letting two PCs run it.
        bool elected = peerInfo != null && ownNow != null
                       && CloudRunnerPolicy.ShouldRunHere(alloc, peerInfo.MyDeviceId, demandRunner, runnerPaused);
        if (runnerPaused && elected && !_lastRunnerPausedLogged)
        {
            _lastRunnerPausedLogged = true;
            FloSyncLog.WriteInfo("[FloSync] cloud sync ("
                                 + CloudProviderInfo.DisplayName(_provider)
                                 + "): the chosen computer is paused, this computer runs it until the pause ends.");
        }
        if (!runnerPaused) _lastRunnerPausedLogged = false;
        // The own pause is checked after the election, so a paused allocated runner stays chosen
        // and no other PC takes over; this PC only skips its own run.
        if (elected && ownPaused)
        {
            elected = false;
            LogOnce("cloud sync (" + CloudProviderInfo.DisplayName(_provider) + ") waits: syncing is paused on this computer.");
        }
        // The still-syncing clocks restart during a pause so that the paused time is not reported
        // as a stuck folder.
        if (ownPaused) ResetStillSyncingClocks();

        // _electedNow keeps its last value while the peers cannot be read, so a delete everywhere
        // is not sent to another PC during a short peer outage.
        if (peerInfo != null) _electedNow = elected;
        if (_lastElected != elected)
        {
            _lastElected = elected;
            if (peerInfo != null)
                FloSyncLog.WriteInfo("[FloSync] cloud sync (" + CloudProviderInfo.DisplayName(_provider) + "): "
                    + (alloc != null
                        ? (elected ? "this computer was chosen to do the syncing" : "another computer was chosen to do the syncing")
                        : (elected ? "this PC runs it for its group" : "another connected PC runs it")));
        }

        // The elected PC must keep every file locally (no files on demand) before it runs.
        bool keeps = true;
        if (elected)
        {
            var onDemand = _opt.OnDemand?.Invoke();
            if (onDemand != null && !onDemand.KeepsEverything)
            {
                keeps = false;
                LogOnce("cloud sync (" + CloudProviderInfo.DisplayName(_provider)
                        + ") waits: this PC does not keep every file yet (files on demand).");
            }
        }
        bool idle = false;
        if (elected && healthy && keeps)
        {
            try { idle = await _folderIdle.Invoke(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { idle = false; }
        }
        // A PC that does not keep every file never runs a sync, and it does not mark its folders
        // as still syncing either.
        if (!keeps) return;
        // Folders that are not idle are recorded as still syncing, so a folder that stays busy
        // past the grace time ends up in the member file as an error.
        if (elected && healthy && !idle && !_syncing)
            await NoteNothingSettledAsync(ct).ConfigureAwait(false);
        // After a refused run the next try comes at the retry interval instead of the full
        // interval.
        TimeSpan effectiveInterval = CloudRefusals.NextInterval(_lastRunRefused, _opt.Interval, _opt.RefusalRetry);
        if (CloudCopyGuards.RunIsDue(elected, healthy, idle, _syncing,
                                     _lastAttemptUtc, NowUtc, effectiveInterval))
            await RunNowAsync(ct, onlyDue: true).ConfigureAwait(false);
    }

    // Owner handover: picks up the encrypted handover file waiting for this device and,
    // when the allocation names it, takes over the provider's sign-in.
    void PickUpHandover(string myDeviceId)
    {
        if (_memberFolder == null) return;
        try
        {
            string? envelopeJson = CloudHandoverStore.Read(_memberFolder, myDeviceId);
            if (envelopeJson == null) return;

            // The public meta part is readable without the private key: check it is for this
            // provider before trying to open it.
            var meta = CloudHandoverEnvelope.ParseMeta(envelopeJson);
            // A file that cannot be parsed has no handover id, so it is reported under "unknown"
            // and stays in place.
            if (meta == null)
            {
                ReportHandoverFailure(myDeviceId, "unknown", "the handover file is not readable");
                return;
            }
            if (meta.Provider != _provider)
                return;            // a handover for another provider; that provider's copy checks it
            // The handover marker shows that this exact handover was saved before; deleting the
            // file again keeps a failed earlier delete from making it count twice.
            if (_tokens.HasToken(_provider) && string.Equals(_tokens.LoadHandoverId(_provider),
                                                             meta.HandoverId, StringComparison.Ordinal))
            {
                // Already accepted this exact handover: just make sure it gets removed.
                CloudHandoverStore.Delete(_memberFolder, myDeviceId);
                return;
            }
            CloudAllocation? alloc;
            lock (_lock) alloc = _alloc;
            string? localId = CloudCompanyMarker.ReadLocalId(_memberFolder);
            // The handover is opened only when the allocation names this device and this handover
            // id, and the company marker is already here; otherwise it waits quietly and stays in
            // place for a later tick.
            if (!CloudRunnerPolicy.MayAccept(alloc, myDeviceId, meta.HandoverId) || localId == null)
            {
                // No allocation names it, or the company marker is not here yet: wait.
                LogOnce("cloud handover (" + CloudProviderInfo.DisplayName(_provider)
                        + ") is waiting for the company file to arrive");
                return;
            }

            var opened = CloudHandoverEnvelope.Open(envelopeJson, Keys, myDeviceId);
            if (!opened.Ok || opened.Payload == null)
            {
                ReportHandoverFailure(myDeviceId, meta.HandoverId, opened.Error ?? "unknown problem");
                return;
            }
            var payload = opened.Payload;
            // A payload with no company id skips this check; one with a company id must match the
            // local company marker, ignoring case.
            if (payload.CompanyId != null
                && !string.Equals(localId, payload.CompanyId, StringComparison.OrdinalIgnoreCase))
            {
                ReportHandoverFailure(myDeviceId, meta.HandoverId,
                                      "the handover belongs to a different company cloud");
                return;
            }
            if (_provider == CloudProvider.OneDrive && payload.Drive == null)
            {
                ReportHandoverFailure(myDeviceId, meta.HandoverId,
                                      "the OneDrive details are missing from the handover");
                return;
            }
            if (CloudProviderInfo.IsNetworkStorage(_provider)
                && NasCredential.Parse(payload.Token) == null)
            {
                ReportHandoverFailure(myDeviceId, meta.HandoverId,
                                      "the network storage details are missing from the handover");
                return;
            }
            // The sync state is prepared for the new sign-in before the token is replaced.
            if (!BeforeSignInReplaced())
            {
                ReportHandoverFailure(myDeviceId, meta.HandoverId,
                                      "the sync state on this computer could not be prepared");
                return;
            }
            // Save order: token, drive, then handover marker. A crash between these steps leaves
            // no marker, so the same handover is tried again on the next check.
            _tokens.SaveToken(_provider, payload.Token);
            if (payload.Drive != null)
                _tokens.SaveDrive(_provider, payload.Drive);
            _tokens.SaveHandoverMarker(_provider, meta.HandoverId);
            // With the run gate held by a sync this skips, and the sync itself picks up the key
            // change.
            TryResetForKey(payload.Token);
            _accountVerifiedUtc = DateTime.MinValue;            // re-check the account on the next run
            _lastAttemptUtc = DateTime.MinValue;                // run soon

            WriteHandoverStatus(myDeviceId, meta.HandoverId, "accepted", reason: null);
            // The file is deleted only after the "accepted" status is written, so the owner sees
            // the acceptance even if the delete fails.
            CloudHandoverStore.Delete(_memberFolder, myDeviceId);

            lock (_lock) _hasToken = true;
            _lastFailureKey = null;
            FloSyncLog.WriteInfo("[FloSync] cloud handover accepted ("
                + CloudProviderInfo.DisplayName(_provider) + ") from "
                + (string.IsNullOrWhiteSpace(meta.FromName) ? "the owner" : meta.FromName)
                + ". This computer now does the syncing.");
        }
        catch (Exception ex)
        {
            // Logged once; the handover file stays in place for the next try.
            LogOnce("cloud handover check failed: " + ex.Message);
        }
    }

    void ReportHandoverFailure(string myDeviceId, string handoverId, string reason)
    {
        // The key joins the handover id and the reason, so a new handover or a different reason is
        // reported again.
        string key = handoverId + "|" + reason;
        if (key == _lastFailureKey) return;
        _lastFailureKey = key;
        // Reported once per handover and reason; the handover file stays in place.
        WriteHandoverStatus(myDeviceId, handoverId, "failed", reason);
        FloSyncLog.WriteWarn("[FloSync] cloud handover (" + CloudProviderInfo.DisplayName(_provider)
                             + ") could not be accepted: " + reason + ". The handover file was left in place.");
    }

    void WriteHandoverStatus(string myDeviceId, string handoverId, string state, string? reason)
    {
        if (_memberFolder == null) return;
        try
        {
            string name = _opt.DeviceName?.Invoke(myDeviceId) ?? _machine;
            CloudHandoverStatusStore.Write(_memberFolder,
                new HandoverStatus(_provider, myDeviceId, name, handoverId,
                                   state, reason, DateTime.UtcNow));
        }
        catch (Exception ex)
        {
            LogOnce("could not write the handover status: " + ex.Message);
        }
    }

    // Removes this PC's sign-in once the allocation moved the copy to another computer,
    // or the owner unlinked the cloud.
    void EnforceAllocation(string? myDeviceId)
    {
        if (_memberFolder == null) return;
        CloudAllocation? alloc;
        HandoverStatus? runnerStatus;
        bool has;
        lock (_lock)
        {
            alloc = _alloc;
            runnerStatus = _runnerStatus;
            has = _hasToken;
        }
        // With an allocation but without this PC's DeviceId nothing can be decided: the
        // token is kept, as it is while FloSync is not healthy.
        TokenAction decision = (alloc == null || !string.IsNullOrEmpty(myDeviceId)) && SafeHealthy()
            ? CloudRunnerPolicy.TokenDecision(alloc, has, _tokens.LoadHandoverMarker(_provider),
                                              CloudAllocationStore.ReadUnlinkNote(_memberFolder), myDeviceId,
                                              runnerStatus)
            : TokenAction.Keep;
        // A sync in progress, or any other decision, resets the streak; a sign-in is never removed
        // in the middle of a run.
        if (decision != TokenAction.Remove || _syncing)
        {
            _removeStreak = 0;
            return;
        }
        // The removal must be seen on more than one check in a row.
        if (++_removeStreak < Math.Max(1, _opt.RemoveAfterChecks)) return;
        _removeStreak = 0;
        try
        {
            // The token is deleted before the member file, so a failure in between leaves a member
            // without a token, and the next tick deletes that member file.
            _tokens.Delete(_provider);
            CloudMemberStore.Delete(_memberFolder, _machine, _user);
            lock (_lock) _hasToken = false;
            ApplyMigration(null);
            // Clearing the last choice makes the next election log its outcome again.
            _lastElected = null;
            _electedNow = false;
            FloSyncLog.WriteInfo(alloc != null
                ? $"[FloSync] cloud ({CloudProviderInfo.DisplayName(_provider)}) is now synced by {DisplayRunnerName(alloc)}. This computer's sign-in was removed."
                : "[FloSync] cloud (" + CloudProviderInfo.DisplayName(_provider)
                  + ") was unlinked by the owner. This computer's sign-in was removed.");
            Refresh(true);
        }
        catch (Exception ex)
        {
            LogOnce("could not remove the sign-in: " + ex.Message);
        }
    }

    string DisplayRunnerName(CloudAllocation alloc)
        => _opt.DeviceName?.Invoke(alloc.RunnerDeviceId) is { Length: > 0 } name ? name : alloc.RunnerName;

    bool SafeHealthy()
    {
        // A health check that throws counts as unhealthy.
        try { return _healthy(); } catch { return false; }
    }

    /// <summary>
    /// null means no peer information: either no peer source is set or it failed. A cancel of the
    /// caller's token still goes through.
    /// </summary>
    async Task<CloudPeerInfo?> SafePeersAsync(CancellationToken ct)
    {
        if (_opt.Peers == null) return null;
        try
        {
            return await _opt.Peers(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    // Reads the token, the member files, the allocation and the speed limit again, at
    // most every 20 seconds unless forced.
    void Refresh(bool force = false)
    {
        lock (_lock)
        {
            // Reads without force are kept at most every 20 seconds, because each read touches
            // several files in the shared company folder.
            if (!force && DateTime.UtcNow - _lastRefreshUtc < TimeSpan.FromSeconds(20)) return;
            _lastRefreshUtc = DateTime.UtcNow;
            _hasToken = _tokens.HasToken(_provider);
            var members = _memberFolder == null
                ? new List<CloudMember>()
                : CloudMemberStore.ReadAll(_memberFolder, _provider);
            _legacy = _cloudFolder == null ? null : CloudStatusStore.Read(_cloudFolder, _provider);
            // The old single-PC status counts as a member of another PC until that PC
            // writes its own member file.
            if (_legacy != null && !members.Any(m => m.IsSame(_legacy.UploaderMachine, _legacy.UploaderUser)))
            {
                if (!string.Equals(_legacy.UploaderMachine, _machine, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(_legacy.UploaderUser, _user, StringComparison.OrdinalIgnoreCase))
                    members.Add(CloudMemberStore.LegacyAsMember(_legacy));
            }
            _members = members;
            // The legacy alias is never this PC's own member, even when it has the same machine
            // and user.
            _own = members.FirstOrDefault(m => !m.IsLegacy && m.IsSame(_machine, _user));
            _alloc = _memberFolder == null ? null : CloudAllocationStore.Read(_memberFolder);
            // The speed limit is read even when the member folder is null; what the store returns
            // in that case comes from the store.
            _limit = CloudBandwidthStore.Read(_memberFolder);
            _runnerStatus = _alloc == null || _memberFolder == null
                ? null
                : CloudHandoverStatusStore.Read(_memberFolder, _alloc.RunnerDeviceId);
            _handoverPending = _alloc != null && _memberFolder != null
                               && CloudHandoverStore.Exists(_memberFolder, _alloc.RunnerDeviceId);
        }
    }

    // Writes this PC's member file when it is missing, names another device or is due
    // for its refresh.
    void MaintainMember(string deviceId)
    {
        if (_memberFolder == null) return;
        try
        {
            ApplyMigration(deviceId);
            Refresh(true);
            CloudMember? own;
            lock (_lock) own = _own;
            DateTime now = DateTime.UtcNow;
            if (own == null)
            {
                // A first member file has the connected and updated times set to now and no run
                // data.
                if (!TryWriteMember(new CloudMember(_provider, deviceId, _machine, _user, now, now,
                                                    null, "", 0, 0, null, null, null, null)))
                    return;
            }
            else if (!string.Equals(own.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase)
                     || now - own.UpdatedUtc >= CloudMemberStore.RefreshEvery)
            {
                if (!TryWriteMember(own with { DeviceId = deviceId, UpdatedUtc = now }))
                    return;
            }
            Refresh(true);
        }
        catch (Exception ex)
        {
            LogOnce("could not write the cloud member file: " + ex.Message);
        }
    }

    // Moves this PC from the old single-PC status to its own member file.
    void ApplyMigration(string? deviceId)
    {
        if (_memberFolder == null || _cloudFolder == null) return;
        CloudStatus? legacy;
        bool has;
        bool ownExists;
        lock (_lock)
        {
            legacy = _legacy;
            has = _hasToken;
            ownExists = _own != null;
        }
        // The migration plan decides from the legacy status, the token and whether this PC already
        // has its own member; with a null device id it can only delete the legacy status.
        var plan = CloudMigration.Decide(legacy, has, _machine, _user, deviceId, ownExists, DateTime.UtcNow);
        try
        {
            // The member file is written before the legacy status is deleted, so this PC is never
            // missing from both.
            if (plan.WriteMember != null)
                CloudMemberStore.Write(_memberFolder, plan.WriteMember);
            if (plan.DeleteLegacy)
                CloudStatusStore.Delete(_cloudFolder, _provider);
            if (plan.WriteMember != null || plan.DeleteLegacy)
                FloSyncLog.WriteInfo("[FloSync] cloud (" + CloudProviderInfo.DisplayName(_provider)
                                     + "): moved this PC from the old single-PC status to the shared cloud.");
        }
        catch (Exception ex)
        {
            LogOnce("cloud migration failed: " + ex.Message);
        }
    }

    public CloudCopySnapshot Snapshot()
    {
        bool installed = Installed;
        // Without rclone the snapshot shows the cached state and does not read the files again.
        if (installed) Refresh();
        List<CloudMember> members;
        CloudMember? own;
        bool has;
        CloudAllocation? alloc;
        HandoverStatus? runnerStatus;
        bool pending;
        CloudRunProgress? progress;
        CloudBandwidthLimit limit;
        lock (_lock)
        {
            members = _members.ToList();
            own = _own;
            has = _hasToken;
            alloc = _alloc;
            runnerStatus = _runnerStatus;
            pending = _handoverPending;
            progress = _progress;
            limit = _limit;
        }
        var allocView = alloc == null
            ? null
            : new CloudAllocationView(alloc, DisplayRunnerName(alloc), runnerStatus, pending);
        var snapshot = CloudCopyText.Build(_provider, installed, has, own, members, _machine, _syncing,
                                           _connecting, DateTime.UtcNow, allocView, progress, _currentFolder);
        // The speed limit is added to the snapshot only when it actually limits something.
        return limit.IsLimited ? snapshot with { SpeedLimit = limit } : snapshot;
    }

    // Signs this PC in with the provider on its own (not for network storage).
    public async Task<CloudConnectResult> ConnectAsync(CancellationToken ct = default)
    {
        if (!Installed) return new CloudConnectResult(false, "Cloud link not installed on this PC");
        if (CloudProviderInfo.IsNetworkStorage(_provider))
            return new CloudConnectResult(false, "A network storage is connected by the owner (company storage), not by one PC.");
        // _connecting is checked and then set later without a lock, so two calls at nearly the
        // same time can both get past this check.
        if (_connecting) return new CloudConnectResult(false, "Sign-in is already open.");
        if (_memberFolder == null)
            return new CloudConnectResult(false, "The company folder for the cloud status is not available.");
        Refresh(true);
        if (_hasToken) return new CloudConnectResult(true, "Already connected on this PC.");
        if (!SafeHealthy()) return new CloudConnectResult(false, FloSyncDriveText.NotHealthyConnection);
        var peers = await SafePeersAsync(ct).ConfigureAwait(false);
        if (peers == null)
            return new CloudConnectResult(false, "FloSync is still starting on this PC. Try again in a minute.");
        _connecting = true;
        // The sign-in can be cancelled by the caller, by CancelConnect, or by the service being
        // disposed.
        _connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        try
        {
            string? token = await AuthorizeAsync(_connectCts.Token).ConfigureAwait(false);
            if (token == null) return new CloudConnectResult(false, "Sign-in was not completed.");
            CloudDriveInfo? drive = null;
            if (_provider == CloudProvider.OneDrive)
            {
                drive = await FetchDriveAsync(token, _connectCts.Token).ConfigureAwait(false);
                if (drive == null)
                    return new CloudConnectResult(false, "Could not read the OneDrive details after sign-in.");
            }
            // For Google Drive a changed sign-in key with an email that cannot be read or a
            // different account is refused here, before anything is saved.
            var key = await CheckKeyAsync(token, _connectCts.Token).ConfigureAwait(false);
            if (key.Refusal != null) return new CloudConnectResult(false, key.Refusal);
            IReadOnlyDictionary<string, string> env;
            try
            {
                env = RcloneCommands.BuildEnvironment(_provider, token, drive, _tokens.RunConfigPath(_provider));
            }
            catch (Exception ex)
            {
                return new CloudConnectResult(false, "Could not connect: " + ex.Message);
            }
            string? localId = CloudCompanyMarker.ReadLocalId(_memberFolder);
            CloudAccountResult acct;
            try
            {
                acct = await CheckAccountAsync(env, localId, key.Changed, _connectCts.Token).ConfigureAwait(false);
            }
            finally
            {
                // The account check can refresh the token into the run config; that refreshed
                // token is used from here on instead of the one from the sign-in.
                token = _tokens.TakeRunConfigToken(_provider, token) ?? token;
            }
            if (acct.Outcome == CloudAccountOutcome.Mismatch)
            {
                Refresh(true);
                string? other;
                lock (_lock) other = OtherMachine();
                FloSyncLog.WriteWarn("[FloSync] cloud (" + CloudProviderInfo.DisplayName(_provider) + ") refused: different account.");
                return new CloudConnectResult(false, CloudCompanyMarker.MismatchMessage(_provider, other));
            }
            if (!acct.Allowed || acct.CompanyId == null)
                return new CloudConnectResult(false, "Could not check the " + CloudCompanyMarker.AccountWord(_provider)
                                                     + " account: " + (acct.Error ?? "unknown problem"));
            // Nothing is saved unless the key of the current listings could be recorded first.
            if (!BeforeSignInReplaced())
                return new CloudConnectResult(false,
                    "Could not connect: the sync state on this computer could not be prepared. Nothing was changed.");
            _tokens.SaveToken(_provider, token);
            if (drive != null)
                _tokens.SaveDrive(_provider, drive);
            // The company marker is written only when its id differs, ignoring case.
            if (!string.Equals(localId, acct.CompanyId, StringComparison.OrdinalIgnoreCase))
                CloudCompanyMarker.WriteLocalId(_memberFolder, _provider, acct.CompanyId, _machine);
            RecordKey(key, acct);
            // Resetting the listings after a key change happens here only if no run holds the
            // gate; otherwise the next run does it.
            TryResetForKey(token);
            _accountVerifiedUtc = DateTime.UtcNow;
            DateTime now = DateTime.UtcNow;
            // The member file is written directly, not through TryWriteMember, so a failure throws
            // and is reported as a failed connect even though the token is already saved.
            CloudMemberStore.Write(_memberFolder, new CloudMember(_provider, peers.MyDeviceId, _machine, _user,
                                                                 now, now, null, "", 0, 0, null, null, null, null));
            Refresh(true);
            ApplyMigration(peers.MyDeviceId);
            // The next tick runs at once instead of waiting for the interval.
            _lastAttemptUtc = DateTime.MinValue;
            FloSyncLog.WriteInfo("[FloSync] cloud connected: " + CloudProviderInfo.DisplayName(_provider));
            return new CloudConnectResult(true, WithKeyText(acct, "Connected."));
        }
        catch (OperationCanceledException)
        {
            return new CloudConnectResult(false, "Sign-in was cancelled or timed out.");
        }
        catch (Exception ex)
        {
            FloSyncLog.WriteWarn("[FloSync] cloud connect failed: " + ex.Message);
            return new CloudConnectResult(false, "Could not connect: " + ex.Message);
        }
        finally
        {
            _connecting = false;
            try { _connectCts?.Dispose(); } catch { /* ignore */ }
            _connectCts = null;
            // The finally block always ends the sign-in state, even after a cancel or an error, so
            // a new sign-in can start.
            Refresh(true);
        }
    }

    // The earliest connected other computer of this provider, for the "different account" text.
    string? OtherMachine()
        => _members.Where(m => !m.IsSame(_machine, _user))
                   .OrderBy(m => m.ConnectedUtc)
                   .Select(m => m.Machine)
                   .FirstOrDefault();

    Task<CloudAccountResult> CheckAccountAsync(IReadOnlyDictionary<string, string> env, string? localId,
        bool keyChanged, CancellationToken ct)
    {
        // A test check replaces the whole flow, including the root move and the job.
        if (_opt.AccountCheck != null) return _opt.AccountCheck(env, localId, ct);
        _job ??= TryCreateJob();
        return CheckWithRootMoveAsync(env, localId, keyChanged, ct);
    }

    // Moves the old root folder into place first (not for network storage), then checks
    // the company marker of the account.
    async Task<CloudAccountResult> CheckWithRootMoveAsync(IReadOnlyDictionary<string, string> env,
        string? localId, bool keyChanged, CancellationToken ct)
    {
        if (!CloudProviderInfo.IsNetworkStorage(_provider))
        {
            var root = await CloudRootMigration.EnsureAsync(_rcloneExe, env, _job, _cloudRoot, ct).ConfigureAwait(false);
            // A cancel inside the root move is turned into an OperationCanceledException, so the
            // callers treat it as a cancelled sign-in.
            if (root.Cancelled) throw new OperationCanceledException();
            if (root.Error != null) return new CloudAccountResult(CloudAccountOutcome.Error, null, root.Error);
            // A moved root makes every folder offer its move once: the folders that already did so
            // are forgotten.
            if (root.Moved)
            {
                _movedRoot = true;
                _movedDone.Clear();
            }
        }
        return await CloudCompanyMarker.EnsureAsync(_rcloneExe, env, _job, _cloudRoot, localId,
                                                    _tokens.Folder, ct, keyChanged).ConfigureAwait(false);
    }

    // The sign-in token: the network storage details being connected, the test's
    // authorizer, or rclone's own authorize flow.
    async Task<string?> AuthorizeAsync(CancellationToken ct)
    {
        // During a network storage connect, the storage details JSON stands in for the sign-in
        // token, so no rclone authorization runs.
        if (_pendingNas != null) return _pendingNas;
        var client = await OAuthClientForAsync(_provider, _opt.OAuthClient).ConfigureAwait(false);
        if (_opt.Authorizer != null)
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The test authorizer gets the same timeout as rclone's own authorization.
            timeout.CancelAfter(RcloneCommands.AuthorizeTimeout);
            string? raw = await _opt.Authorizer(timeout.Token).ConfigureAwait(false);
            return raw == null ? null : RcloneCommands.AttachClient(raw, client);
        }
        Directory.CreateDirectory(_tokens.Folder);
        _job ??= TryCreateJob();
        var r = await RcloneRunner.RunAsync(_rcloneExe, RcloneCommands.AuthorizeArgs(_provider),
                                            RcloneCommands.AuthorizeEnvironment(_provider, _tokens.NoConfigPath, client),
                                            RcloneCommands.AuthorizeTimeout, _job,
                                            cancellationToken: ct).ConfigureAwait(false);
        // A timeout is reported like a cancel, so the caller shows "cancelled or timed out".
        if (r.Cancelled) throw new OperationCanceledException();
        if (r.TimedOut) throw new OperationCanceledException("timed out");
        // The token may show up on standard output or standard error, so both are searched.
        string? token = RcloneCommands.ParseAuthorizeOutput(r.StdOut + "\n" + r.StdErr);
        return token == null ? null : RcloneCommands.AttachClient(token, client);
    }

    // The app's own sign-in client for Google Drive; without one rclone's own is used.
    public static async Task<CloudOAuthClient?> OAuthClientForAsync(CloudProvider p,
        Func<CloudProvider, CloudOAuthClient?>? source)
    {
        // A client is looked up only for Google Drive and only when a source is given; every other
        // provider uses rclone's default client.
        if (p != CloudProvider.GoogleDrive || source == null) return null;
        try
        {
            // The source runs on the thread pool, so a slow key read does not block the caller's
            // thread.
            return await Task.Run(() => source(p)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            FloSyncLog.WriteWarn("[FloSync] the cloud sign-in key could not be read (" + ex.Message
                                 + "): rclone's own key is used.");
            return null;
        }
    }

    // The OneDrive drive details, read from Microsoft Graph with the new access token.
    async Task<CloudDriveInfo?> FetchDriveAsync(string tokenJson, CancellationToken ct)
    {
        string? access = RcloneCommands.AccessTokenOf(tokenJson);
        if (string.IsNullOrEmpty(access)) return null;
        string body;
        if (_opt.GraphGet != null)
        {
            body = await _opt.GraphGet(access, ct).ConfigureAwait(false);
        }
        else
        {
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get,
                "https://graph.microsoft.com/v1.0/me/drive");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", access);
            using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
            // Any error status from the request leaves the drive details missing, so the connect
            // fails with the drive message.
            if (!resp.IsSuccessStatusCode) return null;
            body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        return RcloneCommands.ParseGraphDrive(body);
    }

    public CloudConnectResult Disconnect()
    {
        // A run in progress blocks the disconnect, so its token is not deleted in the middle of
        // the run.
        if (_syncing) return new CloudConnectResult(false, "A sync is running right now. Try again in a minute.");
        Refresh(true);
        bool linked;
        // A member file without a token still counts as linked, so a disconnect can remove a
        // member file left behind.
        lock (_lock) linked = _hasToken || _own != null;
        if (!linked)
            return new CloudConnectResult(false, "This PC is not connected to "
                                                 + CloudProviderInfo.DisplayName(_provider) + ".");
        // Cloud files and the local listings are kept; only the token and the member file are
        // removed.
        _tokens.Delete(_provider);
        if (_memberFolder != null)
            CloudMemberStore.Delete(_memberFolder, _machine, _user);
        lock (_lock) _hasToken = false;
        ApplyMigration(null);
        _lastElected = null;
        _electedNow = false;
        FloSyncLog.WriteInfo("[FloSync] cloud disconnected on this PC: " + CloudProviderInfo.DisplayName(_provider));
        Refresh(true);
        return new CloudConnectResult(true, "Disconnected. Files already in "
                                            + CloudProviderInfo.DisplayName(_provider) + " were left as they are.");
    }

    // The owner signs in once and allocates the copy to a chosen computer: this one keeps
    // the sign-in, another one gets it through an encrypted handover file.
    public async Task<CloudConnectResult> ConnectCompanyAsync(bool isOwner,
        Func<IReadOnlyList<HandoverTarget>, CancellationToken, Task<HandoverTarget?>> choose,
        CancellationToken ct = default)
    {
        if (!CloudAllocationStore.CanAllocate(isOwner))
            return new CloudConnectResult(false, "Only the company owner can connect the company cloud.");
        if (!Installed) return new CloudConnectResult(false, "Cloud link not installed on this PC");
        if (_connecting) return new CloudConnectResult(false, "Sign-in is already open.");
        if (_memberFolder == null)
            return new CloudConnectResult(false, "The company folder for the cloud status is not available.");
        if (!SafeHealthy()) return new CloudConnectResult(false, FloSyncDriveText.NotHealthyConnection);
        var peers = await SafePeersAsync(ct).ConfigureAwait(false);
        if (peers == null)
            return new CloudConnectResult(false, "FloSync is still starting on this PC. Try again in a minute.");
        // The candidates are read on the thread pool, and an empty list stops the connect before
        // the owner signs in.
        var candidates = await Task.Run(() => Candidates(), ct).ConfigureAwait(false);
        if (candidates.Count == 0)
            return new CloudConnectResult(false, "No computer is ready to do the syncing yet. Open Syderio on it "
                                                 + "(the server needs FloSync installed), wait a minute and try again.");
        _connecting = true;
        _connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        try
        {
            string? token = await AuthorizeAsync(_connectCts.Token).ConfigureAwait(false);
            if (token == null) return new CloudConnectResult(false, "Sign-in was not completed.");
            CloudDriveInfo? drive = null;
            if (_provider == CloudProvider.OneDrive)
            {
                drive = await FetchDriveAsync(token, _connectCts.Token).ConfigureAwait(false);
                if (drive == null)
                    return new CloudConnectResult(false, "Could not read the OneDrive details after sign-in.");
            }
            var key = await CheckKeyAsync(token, _connectCts.Token).ConfigureAwait(false);
            if (key.Refusal != null) return new CloudConnectResult(false, key.Refusal);
            IReadOnlyDictionary<string, string> env;
            try
            {
                env = RcloneCommands.BuildEnvironment(_provider, token, drive, _tokens.RunConfigPath(_provider));
            }
            catch (Exception ex)
            {
                return new CloudConnectResult(false, "Could not connect: " + ex.Message);
            }
            string? localId = CloudCompanyMarker.ReadLocalId(_memberFolder);
            CloudAccountResult acct;
            try
            {
                acct = await CheckAccountAsync(env, localId, key.Changed, _connectCts.Token).ConfigureAwait(false);
            }
            finally
            {
                token = _tokens.TakeRunConfigToken(_provider, token) ?? token;
            }
            if (acct.Outcome == CloudAccountOutcome.Mismatch)
            {
                Refresh(true);
                string? other;
                lock (_lock) other = OtherMachine();
                FloSyncLog.WriteWarn("[FloSync] cloud (" + CloudProviderInfo.DisplayName(_provider) + ") refused: different account.");
                return new CloudConnectResult(false, CloudCompanyMarker.MismatchMessage(_provider, other));
            }
            if (!acct.Allowed || acct.CompanyId == null)
                return new CloudConnectResult(false, "Could not check the " + CloudCompanyMarker.AccountWord(_provider)
                                                     + " account: " + (acct.Error ?? "unknown problem"));
            // The owner picks the runner only after the account check passes, so a wrong account
            // never reaches the picker.
            HandoverTarget? chosen = await choose(candidates, _connectCts.Token).ConfigureAwait(false);
            if (chosen == null) return new CloudConnectResult(false, "Nothing was changed.");
            // The chosen device must be on the same candidate list, compared by device id ignoring
            // case; a target not on the list is refused.
            var target = candidates.FirstOrDefault(t => string.Equals(t.DeviceId, chosen.DeviceId,
                                                                      StringComparison.OrdinalIgnoreCase));
            if (target == null) return new CloudConnectResult(false, "That computer is not on the list.");
            bool toHere = string.Equals(target.DeviceId, peers.MyDeviceId, StringComparison.OrdinalIgnoreCase);
            // The listings key is prepared only when this PC takes the token itself; a remote
            // target prepares its own key when it accepts the handover.
            if (toHere && !BeforeSignInReplaced())
                return new CloudConnectResult(false,
                    "Could not connect: the sync state on this computer could not be prepared. Nothing was changed.");
            if (!string.Equals(localId, acct.CompanyId, StringComparison.OrdinalIgnoreCase))
                CloudCompanyMarker.WriteLocalId(_memberFolder, _provider, acct.CompanyId, _machine);
            RecordKey(key, acct);
            Refresh(true);
            CloudAllocation? previous;
            lock (_lock) previous = _alloc;
            string handoverId = CloudHandoverEnvelope.NewHandoverId();
            DateTime now = DateTime.UtcNow;
            string ownerName = _opt.DeviceName?.Invoke(peers.MyDeviceId) ?? _user + " (" + _machine + ")";
            if (toHere)
            {
                _tokens.SaveToken(_provider, token);
                // The reset runs after the token is saved, because the key is compared with the
                // stored token.
                TryResetForKey(token);
                if (drive != null)
                    _tokens.SaveDrive(_provider, drive);
                _tokens.SaveHandoverMarker(_provider, handoverId);
                _accountVerifiedUtc = DateTime.UtcNow;
                CloudMemberStore.Write(_memberFolder, new CloudMember(_provider, peers.MyDeviceId, _machine, _user,
                                                                     now, now, null, "", 0, 0, null, null, null, null));
                // The "accepted" status and the deletion of any waiting handover file make this PC
                // look just like a target that has picked up its handover.
                WriteHandoverStatus(peers.MyDeviceId, handoverId, "accepted", null);
                CloudHandoverStore.Delete(_memberFolder, peers.MyDeviceId);
                _lastAttemptUtc = DateTime.MinValue;
            }
            else
            {
                var meta = new HandoverMeta(_provider, handoverId, target.DeviceId, target.Fingerprint,
                                            peers.MyDeviceId, ownerName, now);
                // The envelope is sealed with the target's public key, and the fingerprint in its
                // meta part lets the target check that it is meant for it before opening it.
                string envelopeJson = CloudHandoverEnvelope.Seal(
                    new HandoverPayload(token, drive, acct.CompanyId), meta, target.PublicKey);
                CloudHandoverStore.Write(_memberFolder, target.DeviceId, envelopeJson);
            }
            try
            {
                // The allocation names the new handover id, and a target may accept only this id;
                // the allocation is written after the envelope, so the file is there when it
                // becomes acceptable.
                CloudAllocationStore.Allocate(_memberFolder, _provider,
                    new CloudAllocation(target.DeviceId, target.Name, ownerName, now, handoverId), isOwner);
            }
            catch
            {
                // Without the allocation nobody may pick up the handover.
                if (!toHere)
                    CloudHandoverStore.Delete(_memberFolder, target.DeviceId);
                throw;
            }
            // A handover still waiting for the previous runner is removed, so that runner cannot
            // pick up an envelope that no longer counts.
            if (previous != null
                && !string.Equals(previous.RunnerDeviceId, target.DeviceId, StringComparison.OrdinalIgnoreCase))
                CloudHandoverStore.Delete(_memberFolder, previous.RunnerDeviceId);
            Refresh(true);
            FloSyncLog.WriteInfo("[FloSync] cloud (" + CloudProviderInfo.DisplayName(_provider) + ") allocated to "
                                 + target.Name + (toHere ? " (this PC)." : ", handover written."));
            bool nas = CloudProviderInfo.IsNetworkStorage(_provider);
            string what = nas ? "network storage" : CloudProviderInfo.DisplayName(_provider);
            if (acct.Outcome == CloudAccountOutcome.KeyChanged)
                FloSyncLog.WriteInfo("[FloSync] cloud (" + CloudProviderInfo.DisplayName(_provider)
                                     + "): the sign-in uses another Google key, a new company marker was written with "
                                     + "the company's id. A fresh copy starts; the old copy is left as it is.");
            return new CloudConnectResult(true, WithKeyText(acct, toHere
                ? "Connected. This computer will do the " + what + " syncing."
                : (nas ? "Network storage checked. " : "Signed in. ") + target.Name + " picks up the "
                  + (nas ? "details" : "sign-in") + " within a minute and then does the " + what + " syncing."));
        }
        catch (OperationCanceledException)
        {
            return new CloudConnectResult(false, "Sign-in was cancelled or timed out.");
        }
        catch (Exception ex)
        {
            FloSyncLog.WriteWarn("[FloSync] cloud company connect failed: " + ex.Message);
            return new CloudConnectResult(false, "Could not connect: " + ex.Message);
        }
        finally
        {
            _connecting = false;
            try { _connectCts?.Dispose(); } catch { /* ignore */ }
            _connectCts = null;
            Refresh(true);
        }
    }

    public CloudConnectResult UnlinkCompany(bool isOwner)
    {
        if (!CloudAllocationStore.CanAllocate(isOwner))
            return new CloudConnectResult(false, "Only the company owner can unlink the company cloud.");
        if (_memberFolder == null)
            return new CloudConnectResult(false, "The company folder for the cloud status is not available.");
        if (!SafeHealthy()) return new CloudConnectResult(false, FloSyncDriveText.NotHealthyNothingChanged);
        Refresh(true);
        CloudAllocation? alloc;
        lock (_lock) alloc = _alloc;
        if (alloc == null)
            return new CloudConnectResult(false, CloudProviderInfo.DisplayName(_provider) + " has no computer allocated.");
        try
        {
            // The allocation is cleared before the handover file is removed; the runner gives up
            // its sign-in on a later check through EnforceAllocation.
            CloudAllocationStore.Clear(_memberFolder, _provider, isOwner);
            CloudHandoverStore.Delete(_memberFolder, alloc.RunnerDeviceId);
        }
        catch (Exception ex)
        {
            return new CloudConnectResult(false, "Could not unlink: " + ex.Message);
        }
        FloSyncLog.WriteInfo("[FloSync] cloud (" + CloudProviderInfo.DisplayName(_provider)
                             + ") unlinked by the owner. Files in the cloud were left as they are.");
        Refresh(true);
        return new CloudConnectResult(true, "Unlinked. " + alloc.RunnerName + " gives up the "
                                            + CloudProviderInfo.DisplayName(_provider) + " sign-in on its next check. Files in "
                                            + CloudProviderInfo.DisplayName(_provider) + " were left as they are.");
    }

    public CloudBandwidthLimit SpeedLimit
    {
        get
        {
            lock (_lock) return _limit;
        }
    }

    public CloudConnectResult SetSpeedLimit(CloudBandwidthLimit limit, bool isOwner)
    {
        if (!CloudAllocationStore.CanAllocate(isOwner))
            return new CloudConnectResult(false, "Only the company owner can set the speed limit of the company cloud.");
        if (_memberFolder == null)
            return new CloudConnectResult(false, "The company folder for the cloud status is not available.");
        if (!SafeHealthy()) return new CloudConnectResult(false, FloSyncDriveText.NotHealthyNothingChanged);
        try
        {
            // The new limit is used from the next run, which reads it again at its start.
            CloudBandwidthStore.Write(_memberFolder, _provider, limit, isOwner);
        }
        catch (Exception ex)
        {
            return new CloudConnectResult(false, "Could not save the speed limit: " + ex.Message);
        }
        Refresh(true);
        string text = limit.Text() ?? "No speed limit";
        FloSyncLog.WriteInfo("[FloSync] cloud (" + CloudProviderInfo.DisplayName(_provider)
                             + ") speed limit set by the owner: " + text + ".");
        return new CloudConnectResult(true, text + " for " + CloudProviderInfo.DisplayName(_provider)
                                            + ". It applies from the next sync.");
    }

    public void CancelConnect()
    {
        try { _connectCts?.Cancel(); } catch { /* ignore */ }
    }

    // One sync run of this provider: claims "running" in the member file, checks the
    // account every six hours, deletes copies of folders deleted for everyone, runs the
    // folders and writes the result.
    public async Task RunNowAsync(CancellationToken ct, bool onlyDue = false)
    {
        // While a delete everywhere waits, no run starts, so the delete can get the gate.
        if (DeleteWaiting) return;
        // Only one run at a time: a call that finds the gate taken returns at once without
        // waiting.
        if (!await _runGate.WaitAsync(0, ct).ConfigureAwait(false)) return;
        _syncing = true;
        // The attempt is stamped before any check, so a run that ends early still waits for the
        // next interval.
        _lastAttemptUtc = NowUtc;
        _lastRunRefused = false;
        lock (_lock) _progress = null;
        _lastProgressWriteUtc = DateTime.MinValue;
        _currentFolder = null;
        System.Threading.Timer? heartbeat = null;
        try
        {
            Refresh(true);
            // A run needs the member folder, a token and a member file of its own; otherwise it
            // ends before it claims "running".
            if (_memberFolder == null || !_hasToken || _own == null) return;
            MarkRunning();
            _acceptProgress = true;
            // The heartbeat keeps the "running" claim fresh every minute while rclone works.
            heartbeat = new System.Threading.Timer(_ => HeartbeatRunning(), null,
                                                   TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
            // A token rclone refreshed during the last run is saved before it is loaded.
            _tokens.AbsorbRefreshedToken(_provider);
            string? token = _tokens.LoadToken(_provider);
            if (token == null)
            {
                WriteResult("error: the saved sign-in could not be read; connect again", 0, 0);
                return;
            }
            // A changed sign-in key whose old listings could not be removed refuses the run, so
            // the listings of the old key are never used.
            string? keyRefusal = ResetIfKeyChanged(token);
            if (keyRefusal != null)
            {
                LogOnce("cloud sync (" + CloudProviderInfo.DisplayName(_provider) + ") refused: " + keyRefusal);
                WriteResult("error: " + keyRefusal, 0, 0);
                return;
            }
            var drive = _tokens.LoadDrive(_provider);
            // The network storage root comes from the saved details before the environment and the
            // folders use it.
            ApplyNasRoot(token);
            IReadOnlyDictionary<string, string> env;
            try
            {
                env = RcloneCommands.BuildEnvironment(_provider, token, drive, _tokens.RunConfigPath(_provider));
            }
            catch (Exception ex)
            {
                WriteResult("error: " + ex.Message, 0, 0);
                return;
            }
            _job ??= TryCreateJob();
            CloudSyncResult res;
            List<CloudFolderResult>? folders = null;
            try
            {
                string? refusal = null;
                // The account is checked at most every six hours; a refusal fails the whole run
                // and keeps the stamp, so the next run checks again.
                if (DateTime.UtcNow - _accountVerifiedUtc > TimeSpan.FromHours(6))
                {
                    string? localId = CloudCompanyMarker.ReadLocalId(_memberFolder);
                    var acct = await CheckAccountAsync(env, localId, false, ct).ConfigureAwait(false);
                    if (acct.Outcome == CloudAccountOutcome.Mismatch)
                    {
                        string? other;
                        lock (_lock) other = OtherMachine();
                        refusal = CloudCompanyMarker.MismatchMessage(_provider, other);
                    }
                    else if (!acct.Allowed || acct.CompanyId == null)
                    {
                        refusal = "could not check the account: " + (acct.Error ?? "unknown problem");
                    }
                    else
                    {
                        if (!string.Equals(localId, acct.CompanyId, StringComparison.OrdinalIgnoreCase))
                            CloudCompanyMarker.WriteLocalId(_memberFolder, _provider, acct.CompanyId, _machine);
                        _accountVerifiedUtc = DateTime.UtcNow;
                    }
                }
                if (refusal != null)
                {
                    res = new CloudSyncResult(false, true, refusal, 0, 0);
                }
                else
                {
                    await DeleteBoxedCopiesAsync(env, ct).ConfigureAwait(false);
                    var run = await RunFoldersAsync(env, ct, onlyDue).ConfigureAwait(false);
                    // null means no folder has a result yet: nothing is written, and the finally
                    // block still clears the claim.
                    if (run == null) return;
                    (res, folders) = run.Value;
                }
            }
            finally
            {
                // Progress stops before the token refresh and the result write, so a late progress
                // write cannot overwrite the result.
                _acceptProgress = false;
                if (_tokens.AbsorbRefreshedToken(_provider))
                    FloSyncLog.WriteInfo("[FloSync] cloud (" + CloudProviderInfo.DisplayName(_provider)
                                         + ") sign-in refreshed and saved.");
            }
            TimeSpan waiting = TimeSpan.Zero;
            if (res.Temporary)
            {
                // The waiting clock starts at the first temporary result and ends at the first
                // other result; the result text can turn into an error once the wait is longer
                // than WaitingGrace.
                _waitingSinceUtc ??= NowUtc;
                waiting = NowUtc - _waitingSinceUtc.Value;
            }
            else
            {
                _waitingSinceUtc = null;
            }
            string text = CloudRefusals.ResultText(res, waiting, _opt.WaitingGrace);
            // The folder run already logs one line per folder; only an account refusal or another
            // run-wide result is logged here.
            if (folders == null)
            {
                _lastRunRefused = res.Refused;
                LogRunResult(null, null, res, text);
            }
            WriteResult(text, res.Files, res.Bytes, folders);
        }
        finally
        {
            _acceptProgress = false;
            _syncing = false;
            try { heartbeat?.Dispose(); } catch { /* ignore */ }
            lock (_lock) _progress = null;
            // ClearRunning comes after the result write and does nothing when that write already
            // cleared the claim.
            ClearRunning();
            _runGate.Release();
        }
    }

    // Folders deleted for everyone: their cloud copies are deleted too and their
    // listings forgotten. Best effort: a problem is logged and the sync goes on.
    async Task DeleteBoxedCopiesAsync(IReadOnlyDictionary<string, string> env, CancellationToken ct)
    {
        if (_opt.DeletedBox == null || _memberFolder == null) return;
        try
        {
            var listing = _opt.DeletedBox();
            // Without an Ok listing, or with an empty one, nothing is deleted.
            if (listing.Status != DeletedBoxListingStatus.Ok || listing.Folders.Count == 0) return;
            IReadOnlyList<FloSyncFolder> all;
            IReadOnlyList<FloSyncFolder> companyFolders;
            try
            {
                companyFolders = _opt.CompanyFolders != null
                    ? _opt.CompanyFolders() : FoldersForRun();
                // The CompanyFolders callback can return null; then nothing is matched.
                if (companyFolders == null)
                    // No folder list, nothing to match the deleted folders against.
                    return;
                all = FloSyncFolders.CompanyFolders(companyFolders);
            }
            catch
            {
                // Without the folders nothing is known about what was deleted.
                return;
            }
            var outcomes = await CloudDeletedFolders.RunAsync(_provider, _cloudRoot, listing, all,
                                                              _memberFolder, _machine,
                                                              (args, to, token) => RcloneRunner.RunAsync(
                                                                  _rcloneExe, args, env, to, _job,
                                                                  cancellationToken: token),
                                                              () => DateTime.UtcNow,
                                                              ct).ConfigureAwait(false);
            foreach (var outcome in outcomes)
            {
                if (!outcome.Done)
                {
                    FloSyncLog.WriteWarn("[FloSync] cloud ("
                                         + CloudProviderInfo.DisplayName(_provider) + "): the copy of "
                                         + outcome.Entry.Name + " (deleted for everyone) could not be deleted yet: "
                                         + outcome.Message);
                }
                else
                {
                    FloSyncLog.WriteInfo("[FloSync] cloud ("
                                         + CloudProviderInfo.DisplayName(_provider) + "): the copy of "
                                         + outcome.Entry.Name + " (deleted for everyone) "
                                         + (outcome.Message == "deleted"
                                            ? "was deleted (it is in the storage's own bin)."
                                            : outcome.Message + "."));
                    // The next run of that folder starts its listings from nothing.
                    ForgetListings(outcome.Entry.FolderId);
                    if (outcome.Message == "deleted")
                    {
                        try { _opt.CloudCopyDeleted?.Invoke(_provider, outcome.Entry); }
                        catch { /* recording is trivial */ }
                    }
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            FloSyncLog.WriteWarn("[FloSync] cloud (" + CloudProviderInfo.DisplayName(_provider)
                                 + "): deleted folders could not be checked: " + ex.Message);
        }
    }

    // Removes a folder's working folder with its listings, so its next run rebuilds them.
    // Invalid ids and reparse points are left alone.
    void ForgetListings(string folderId)
    {
        try
        {
            // ValidateId returns null for a valid id; any other id is never used to build a path.
            if (FloSyncFolders.ValidateId(folderId) != null) return;
            string path = folderId == "flosync-test"
                ? _workdir
                : _workdir + "-" + folderId;
            // A reparse point is never followed, so a recursive delete cannot reach outside the
            // working folder.
            if (!Directory.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                return;
            Directory.Delete(path, recursive: true);
        }
        catch (Exception ex)
        {
            FloSyncLog.WriteWarn("[FloSync] cloud (" + CloudProviderInfo.DisplayName(_provider)
                                  + "): the old listings of " + folderId + " could not be removed: " + ex.Message);
        }
    }

    IReadOnlyList<FloSyncFolder> FoldersForRun()
    {
        IReadOnlyList<FloSyncFolder> list;
        // Without a folder source, or when it throws, only the trial folder is run.
        try { list = _opt.Folders?.Invoke() ?? new[] { FloSyncFolders.Trial }; }
        catch { list = new[] { FloSyncFolders.Trial }; }
        return FloSyncFolders.CompanyFolders(list);
    }

    // A folder's own listings: the trial folder keeps the provider's working folder,
    // every other folder gets its own beside it.
    string WorkdirFor(FloSyncFolder f)
        => f.IsTrial ? _workdir : _workdir + "-" + f.Id;

    // One rclone run per folder of the company, one after another, each with its own
    // listings, versions folder and conflict list. A folder that is still syncing, or
    // whose last run was refused, comes back at the retry interval; the others wait for
    // their schedule. A pending delete everywhere stops the run before the next folder.
    async Task<(CloudSyncResult res, List<CloudFolderResult> folders)?> RunFoldersAsync(
        IReadOnlyDictionary<string, string> env, CancellationToken ct, bool onlyDue)
    {
        IReadOnlyList<FloSyncFolder> list = FoldersForRun();
        var all = FloSyncFolders.Valid(list);
        // With only one folder the schedule and idle checks below are skipped: that folder runs on
        // every run.
        bool multi = list.Count > 1;
        // Folders no longer in the list drop their state.
        foreach (string id in _folderStates.Keys.Where(k => !list.Any(f => f.Id == k)).ToList())
            _folderStates.Remove(id);
        // Every listed folder has a state, even one the run stops before.
        foreach (FloSyncFolder f in list) _folderStates.TryAdd(f.Id, new FolderRunState());
        // The owner's speed limit, logged once.
        var limit = CloudBandwidthStore.Read(_memberFolder);
        string? bwLimit = limit.RcloneValue();
        if (limit.IsLimited)
            LogOnce(CloudProviderInfo.DisplayName(_provider) + ": " + limit.Text()
                    + " (rclone --bwlimit " + bwLimit + ")");
        foreach (FloSyncFolder entry in list)
        {
            ct.ThrowIfCancellationRequested();
            // The check comes before each folder; the folder already running is never cut off.
            if (DeleteWaiting)
            {
                FloSyncLog.WriteInfo("[FloSync] cloud sync (" + CloudProviderInfo.DisplayName(_provider)
                                     + ") stops after this folder: a delete everywhere is waiting");
                break;
            }
            FolderRunState folderState;
            if (!_folderStates.TryGetValue(entry.Id, out folderState))
                _folderStates[entry.Id] = folderState = new FolderRunState();
            // In a multi-folder run a folder that is not due yet waits for its schedule.
            if (multi && onlyDue && folderState.NextDueUtc
                              > NowUtc + _opt.CheckEvery) continue;
            // A folder that is still syncing on this computer is skipped for now.
            if (multi && _opt.FolderIdle != null)
            {
                bool idle = false;
                try { idle = await _opt.FolderIdle(entry.Id, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch { idle = false; }
                // A busy folder is retried at the refusal interval, and its still-syncing clock is
                // kept from its first busy check.
                if (!idle)
                {
                    if (!folderState.StillSyncing)
                        FloSyncLog.WriteInfo("[FloSync] cloud sync (" + CloudProviderInfo.DisplayName(_provider)
                                             + " [" + entry.Name + "]) waits: the folder is still syncing");
                    folderState.StillSyncing = true;
                    folderState.StillSyncingSinceUtc ??= NowUtc;
                    folderState.NextDueUtc = NowUtc + CloudRefusals.NextInterval(true, _opt.Interval, _opt.RefusalRetry);
                    continue;
                }
                folderState.StillSyncing = false;
            }
            // A sync and the folder writer both pass the shared gate, so a second
            // sync of the same folder waits for the current one instead of racing it.
            CloudFolderGate? gate = _opt.FolderGate;
            // Every folder that got the gate releases it in the finally block below, even when its
            // run throws.
            if (gate != null && !gate.TryEnter(entry.Id))
            {
                if (!folderState.GateWaited)
                    FloSyncLog.WriteInfo("[FloSync] cloud sync (" + CloudProviderInfo.DisplayName(_provider)
                                         + " [" + entry.Name + "]) waits: another sync of this folder is"
                                         + " running on this computer");
                folderState.GateWaited = true;
                folderState.StillSyncing = true;
                folderState.NextDueUtc = NowUtc + CloudRefusals.NextInterval(true, _opt.Interval, _opt.RefusalRetry);
                continue;
            }
            folderState.StillSyncing = false;
            folderState.GateWaited = false;
            CloudSyncResult res;
            try
            {
                var target = CloudSyncTarget.Resolve(_site, _opt.OnDemand?.Invoke(), entry, all);
                string versionsFolder = VersionsRootFor(target.Folder);
                string? refusal = target.Refusal;
                if (refusal == null && _opt.FolderKeeps is { } keeps)
                {
                    try { refusal = keeps(entry); }
                    catch { refusal = null; } // a probe failure must not stall the run
                }
                // With a versions folder set through the options the versions check is skipped.
                if (refusal == null && _versionsOverride == null)
                    refusal = CloudVersions.Refusal(target.Folder, versionsFolder);
                if (refusal != null)
                {
                    res = new CloudSyncResult(Ok: false, Refused: true, Message: refusal,
                                              Files: 0, Bytes: 0);
                }
                else
                {
                    var jobRunner = new CloudBisyncJob(_rcloneExe, _job)
                    {
                        // Renames are captured only while FloSync is healthy and the
                        // folder may still be synced.
                        RenameGuard = () =>
                        {
                            if (!SafeHealthy()) return false;
                            var now = CloudSyncTarget.Resolve(_site, _opt.OnDemand?.Invoke(), entry, all);
                            return now != null && now.Refusal == null && now.Allowed;
                        },
                        OnProgress = OnRunProgress,
                        BwLimit = bwLimit,
                        HoldsEveryFile = true,
                        SpeedLimit = limit,
                        // The deletes recorded for this folder.
                        DeletesRecorded = _opt.DeletesRecorded == null
                            ? null
                            : (IReadOnlyList<string> paths, CancellationToken token) =>
                                _opt.DeletesRecorded(entry, paths, token),
                    };
                    // Conflict copies an earlier run could not rename are tried again.
                    string[] retryConflicts;
                    lock (_lock)
                        retryConflicts = _pendingConflicts.TryGetValue(entry.Id, out var p)
                            ? p.ToArray()
                            : Array.Empty<string>();
                    // After the cloud root was moved each folder is offered the move once.
                    bool retriedOfferMove =
                        _movedRoot && !_movedDone.Contains(entry.Id);
                    // The first-copy mark is set when the root was just moved or the folder has no
                    // listings yet.
                    StartFolder(new CloudRunFolder(entry.Name,
                                   retriedOfferMove || !CloudBisyncOutput.HasListings(WorkdirFor(entry))));
                    CloudSyncResult outcome;
                    if (_opt.FolderJob != null)
                    {
                        outcome = await _opt.FolderJob(
                            new CloudFolderJob(entry, target.Folder, target.Allowed,
                                               WorkdirFor(entry), versionsFolder,
                                               _cloudRoot, entry.CloudName,
                                               retryConflicts, retriedOfferMove), ct)
                            .ConfigureAwait(false);
                    }
                    else
                    {
                        outcome = await jobRunner.RunAsync(target.Folder, target.Allowed,
                            WorkdirFor(entry), versionsFolder, _provider, env,
                            nowLocal: DateTime.Now, ct: ct, cloudRoot: _cloudRoot,
                            pendingConflicts: retryConflicts,
                            forceResync: retriedOfferMove,
                            cloudFolderName: entry.CloudName).ConfigureAwait(false);
                    }
                    res = outcome;
                    // The root move counts as done for a folder only after a successful run.
                    if (res.Ok) _movedDone.Add(entry.Id);
                    // The pending conflict list is replaced with this run's list, not added to, so
                    // names that were renamed leave it.
                    lock (_lock)
                        _pendingConflicts[entry.Id] = new HashSet<string>(
                            res.PendingConflicts, StringComparer.OrdinalIgnoreCase);
                }
            }
            finally
            {
                gate?.Exit(entry.Id);
            }
            DateTime ranUtc = DateTime.UtcNow;
            // The schedule uses the run clock, RanUtc uses the real clock.
            DateTime due = NowUtc;
            TimeSpan waiting = TimeSpan.Zero;
            if (res.Temporary)
            {
                folderState.WaitingSinceUtc ??= due;
                waiting = due - folderState.WaitingSinceUtc.Value;
            }
            else
            {
                folderState.WaitingSinceUtc = null;
            }
            folderState.Result = res;
            folderState.Text = CloudRefusals.ResultText(res, waiting, _opt.WaitingGrace);
            folderState.RanUtc = ranUtc;
            folderState.StillSyncingSinceUtc = null;
            folderState.StuckLogged = false;
            // A refused folder comes back at the retry interval and every other result at the full
            // interval.
            folderState.NextDueUtc = due + CloudRefusals.NextInterval(res.Refused && !res.Ok,
                _opt.Interval, _opt.RefusalRetry);
            LogRunResult(multi ? entry.Id : null, multi ? entry.Name : null, res, folderState.Text);
        }
        // Once every folder ran after the root move, the offer ends.
        if (_movedRoot && list.All(f => _movedDone.Contains(f.Id)))
        {
            _movedRoot = false;
            _movedDone.Clear();
        }
        // The next tick comes back soon when any folder asks for it.
        _lastRunRefused = list.Any(f => _folderStates.TryGetValue(f.Id, out var st) && st.RetrySoon);
        _lastNoRunText = null;
        return BuildResults(list, multi);
    }

    // While this computer is paused the still-syncing clocks start over. Skipped while a
    // run holds the gate.
    void ResetStillSyncingClocks()
    {
        // The states are only changed with the run gate held, because a run changes them as well.
        if (!_runGate.Wait(0)) return;
        try
        {
            foreach (var st in _folderStates.Values)
            {
                st.StillSyncing = false;
                st.StillSyncingSinceUtc = null;
                st.StuckLogged = false;
            }
        }
        finally
        {
            _runGate.Release();
        }
    }

    // The elected computer could not run because its folders are not idle: the folders
    // are marked as still syncing, and a folder stuck for too long is written to the
    // member file as an error.
    async Task NoteNothingSettledAsync(CancellationToken ct)
    {
        if (DeleteWaiting) return;
        if (!await _runGate.WaitAsync(0, ct).ConfigureAwait(false)) return;
        try
        {
        if (_memberFolder == null) return;
        lock (_lock)
        {
            if (!_hasToken || _own == null) return;
        }
        IReadOnlyList<FloSyncFolder> list = FoldersForRun();
        bool multi = list.Count > 1;
        foreach (string id in _folderStates.Keys.Where(k => !list.Any(f => f.Id == k)).ToList())
            _folderStates.Remove(id);
        foreach (FloSyncFolder entry in list)
        {
            if (!_folderStates.TryGetValue(entry.Id, out var state)) _folderStates[entry.Id] = state = new FolderRunState();
            if (!state.StillSyncing)
                FloSyncLog.WriteInfo("[FloSync] cloud sync (" + CloudProviderInfo.DisplayName(_provider)
                                     + (multi ? " [" + entry.Name + "]" : "") + ") waits: the folder is still syncing");
            state.StillSyncing = true;
            state.StillSyncingSinceUtc ??= NowUtc;
        }
        var r = BuildResults(list, multi);
        // Only a folder that is stuck changes the member file.
        if (r == null || !list.Any(f => _folderStates[f.Id].StuckLogged)) return;
        var (res, folders) = r.Value;
        string text = CloudRefusals.ResultText(res, TimeSpan.Zero, _opt.WaitingGrace);
        if (text == _lastNoRunText) return;
        _lastNoRunText = text;
        WriteResult(text, res.Files, res.Bytes, folders);
        }
        finally
        {
            _runGate.Release();
        }
    }

    // Builds the combined result and one line per folder. A folder stuck in "still
    // syncing" for too long counts as an error; a folder without a result yet is shown
    // as waiting. null when no folder has a result.
    (CloudSyncResult res, List<CloudFolderResult> folders)? BuildResults(
        IReadOnlyList<FloSyncFolder> list, bool multi)
    {
        var stuck = new Dictionary<string, CloudSyncResult>(StringComparer.Ordinal);
        foreach (var entry in list)
        {
            var st = _folderStates[entry.Id];
            var msg = StillSyncingTooLong(entry, st);
            if (msg == null) continue;
            stuck[entry.Id] = msg;
            if (!st.StuckLogged)
            {
                st.StuckLogged = true;
                FloSyncLog.WriteWarn("[FloSync] cloud sync ("
                                     + CloudProviderInfo.DisplayName(_provider)
                                     + " [" + entry.Name + "]): " + msg.Message);
            }
        }
        // Folders with no result and no stuck state are left out of the combined result but still
        // listed as waiting.
        var withResult = list.Where(f => _folderStates[f.Id].Result != null
                                       || stuck.ContainsKey(f.Id)).ToList();
        if (withResult.Count == 0)
            return null;
        var results = list.Select(f =>
        {
            var st = _folderStates[f.Id];
            if (stuck.TryGetValue(f.Id, out var stuckRes))
                return new CloudFolderResult(f.Id, f.Name, "error: " + stuckRes.Message,
                                             st.RanUtc, 0, 0);
            return st.Result == null
                ? new CloudFolderResult(f.Id, f.Name, "waiting: the folder is still syncing", null, 0, 0)
                : new CloudFolderResult(f.Id, f.Name, st.Text, st.RanUtc,
                                        st.Result.Ok ? st.Result.Files : 0,
                                        st.Result.Ok ? st.Result.Bytes : 0);
        }).ToList();
        return (CombineResults(withResult
                                   .Select(f => (f,
                                                 stuck.TryGetValue(f.Id, out var sr) ? sr : _folderStates[f.Id].Result!,
                                                 false))
                                   .ToList(), multi),
                results);
    }

    // A folder still syncing past the grace time gets an error result that names it.
    CloudSyncResult? StillSyncingTooLong(FloSyncFolder f, FolderRunState s)
    {
        if (!s.StillSyncing || s.StillSyncingSinceUtc == null) return null;
        TimeSpan stuckFor = NowUtc - s.StillSyncingSinceUtc.Value;
        if (stuckFor <= _opt.StillSyncingGrace) return null;
        string msg = CloudRefusals.StillSyncingTooLongText(f.Name,
            CloudProviderInfo.DisplayName(_provider), s.RanUtc?.ToLocalTime(), stuckFor);
        return new CloudSyncResult(Ok: false, Refused: false, Message: msg,
                                   Files: 0, Bytes: 0) { NamesFolder = true };
    }

    // The shared result: a single-folder run keeps its own result; several folders add
    // the counts of their successful runs, and a failure names the folder.
    public static CloudSyncResult CombineResults(
        IReadOnlyList<(FloSyncFolder f, CloudSyncResult res, bool waiting)> results, bool several)
    {
        var done = results.Where(r => !r.waiting).ToList();
        // A single-folder run keeps its own result as is, including its message and flags.
        if (!several && done.Count == 1) return done[0].res;
        var bad = done.Where(r => !r.res.Ok).ToList();
        // Counts come only from successful folders; a failed folder adds nothing.
        long files = done.Where(r => r.res.Ok).Sum(r => r.res.Files);
        long bytes = done.Where(r => r.res.Ok).Sum(r => r.res.Bytes);
        var renamed = done.SelectMany(r => r.res.RenamedConflicts).ToList();
        var pending = done.SelectMany(r => r.res.PendingConflicts).ToList();
        bool resync = done.Any(r => r.res.DidResync);
        bool force = done.Any(r => r.res.DidForce);
        if (bad.Count == 0)
            return new CloudSyncResult(true, false, "ok", files, bytes)
            {
                RenamedConflicts = renamed,
                PendingConflicts = pending,
                DidResync = resync,
                DidForce = force
            };
        string msg = bad.Count == 1
            ? Desc(bad[0])
            : bad.Count + " folders failed: " + string.Join("; ", bad.Select(Desc));
        // For example, a 620-character message keeps its first 500 characters.
        if (msg.Length > 500) msg = msg[..500];
        // Refused only when every failed folder was refused, temporary only when every
        // failure was temporary.
        return new CloudSyncResult(false, bad.All(f => f.res.Refused), msg, files, bytes)
        {
            RenamedConflicts = renamed,
            PendingConflicts = pending,
            DidResync = resync,
            DidForce = force,
            TemporaryOverride = bad.All(f => f.res.Temporary)
        };

        static string Desc((FloSyncFolder f, CloudSyncResult res, bool waiting) f) =>
            f.res.NamesFolder ? f.res.Message : f.f.Name + ": " + f.res.Message;
    }

    // A waiting result is logged once per distinct message, a refusal once per distinct
    // line, a failure and a success every time.
    void LogRunResult(string? folderKey, string? folderName, CloudSyncResult res, string resultText)
    {
        // A folder of a multi-folder run keeps its own log state; one folder (or the
        // caller's own result) uses the service-level state.
        FolderRunState? fs = null;
        if (folderKey != null) _folderStates.TryGetValue(folderKey, out fs);
        string display = CloudProviderInfo.DisplayName(_provider)
                         + (folderName == null ? "" : " [" + folderName + "]");
        string? lastWaiting = fs != null ? fs.LastWaitingLogged : _lastWaitingLogged;
        // A waiting result is logged only when its message changes and is never logged as a
        // failure.
        if (CloudRefusals.IsWaiting(resultText))
        {
            if (lastWaiting != res.Message)
            {
                if (fs != null) fs.LastWaitingLogged = res.Message;
                else _lastWaitingLogged = res.Message;
                FloSyncLog.WriteInfo("[FloSync] cloud sync (" + display
                                     + ") is waiting, will try again in "
                                     + ((int)_opt.RefusalRetry.TotalSeconds).ToString()
                                     + " seconds: " + res.Message);
            }
            return;   // not a failure
        }
        // The next wait is announced as new.
        if (fs != null) fs.LastWaitingLogged = null;
        else _lastWaitingLogged = null;
        if (res.Refused)
        {
            string line = "cloud sync (" + display + ") refused: " + res.Message;
            // The run-wide refusal goes through LogOnce; a folder refusal keeps its own last line.
            if (fs == null) LogOnce(line);
            else
            {
                if (fs.LastLogged == line) return;
                fs.LastLogged = line;
                FloSyncLog.WriteWarn("[FloSync] " + line);
            }
        }
        else
        {
            if (fs != null) fs.LastLogged = null;
            else _lastLogged = null;
            if (!res.Ok)
                FloSyncLog.WriteWarn("[FloSync] cloud sync (" + display + ") failed: " + res.Message);
            else
                FloSyncLog.WriteInfo("[FloSync] cloud sync (" + display + ") ok: " + res.Files.ToString() + " files"
                                    + (res.DidResync ? " (first sync or resync)" : "")
                                    + (res.DidForce ? " (every file had changed, run again with --force)" : "")
                                    + (res.RenamedConflicts.Count > 0 ? ", " + res.RenamedConflicts.Count.ToString() + " conflict copies" : ""));
        }
    }

    // Live progress from the bisync job: kept for the snapshot and written to the member
    // file in the background, not more often than the member-write limit allows.
    void OnRunProgress(CloudRunProgress p)
    {
        try
        {
            lock (_lock) _progress = p;
            DateTime writeUtc = DateTime.UtcNow;
            // The write limit is checked first; a write still in flight makes later updates skip,
            // and the snapshot still shows the latest progress.
            if (!CloudRunProgress.MemberWriteDue(_lastProgressWriteUtc, writeUtc)) return;
            if (Interlocked.CompareExchange(ref _progressWriting, 1, 0) != 0) return; // one write at a time
            _lastProgressWriteUtc = writeUtc;
            _ = Task.Run(() =>
            {
                try { WriteProgress(p); }
                finally { Interlocked.Exchange(ref _progressWriting, 0); }
            });
        }
        catch
        {
            // Progress display never stops the run itself.
        }
    }

    void WriteProgress(CloudRunProgress p)
    {
        if (_memberFolder == null) return;
        try
        {
            lock (_memberWriteLock)
            {
                // The run ended while this write waited for the lock: its progress
                // must not overwrite the run's result.
                if (!_acceptProgress) return;
                CloudMember? own;
                lock (_lock) own = _own;
                // Progress only under a live "running" claim.
                if (own is not { RunningUtc: not null }) return;
                DateTime heartbeatUtc = DateTime.UtcNow;
                if (TryWriteMember(own with { UpdatedUtc = heartbeatUtc,
                                        RunningUtc = heartbeatUtc,
                                        Progress = p, CurrentFolder = _currentFolder }))
                    _lastRunningWriteUtc = heartbeatUtc;
            }
        }
        catch (Exception ex)
        {
            LogOnce("could not write the cloud member file: " + ex.Message);
        }
    }

    // A new folder of the run starts: its name and whether it is a first copy are
    // written at once, and the progress of the previous folder is cleared.
    void StartFolder(CloudRunFolder folder)
    {
        _currentFolder = folder;
        lock (_lock) _progress = null;
        if (_memberFolder == null) return;
        try
        {
            lock (_memberWriteLock)
            {
                if (!_acceptProgress) return;
                CloudMember? own;
                lock (_lock) own = _own;
                if (own is not { RunningUtc: not null }) return;
                DateTime heartbeatUtc = DateTime.UtcNow;
                if (TryWriteMember(own with { UpdatedUtc = heartbeatUtc,
                                        RunningUtc = heartbeatUtc,
                                        Progress = null, CurrentFolder = folder }))
                {
                    _lastRunningWriteUtc = heartbeatUtc;
                    // The folder write also counts as a progress write, so the next progress
                    // update waits for the limit.
                    _lastProgressWriteUtc = heartbeatUtc;
                }
            }
        }
        catch (Exception ex)
        {
            LogOnce("could not write the cloud member file: " + ex.Message);
        }
    }

    // Claims "running" in this PC's member file when a run starts. When the file cannot
    // be written it stays as it is.
    void MarkRunning()
    {
        if (_memberFolder == null) return;
        try
        {
            CloudMember? own;
            lock (_lock) own = _own;
            if (own == null) return;
            DateTime now = DateTime.UtcNow;
            // A claim that could not be written leaves the member as it was, so the progress
            // writes that need it do nothing.
            if (!TryWriteMember(own with { UpdatedUtc = now, RunningUtc = now }))
                return;
            _lastProgressWriteUtc = now;
            _lastRunningWriteUtc = now;
            Refresh(true);
        }
        catch (Exception ex)
        {
            LogOnce("could not write the cloud member file: " + ex.Message);
        }
    }

    // Keeps a live run's "running" claim fresh on a timer; only an existing claim is
    // written again.
    void HeartbeatRunning()
    {
        if (_memberFolder == null) return;
        try
        {
            DateTime now = DateTime.UtcNow;
            // The timer writes only when the last running write is old enough; progress writes
            // already count as running writes.
            if (!CloudMemberStore.RunningHeartbeatDue(_lastRunningWriteUtc, now)) return;
            lock (_memberWriteLock)
            {
                if (!_acceptProgress) return;
                CloudMember? own;
                CloudRunProgress? progress;
                lock (_lock)
                {
                    own = _own;
                    progress = _progress;
                }
                if (own is not { RunningUtc: not null }) return;
                if (TryWriteMember(own with { UpdatedUtc = now,
                                        RunningUtc = now,
                                        Progress = progress ?? own.Progress, CurrentFolder = _currentFolder }))
                    _lastRunningWriteUtc = now;
            }
        }
        catch (Exception ex)
        {
            LogOnce("could not write the cloud member file: " + ex.Message);
        }
    }

    // A run that ended without clearing its claim would leave the member file on a
    // running entry; clearing it writes that the sync is done. Nothing is written when
    // this member has nothing to clear.
    void ClearRunning()
    {
        if (_memberFolder == null) return;
        try
        {
            CloudMember? own;
            lock (_lock) own = _own;
            // Nothing is written when there is no claim and no progress, so a normal run whose
            // result already cleared the claim writes nothing more.
            if (own?.RunningUtc == null && own?.Progress == null) return;
            lock (_memberWriteLock)
            {
                if (TryWriteMember(own! with { RunningUtc = null, Progress = null, CurrentFolder = null })
                    == false) return;
            }
            Refresh(true);
        }
        catch
        {
            // Nothing to clear or a transient write error; a dead claim still goes stale.
        }
    }

    // Writes the run's result into this computer's member file and ends its running
    // claim; the file and byte counts change only on success.
    void WriteResult(string result, long files, long bytes, List<CloudFolderResult>? folders = null)
    {
        if (_memberFolder == null) return;
        try
        {
            CloudMember? own;
            lock (_lock) own = _own;
            if (own == null) return;
            bool ok = result == "ok";
            DateTime now = DateTime.UtcNow;
            lock (_memberWriteLock)
            {
                var next = own with
                {
                    UpdatedUtc = now, LastRunUtc = now, LastResult = result,
                    RunningUtc = null, Progress = null, CurrentFolder = null,
                    // A failed run keeps the last successful counts; the folder list is replaced
                    // only when one is given.
                    Files = ok ? files : own.Files,
                    Bytes = ok ? bytes : own.Bytes,
                    Folders = folders ?? own.Folders
                };
                TryWriteMember(next);
            }
        }
        catch (Exception ex)
        {
            LogOnce("could not write the cloud member file: " + ex.Message);
        }
        Refresh(true);
    }

    // The job that kills rclone children when the process dies. Created lazily; when it
    // cannot be created the children stay with the parent's job.
    static KillOnCloseJob? TryCreateJob()
    {
        // A failure to create the job leaves the rclone children in the parent process's job.
        try { return new KillOnCloseJob(); }
        catch { return null; }   // inside a job already: children stay with the parent's job
    }

    // Writes this PC's member file and returns whether it was written; the first failure
    // and the recovery are each logged once.
    bool TryWriteMember(CloudMember member)
    {
        var folder = _memberFolder;
        if (folder == null) return false;
        var failure = CloudMemberWrites.TryWrite(
            () => CloudMemberStore.Write(folder, member));
        if (failure == null)
        {
            var recovered = _memberWrites.Succeeded();
            if (recovered != null)
                FloSyncLog.WriteInfo("[FloSync] " + recovered);
            return true;
        }
        // Failed returns a line only for the first failure of a series, so the log does not fill
        // up while the folder is offline.
        string? line = _memberWrites.Failed(failure.Message);
        if (line != null) FloSyncLog.WriteWarn("[FloSync] " + line);
        return false;
    }

    void LogOnce(string msg)
    {
        // Only a change of message is logged; the same message twice in a row is written once.
        if (msg == _lastLogged) return;
        _lastLogged = msg;
        FloSyncLog.WriteWarn("[FloSync] " + msg);
    }

    public void Dispose()
    {
        try { _cts.Cancel(); } catch { /* ignore */ }
        try { _job?.Dispose(); } catch { /* ignore */ }
    }

    // ICloudDeleter for the FloDelete job: only the computer that runs this provider's
    // copy moves the deleted paths in the cloud.
    string ICloudDeleter.Name => CloudProviderInfo.DisplayName(_provider);

    // Whether this PC runs the provider's copy right now (connected and elected).
    public bool RunsCopyHere
    {
        get
        {
            Refresh();
            lock (_lock)
                return _hasToken && _electedNow;
        }
    }

    public async Task<CloudPathDeleteOutcome> DeletePathsEverywhereAsync(
        FloSyncFolder entry, IReadOnlyList<string> relativePaths,
        string requestId, CancellationToken ct)
    {
        // A test delete runner works even without rclone.
        if (!Installed && _opt.DeleteRunner == null)
            return new CloudPathDeleteOutcome(CloudDeleteStep.NotHere, "the cloud link is not installed here");
        bool runsHere;
        // A test can force whether this PC runs the copy; otherwise it is connected and elected
        // right now.
        if (_opt.RunsHereOverride is { } forced) runsHere = forced;
        else
        {
            Refresh(true);
            lock (_lock) runsHere = _hasToken && _electedNow;
        }
        // Only the computer that runs this provider's copy handles the delete.
        if (!runsHere)
            return new CloudPathDeleteOutcome(CloudDeleteStep.NotHere,
                "this computer does not run the " + CloudProviderInfo.DisplayName(_provider) + " copy");

        string workdir = WorkdirFor(entry);
        // The delete block is set before the run gate is tried, so the folder's runs are held even
        // when the delete is told to come back.
        try { CloudDeleteBlock.Set(workdir, requestId); }
        catch (Exception ex)
        {
            return new CloudPathDeleteOutcome(CloudDeleteStep.Failed,
                "the cloud runs of the folder could not be held: " + ex.Message);
        }
        // A busy gate marks the delete as waiting: runs stop after their current folder, and no
        // new run starts until the delete gets the gate or the wait limit passes.
        if (!await _runGate.WaitAsync(0, ct).ConfigureAwait(false))
        {
            // A sync is using this provider right now: it stops after its current
            // folder, and the delete is asked again.
            Interlocked.CompareExchange(ref _deleteWaitingSinceTicks, DateTime.UtcNow.Ticks, 0);
            return new CloudPathDeleteOutcome(CloudDeleteStep.Busy,
                "a " + CloudProviderInfo.DisplayName(_provider) + " sync is running on this computer; it stops after its "
                + "current folder and the delete goes next");
        }
        // Once the gate is held the waiting mark is cleared, so runs can start again after this
        // delete.
        Interlocked.Exchange(ref _deleteWaitingSinceTicks, 0);
        try
        {
            IReadOnlyDictionary<string, string> env;
            if (_opt.DeleteRunner != null)
            {
                env = new Dictionary<string, string>();
            }
            else
            {
                _tokens.AbsorbRefreshedToken(_provider);
                string? token = _tokens.LoadToken(_provider);
                if (token == null)
                    return new CloudPathDeleteOutcome(CloudDeleteStep.Failed,
                        "the saved sign-in could not be read");
                ApplyNasRoot(token);
                try
                {
                    env = RcloneCommands.BuildEnvironment(_provider, token, _tokens.LoadDrive(_provider),
                                                          _tokens.RunConfigPath(_provider));
                }
                catch (Exception ex)
                {
                    return new CloudPathDeleteOutcome(CloudDeleteStep.Failed, ex.Message);
                }
                _job ??= TryCreateJob();
            }
            DateTime time = DateTime.Now;
            int moved = 0;
            foreach (string rel in relativePaths)
            {
                List<string> args;
                try { args = RcloneCommands.MoveToVersionsArgs(entry.CloudName, rel, time, _cloudRoot); }
                catch (ArgumentException) { continue; }               // not a safe cloud path, skipped
                var r = _opt.DeleteRunner != null
                    ? await _opt.DeleteRunner(args, ct).ConfigureAwait(false)
                    : await RcloneRunner.RunAsync(_rcloneExe, args, env,
                                                    timeout: TimeSpan.FromMinutes(30), _job,
                                                    cancellationToken: ct).ConfigureAwait(false);
                if (r.Cancelled)
                    return new CloudPathDeleteOutcome(CloudDeleteStep.Failed, "cancelled");
                // Already gone is the desired state here.
                bool alreadyGone = r.ExitCode == 3
                                   || RcloneCommands.IsDirectoryNotFound(r.StdErr)
                                   || (r.StdErr ?? "").Contains("object not found", StringComparison.OrdinalIgnoreCase)
                                   || (r.StdErr ?? "").Contains("not found", StringComparison.OrdinalIgnoreCase);
                // The first real failure stops the delete; paths moved before it stay moved and
                // the listings are not changed.
                if (!r.Success && !alreadyGone)
                    return new CloudPathDeleteOutcome(CloudDeleteStep.Failed,
                        rel + ": " + RcloneCommands.SummarizeError(r.StdErr));
                if (r.Success) moved++;
            }
            // The paths leave the listings too, or the next run would upload them again.
            int dropped = CloudListings.DropPaths(workdir,
                relativePaths.Select(p => p.Replace('\\', '/')));
            if (_opt.DeleteRunner == null)
                _tokens.AbsorbRefreshedToken(_provider);
            FloSyncLog.WriteInfo("[FloSync] cloud (" + CloudProviderInfo.DisplayName(_provider)
                                 + " [" + entry.Name + "]): delete everywhere " + requestId + ": "
                                 + moved + " path(s) moved to the cloud's versions folder, " + dropped
                                 + " listing line(s) dropped.");
            return new CloudPathDeleteOutcome(CloudDeleteStep.Done,
                moved + " moved to " + CloudProviderInfo.DisplayName(_provider) + "'s versions folder");
        }
        finally
        {
            _runGate.Release();
        }
    }

    // Called by FloDelete when its delete is done: the folder's runs are released.
    public void ClearDeleteBlock(FloSyncFolder entry) => CloudDeleteBlock.Clear(WorkdirFor(entry));

    // The working folder of the given folder.
    public string WorkdirOf(FloSyncFolder entry) => WorkdirFor(entry);

    // Whether this copy covers the given folder here: this PC is elected, connected, and
    // the folder belongs to the run. Returns false on any trouble.
    public bool CoversFolderHere(string folderId)
    {
        if (!_electedNow || !Installed) return false;
        bool has;
        lock (_lock) has = _hasToken;
        if (!has) return false;
        try { return FoldersForRun().Any(f => string.Equals(f.Id, folderId, StringComparison.Ordinal)); }
        catch { return false; }
    }

    // The runner hands its sign-in on, in envelopes sealed with each waiting computer's
    // public key, so those computers can fetch the folders they need. Envelopes for
    // computers no longer waiting are taken back.
    void IssueFetchSignIns(string myDeviceId)
    {
        if (_opt.FetchTargets == null || _memberFolder == null) return;
        // Only the allocated runner hands it on, at most once per FetchIssueEvery.
        if (DateTime.UtcNow - _lastFetchIssueUtc < _opt.FetchIssueEvery) return;
        CloudAllocation? alloc;
        bool has;
        lock (_lock) { alloc = _alloc; has = _hasToken; }
        // Only the allocated runner with a token hands the sign-in on; a demand-elected PC never
        // does.
        if (alloc == null || !has || !CloudRunnerPolicy.IsRunner(alloc, myDeviceId)) return;
        _lastFetchIssueUtc = DateTime.UtcNow;
        {
            try
            {
                string? companyId = CloudCompanyMarker.ReadLocalId(_memberFolder);
                // Without a company marker there is no company id to bind into the envelope.
                if (companyId == null) return;                  // no marker here yet, nothing to bind to
                string handoverId = CloudFetchSignInPolicy.SignInId(alloc);
                // Targets are matched by device id in upper case; invalid ids, this device, and
                // invalid public keys are dropped, and for duplicates the first one is kept.
                var waiting = (_opt.FetchTargets() ?? Array.Empty<HandoverTarget>())
                    .Where(t => t != null
                                && FloSyncRegistry.IsValidDeviceId(t.DeviceId.ToUpperInvariant())
                                && !string.Equals(t.DeviceId, myDeviceId, StringComparison.OrdinalIgnoreCase)
                                && DeviceKeys.IsValidPublicKey(t.PublicKey))
                    .GroupBy(t => t.DeviceId.ToUpperInvariant())
                    .Select(g => g.First())
                    .ToList();
                var waitingIds = new HashSet<string>(
                    waiting.Select(t => t.DeviceId.ToUpperInvariant()), StringComparer.Ordinal);
                // The key each computer was handed the sign-in with is pinned.
                var pins = CloudFetchPins.Load(
                    CloudFetchPins.FileFor(_tokens.Folder, _provider), handoverId);
                string? token = null;
                CloudDriveInfo? drive = null;
                string ownerName = _opt.DeviceName?.Invoke(myDeviceId) ?? _user + " (" + _machine + ")";
                foreach (var target in waiting)
                {
                    string key = target.DeviceId.ToUpperInvariant();
                    string fp = DeviceKeys.Fingerprint(target.PublicKey);
                    // A computer whose key changed since it was pinned gets nothing; said
                    // once per key.
                    if (pins.CheckKey(key, fp) == CloudFetchPins.Check.Changed)
                    {
                        if (_fetchKeyChangeLogged.Add(handoverId + "|" + key + "|" + fp))
                            FloSyncLog.WriteWarn("[FloSync] cloud (" + CloudProviderInfo.DisplayName(_provider)
                                                 + "): the key of " + target.Name
                                                 + " changed since it was handed the " + CloudFetchDecider.SignInWord(_provider)
                                                 + ". Nothing is handed to it until the owner connects "
                                                 + CloudProviderInfo.DisplayName(_provider) + " again.");
                        continue;
                    }
                    // A current status of that computer ends the hand-on for it.
                    if (CloudFetchSignInPolicy.HasCurrent(
                        CloudFetchSignInStore.ReadStatus(_memberFolder, key), alloc))
                    {
                        pins.Pin(key, fp);
                        continue;
                    }
                    var existing = CloudHandoverEnvelope.ParseMeta(
                        CloudFetchSignInStore.Read(_memberFolder, key));
                    // An envelope is written again only when the provider, sign-in id, key
                    // fingerprint or sending device changed.
                    if (existing != null
                        && existing.Provider == _provider
                        && string.Equals(existing.HandoverId, handoverId, StringComparison.Ordinal)
                        && string.Equals(existing.TargetFingerprint, fp, StringComparison.Ordinal)
                        && string.Equals(existing.FromDeviceId, myDeviceId,
                                         StringComparison.OrdinalIgnoreCase))
                        continue;                                 // this envelope is already written for it
                    // The token and drive are read at most once per call, and only when an
                    // envelope is needed.
                    token ??= _tokens.LoadToken(_provider);
                    if (token == null) return;                   // sign-in gone: the next run writes one
                    drive ??= _tokens.LoadDrive(_provider);
                    var meta = new HandoverMeta(_provider, handoverId, key, fp,
                                                myDeviceId, ownerName, DateTime.UtcNow);
                    string envelopeJson = CloudHandoverEnvelope.Seal(
                        new HandoverPayload(token, drive, companyId), meta, target.PublicKey);
                    CloudFetchSignInStore.Write(_memberFolder, key, envelopeJson);
                    pins.Pin(key, fp);
                    FloSyncLog.WriteInfo("[FloSync] cloud (" + CloudProviderInfo.DisplayName(_provider)
                                         + "): the " + CloudFetchDecider.SignInWord(_provider)
                                         + " was handed on to " + target.Name
                                         + ", so it can fetch the folders the server does not hold.");
                }
                // Pins are saved only when the loop finishes; an early return or an error drops
                // the new pins.
                pins.Save();
                // Envelopes for computers that are no longer waiting are taken back.
                foreach (string id in CloudFetchSignInStore.Waiting(_memberFolder))
                {
                    if (waitingIds.Contains(id)) continue;
                    if (CloudFetchSignInStore.Delete(_memberFolder, id))
                        FloSyncLog.WriteInfo("[FloSync] cloud (" + CloudProviderInfo.DisplayName(_provider)
                                             + "): a waiting " + CloudFetchDecider.SignInWord(_provider)
                                             + " was taken back, that computer no longer needs it.");
                }
            }
            catch (Exception ex)
            {
                LogOnce("the " + CloudFetchDecider.SignInWord(_provider) + " could not be handed on: " + ex.Message);
            }
        }
    }

    // The result of the Google Drive sign-in key check: whether the key changed, the new
    // client id and account email, and a refusal text when the sign-in must not be used.
    sealed record KeyCheck(bool Changed, string? ClientId, string? Email, string? Refusal);

    async Task<KeyCheck> CheckKeyAsync(string token, CancellationToken ct)
    {
        if (_provider != CloudProvider.GoogleDrive || _memberFolder == null)
            return new KeyCheck(false, null, null, null);
        string? clientId = CloudListingsKey.ClientIdOf(_provider, token);
        bool changed = CloudCompanyMarker.KeyChanged(
            CloudCompanyMarker.ReadLocalClientId(_memberFolder), clientId);
        // With no key change and no client id in the token there is nothing to check.
        if (!changed && clientId == null) return new KeyCheck(false, null, null, null);
        string? email = await ReadAccountEmailAsync(token, ct).ConfigureAwait(false);
        if (email == null)
        {
            FloSyncLog.WriteWarn("[FloSync] cloud (" + CloudProviderInfo.DisplayName(_provider)
                                 + "): the Google account's email could not be read, nothing was changed.");
            // A missing email is always a refusal, so a key change is never accepted without
            // checking the account.
            return new KeyCheck(changed, clientId, null,
                "Could not check the Google account: its email address could not be read. "
                + "Nothing was changed. Try again in a minute.");
        }
        string? refusal = CloudCompanyMarker.CheckEmail(changed,
            CloudCompanyMarker.ReadLocalEmail(_memberFolder), email);
        if (refusal != null)
            FloSyncLog.WriteWarn("[FloSync] cloud (" + CloudProviderInfo.DisplayName(_provider)
                                 + ") refused: different account (another Google account after the key change).");
        return new KeyCheck(changed, clientId, email, refusal);
    }

    // The account's email address from the Google Drive about call. A failure reads as
    // "not verifiable", never as a match.
    async Task<string?> ReadAccountEmailAsync(string tokenJson, CancellationToken ct)
    {
        string? access = RcloneCommands.AccessTokenOf(tokenJson);
        if (string.IsNullOrEmpty(access)) return null;
        try
        {
            string body;
            if (_opt.AccountEmailGet != null)
            {
                body = await _opt.AccountEmailGet(access, ct).ConfigureAwait(false);
            }
            else
            {
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get,
                    "https://www.googleapis.com/drive/v3/about?fields=user(emailAddress)");
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", access);
                using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return null;
                body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            }
            return CloudCompanyMarker.ParseAboutEmail(body);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }
    }

    // Records the Google Drive sign-in key and account email in the company marker once
    // the account was allowed.
    void RecordKey(KeyCheck key, CloudAccountResult acct)
    {
        // The key is recorded only for Google Drive and only after the account was allowed.
        if (_provider != CloudProvider.GoogleDrive || _memberFolder == null || !acct.Allowed) return;
        try { CloudCompanyMarker.WriteLocalKey(_memberFolder, _provider, key.ClientId, key.Email); }
        catch (Exception ex)
        {
            FloSyncLog.WriteWarn("[FloSync] cloud (" + CloudProviderInfo.DisplayName(_provider)
                                 + "): the sign-in key could not be recorded in the company file: "
                                 + ex.Message);
        }
    }

    static string WithKeyText(CloudAccountResult acct, string message)
        => acct.Outcome != CloudAccountOutcome.KeyChanged
            ? message
            : "Google Drive is now used with Syderio's own key. Google keeps files made with the old key "
              + "apart, so Syderio starts a new copy and uploads everything once. Your older copy stays "
              + "in Google Drive (a second folder named FloDrive) until you delete it. " + message;

    // Records the key of the current sync listings before the sign-in is replaced.
    bool BeforeSignInReplaced()
    {
        try
        {
            CloudListingsKey.BeforeReplace(_tokens.Folder, _provider, _tokens.LoadToken(_provider));
            return true;
        }
        catch (Exception ex)
        {
            FloSyncLog.WriteWarn("[FloSync] cloud (" + CloudProviderInfo.DisplayName(_provider)
                                 + "): the key of the sync listings could not be recorded: " + ex.Message);
            return false;
        }
    }

    void TryResetForKey(string token)
    {
        // A sync holds the gate: the listings are reset at the next run instead.
        if (!_runGate.Wait(0)) return;
        try { ResetIfKeyChanged(token); }
        finally { _runGate.Release(); }
    }

    string? ResetIfKeyChanged(string token)
    {
        string? newKey = CloudListingsKey.ClientIdOf(_provider, token);
        int discarded;
        try
        {
            // With an unchanged key the listings stay as they are and nothing is reset.
            if (!CloudListingsKey.Changed(_tokens.Folder, _provider, token))
                return null;
            discarded = CloudListingsKey.Discard(_tokens.Folder, _provider, newKey);
        }
        catch (Exception ex)
        {
            // Fails SAFE: the old listings stay in place, so nothing can be compared
            // against files from the other key; the next run tries again.
            return "the old sync listings could not be removed after the change of the "
                   + CloudCompanyMarker.AccountWord(_provider)
                   + " sign-in key (" + ex.Message + "). Nothing was synced";
        }
        // After a discard, all folder states, root-move offers and pending conflicts start over,
        // so nothing from the old listings is used again.
        _folderStates.Clear();
        _movedDone.Clear();
        _movedRoot = false;
        lock (_lock) _pendingConflicts.Clear();
        if (_memberFolder != null)
        {
            // This computer's member file starts over with no last result and no counts.
            Refresh(force: true);
            CloudMember? member;
            lock (_lock) member = _own;
            if (member != null)
                lock (_memberWriteLock)
                {
                    // A write failure here is logged by TryWriteMember and does not stop the
                    // reset.
                    TryWriteMember(member with
                    {
                        UpdatedUtc = DateTime.UtcNow, LastRunUtc = null, LastResult = "",
                        Files = 0, Bytes = 0, Folders = null, Progress = null
                    });
                }
            Refresh(force: true);
        }
        FloSyncLog.WriteInfo("[FloSync] cloud (" + CloudProviderInfo.DisplayName(_provider)
                             + "): the sign-in uses another key than this computer's sync listings. The "
                             + "listings of " + discarded + " folder(s) were discarded: every folder is uploaded "
                             + "once as a fresh copy (one way up, nothing on this computer is changed or deleted).");
        return null;
    }


    IReadOnlyList<HandoverTarget> Candidates() => _opt.Candidates?.Invoke() ?? Array.Empty<HandoverTarget>();

    // Checks the network storage details once; a test replaces the check through the
    // options.
    public async Task<NasCheckResult> CheckNasAsync(NasCredential cred, CancellationToken ct = default)
    {
        if (!CloudProviderInfo.IsNetworkStorage(_provider))
            return new NasCheckResult(false, "This is not a network storage.");
        if (_opt.NasCheck != null) return await _opt.NasCheck(cred, ct).ConfigureAwait(false);
        if (!Installed) return new NasCheckResult(false, "Cloud link not installed on this PC");
        _job ??= TryCreateJob();
        Directory.CreateDirectory(_tokens.Folder);
        return await NasCheck.CheckAsync(_rcloneExe, cred, _tokens.NoConfigPath, _job, ct).ConfigureAwait(false);
    }

    // Company network storage: the owner types the details, the storage is checked once,
    // and then the company connect runs with the storage details in place of a sign-in
    // and the storage's own root folder.
    public async Task<CloudConnectResult> ConnectNasAsync(bool isOwner, NasCredential cred,
        Func<IReadOnlyList<HandoverTarget>, CancellationToken, Task<HandoverTarget?>> choose,
        CancellationToken ct = default)
    {
        if (!CloudProviderInfo.IsNetworkStorage(_provider))
            return new CloudConnectResult(false, "This is not a network storage.");
        if (!CloudAllocationStore.CanAllocate(isOwner))
            return new CloudConnectResult(false, "Only the company owner can connect the company network storage.");
        if (!Installed) return new CloudConnectResult(false, "Cloud link not installed on this PC");
        if (_syncing) return new CloudConnectResult(false, "A sync is running right now. Try again in a minute.");
        NasCheckResult chk;
        try { chk = await CheckNasAsync(cred, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return new CloudConnectResult(false, "The check was cancelled."); }
        if (!chk.Ok) return new CloudConnectResult(false, chk.Message);
        // The root is restored afterwards, so a failed or refused connect does not change it.
        string keepRoot = _cloudRoot;
        _pendingNas = cred.ToJson();
        // An explicit root from the options always wins over the root of the storage.
        if (_opt.CloudRoot == null) _cloudRoot = cred.CloudRoot;   // a test keeps its own root
        try { return await ConnectCompanyAsync(isOwner, choose, ct).ConfigureAwait(false); }
        finally
        {
            _pendingNas = null;
            _cloudRoot = keepRoot;
        }
    }

    // A PC that uses the company's network storage uses that storage's root folder.
    void ApplyNasRoot(string credentialJson)
    {
        // A root from the options is never replaced.
        if (!CloudProviderInfo.IsNetworkStorage(_provider) || _opt.CloudRoot != null) return;
        var cred = NasCredential.Parse(credentialJson);
        if (cred != null) _cloudRoot = cred.CloudRoot;
    }

    // The company's storage as this PC knows it, for the owner's display.
    public NasCredential? SavedNas()
        => CloudProviderInfo.IsNetworkStorage(_provider)
           ? NasCredential.Parse(_tokens.LoadToken(_provider)) : null;
}
