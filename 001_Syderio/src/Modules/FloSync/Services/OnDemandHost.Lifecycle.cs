/*
 * Hosts the files-on-demand mode for one synced folder. At start-up it picks one course: migrate
 * the folder into a store and view pair, carry on a return to a plain folder that is under way,
 * stay plain, or block. Once the store is in use, it runs the engine that serves the view from the
 * store. Callers run PrepareAsync first, which sets the shared flags for store use, blocking and
 * reversing. WriteInitialIgnore and StartEngineAsync then act only when the store is in use,
 * nothing is blocked and the health check passes. While reversing, AdvanceReturnAsync steps the
 * reversal, ApplyReversal maps its saved phase and outcome back onto the flags and status, and the
 * nested step class makes the Syncthing calls both processes ask for.
 */
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

public sealed class OnDemandHost : IDisposable
{
    readonly OnDemandPaths _p;
    readonly OnDemandHostOptions _o;
    readonly string _migrationFile;
    readonly string _statePath;
    OnDemandEngine? _engine;
    CloudFilesRoot? _root;
    /// <summary>
    /// Set from a Ready migration result or, in retired mode, from the saved migration or reversal
    /// state; it keys the saved state file and goes into the engine options.
    /// </summary>
    string? _migrationId;
    volatile bool _useStore;
    volatile bool _blocked;
    volatile bool _reversing;
    /// <summary>
    /// Failed reversal steps so far; once it reaches ReverseMaxFailures, AdvanceReversalAsync makes
    /// no further attempts in this host.
    /// </summary>
    int _reverseFailures;
    /// <summary>
    /// Start of the current run of Waiting outcomes; a Working or Failed outcome resets it to null.
    /// </summary>
    DateTime? _reverseWaitSince;
    /// <summary>
    /// Set when the wait limit runs out; nothing in this class clears it, so this host makes no
    /// more reversal steps.
    /// </summary>
    bool _reverseGaveUp;
    /// <summary>
    /// Failed clean-ups of the old internal folder; once it reaches ReverseMaxFailures,
    /// PreparePlain no longer tries.
    /// </summary>
    int _leftoverFailures;
    /// <summary>
    /// 0 means the view has not been checked yet, 1 that it looked plain, 2 that it looked like a
    /// placeholder folder; once a check has run, the answer is kept for this host.
    /// </summary>
    int _placeholderCheck;
    /// <summary>
    /// Passed to each migration run; the first rollback turns it false and it stays false for this
    /// host.
    /// </summary>
    bool _retryAfterRollback = true;
    string _status = "Files on demand: starting";
    string _lastLogged = "";
    /// <summary>
    /// Earliest time for the next reversal step after a failure; MinValue lets the first attempt
    /// run at once.
    /// </summary>
    DateTime _nextReverseAttemptUtc = DateTime.MinValue;
    /// <summary>
    /// Set at the end of PreparePlain; PlainReady also requires that nothing is blocked and the
    /// store and reversal are not in use.
    /// </summary>
    volatile bool _plainReady;
    /// <summary>
    /// While true, CloudInfo reports keep-all as not in effect. It is set when the view is stopped
    /// for the switch and while the reversal phase is Switching, and cleared by PreparePlain.
    /// </summary>
    volatile bool _holdCloud;

    public OnDemandHost(OnDemandPaths paths, OnDemandHostOptions options)
    {
        _p = paths;
        _o = options;
        _migrationFile = OnDemandMigration.StateFileIn(paths.StateFolder);
        _statePath = System.IO.Path.Combine(paths.StateFolder, "state.json");
    }

    public static OnDemandHost ForSite(FloSyncSite site, OnDemandHostOptions? options = null)
    {
        // Only a desktop site with a store, recycle and state folder can host the mode; any other
        // site fails here rather than getting a host with missing paths.
        if (site.Kind != FloSyncSiteKind.Desktop
            || site.StoreFolderPath is null
            || site.RecycleFolder is null
            || site.OnDemandStateFolder is null)
        {
            throw new InvalidOperationException("this site has no files on demand");
        }
        var o = options ?? new OnDemandHostOptions();
        // The options are copied so the store, view, recycle and internal-root checks are always
        // this site's path guards, whatever callbacks the caller passed; every other setting is
        // kept as given.
        o = new OnDemandHostOptions
        {
            Healthy = o.Healthy,
            Enabled = o.Enabled,
            KeepAll = o.KeepAll,
            Engine = o.Engine,
            FetchTimeout = o.FetchTimeout,
            ProviderName = o.ProviderName,
            ProviderId = o.ProviderId,
            TwoFolderModeRetired = o.TwoFolderModeRetired,
            PlaceholdersAllowedInPlainFolder = o.PlaceholdersAllowedInPlainFolder,
            FreeSpace = o.FreeSpace,
            ReverseBudget = o.ReverseBudget,
            ReverseWaitLimit = o.ReverseWaitLimit,
            ReverseMaxFailures = o.ReverseMaxFailures,
            ReverseRetryAfter = o.ReverseRetryAfter,
            StoreAllowed = p => FloSyncPathGuard.IsAllowedStorePath(p, site),
            ViewAllowed = p => FloSyncPathGuard.IsAllowedFolderPath(p, site),
            RecycleAllowed = p => FloSyncPathGuard.IsAllowedRecycleRoot(p, site),
            InternalRoot = CompanyDrive.Current.LegacyInternalRoot,
            InternalRootAllowed = p => FloSyncPathGuard.IsAllowedInternalRoot(p, site)
        };
        var paths = new OnDemandPaths(site.FolderPath, site.StoreFolderPath, site.RecycleFolder,
            site.OnDemandStateFolder, "flosync-test", CompanyDrive.Current.LegacyInternalRoot);
        return new OnDemandHost(paths, o);
    }

    public string ViewFolder => _p.ViewFolder;
    public string StoreFolder => _p.StoreFolder;
    public bool UseStore => _useStore;
    public bool Blocked => _blocked;
    /// <summary>
    /// True only after PreparePlain finished and while the host is neither blocked, on the store
    /// nor reversing.
    /// </summary>
    public bool PlainReady => _plainReady && !_blocked && !_useStore && !_reversing;
    public OnDemandEngine? Engine => _engine;
    public bool EngineRunning => _engine is not null;
    public string StatusText => _status;

    /// <summary>
    /// Checked in this order, so blocked wins over a running engine, and a store in use without an
    /// engine reports Starting.
    /// </summary>
    public OnDemandMode Mode => _blocked ? OnDemandMode.Blocked
        : _engine is not null ? OnDemandMode.On
        : _useStore ? OnDemandMode.Starting
        : OnDemandMode.Off;

    public string? MigrationId => _migrationId;

    bool Healthy()
    {
        // A missing callback counts as healthy; one that throws counts as unhealthy.
        try { return _o.Healthy?.Invoke() ?? true; }
        catch { return false; }
    }

    bool Enabled()
    {
        // Unlike Healthy, a throwing callback counts as enabled, so a failed setting lookup does
        // not turn the mode off.
        try { return _o.Enabled?.Invoke() ?? true; }
        catch { return true; }
    }

    bool KeepAll()
    {
        // While returning to a plain folder every file is kept, whatever the setting says, so the
        // store fills up before the switch.
        if (_reversing)
        {
            return true;
        }
        try
        {
            return _o.KeepAll?.Invoke() ?? false;
        }
        catch
        {
            return false;
        }
    }

    public bool Reversing => _reversing;

    void LogOnce(string text)
    {
        // Only an exact repeat of the previous text is dropped; two messages that alternate are
        // both written every time.
        if (text == _lastLogged)
        {
            return;
        }
        _lastLogged = text;
        FloSyncLog.WriteWarn("[FloSync] " + text);
    }

    public async Task PrepareAsync(SyncthingApiClient api, CancellationToken ct)
    {
        // An unhealthy host changes nothing, so flags and status stay as they were.
        if (!Healthy())
        {
            return;
        }
        if (_o.TwoFolderModeRetired)
        {
            await PrepareRetiredAsync(api, ct).ConfigureAwait(false);
            return;
        }
        // The migration stops the view through Stop, which leaves _holdCloud untouched, unlike the
        // reversal's StopForSwitch.
        var steps = new SyncthingMigrationSteps(api, _p, _o, Stop);
        var migration = new OnDemandMigration(_p.ViewFolder, _p.StoreFolder, _migrationFile, steps,
            Healthy, FloSyncLog.WriteInfo, _o.FreeSpace);
        var pendingState = migration.ReadState();
        // A migration saved as Done, Moving or Moved is resumed without the enabled and path
        // checks below, so a switch under way is carried on even if the mode was turned off since.
        bool resume = pendingState?.Phase == "Done"
            || pendingState?.Phase == "Moving"
            || pendingState?.Phase == "Moved";
        if (!resume)
        {
            if (!Enabled())
            {
                // With the mode off, a store folder or placeholders in the view are on-demand
                // leftovers with no record here, so the host blocks instead of treating the folder
                // as plain.
                if (Directory.Exists(_p.StoreFolder)
                    || (Directory.Exists(_p.ViewFolder) && CloudFilesRoot.ContainsPlaceholders(_p.ViewFolder, 2000)))
                {
                    Block("Files on demand: blocked. The on-demand folders exist but this Windows user has no record of them. Ask Morgan.");
                    return;
                }
                // The company has the on-demand mode switched off: nothing to start.
                _blocked = false;
                _useStore = false;
                _status = "Files on demand: off";
                return;
            }
            // A guard returning false blocks; a missing guard lets the path through.
            if (_o.StoreAllowed?.Invoke(_p.StoreFolder) == false
                || _o.ViewAllowed?.Invoke(_p.ViewFolder) == false)
            {
                Block("Files on demand: blocked. The folder paths are not the allowed FloSync paths.");
                return;
            }
        }
        try
        {
            // The second argument is true on the first run and false after any rollback in this
            // host.
            var r = await migration.RunAsync(ct, _retryAfterRollback).ConfigureAwait(false);
            switch (r.Outcome)
            {
                case MigrationOutcome.Ready:
                    _blocked = false;
                    _useStore = true;
                    _migrationId = r.MigrationId;
                    // The saved state is keyed by migration id; an existing record with the same
                    // id is left as it is.
                    EnsureSavedState(r.MigrationId!);
                    // A running engine keeps its "on" status.
                    if (_engine is null)
                    {
                        _status = "Files on demand: starting";
                    }
                    break;
                case MigrationOutcome.NotStarted:
                    _useStore = false;
                    _status = "Files on demand: waiting (" + r.Message + ")";
                    LogOnce("files on demand not started: " + r.Message);
                    break;
                case MigrationOutcome.RolledBack:
                    _useStore = false;
                    // Later runs in this host pass false, so a rolled-back migration is not
                    // retried over and over.
                    _retryAfterRollback = false;
                    _status = "Files on demand: off (" + r.Message + ")";
                    LogOnce(r.Message);
                    break;
                default:
                    Block("Files on demand: blocked. " + r.Message);
                    break;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            LogOnce("files on demand set-up failed: " + ex.Message);
            _status = "Files on demand: could not start";
        }
    }

    void Block(string text)
    {
        // Blocking also drops store use, so WriteInitialIgnore, StartEngineAsync and CloudInfo all
        // stand down.
        _blocked = true;
        _useStore = false;
        _status = text;
        LogOnce(text);
    }

    OnDemandReversal MakeReversal(IReversalSteps steps)
    {
        // Without a known root it falls back to the store's grandparent: for a store at
        // C:\a\b\store\ the trailing backslash is trimmed, the parent is C:\a\b, and the root is
        // C:\a.
        string internalRoot = _p.InternalRoot ?? _o.InternalRoot
            ?? System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(_p.StoreFolder.TrimEnd('\\')))
            ?? throw new InvalidOperationException("the internal folder of the store is not known");
        var rp = new ReversalPaths(_p.ViewFolder, _p.StoreFolder, _p.RecycleFolder, internalRoot);
        var ro = new ReversalOptions
        {
            Healthy = Healthy, Log = FloSyncLog.WriteInfo, FreeSpace = _o.FreeSpace,
            InternalRootAllowed = _o.InternalRootAllowed
        };
        return new OnDemandReversal(rp, OnDemandReversal.StateFileIn(_p.StateFolder), _migrationFile, steps, ro);
    }

    void StopForSwitch()
    {
        // Hold the cloud report first, so CloudInfo does not report keep-all while the engine is
        // being torn down for the switch.
        _holdCloud = true;
        Stop();
    }

    // Used instead of the migration once the two-folder mode is retired: a switch already
    // under way is driven on, otherwise the folder is either returned or kept plain.
    async Task PrepareRetiredAsync(SyncthingApiClient api, CancellationToken ct)
    {
        // Cleared first so PlainReady stays false unless this run ends in PreparePlain.
        _plainReady = false;
        var steps = new SyncthingMigrationSteps(api, _p, _o, StopForSwitch);
        OnDemandReversal rev;
        try
        {
            // The reversal needs a known internal root; without one the host blocks.
            rev = MakeReversal(steps);
        }
        catch (Exception ex)
        {
            Block("Files on demand: blocked. " + ex.Message);
            return;
        }
        var migration = new OnDemandMigration(_p.ViewFolder, _p.StoreFolder, _migrationFile, steps,
            Healthy, null, null);
        var mState = migration.ReadState();
        var rState = rev.ReadState();
        string phase = rState?.Phase ?? "Idle";
        bool storeExists = Directory.Exists(_p.StoreFolder);
        // These phases mean the switch back to the plain folder has at least started, so the
        // reversal is driven on now and its saved phase sets the flags.
        bool historyOnDemand = phase is "Switching" or "Switched" or "Verified";
        if (historyOnDemand)
        {
            ReversalResult r;
            try
            {
                r = await rev.AdvanceAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                r = new ReversalResult(ReversalOutcome.Failed, ex.Message);
            }
            ApplyReversal(rev, r);
            return;
        }
        // Plain history means a store exists or the migration got as far as Done or Moved; a
        // reversal already Done overrides this, since the return is finished.
        bool historyPlain = storeExists || mState?.Phase is "Done" or "Moved";
        if (phase == "Done")
        {
            historyPlain = false;
        }
        if (!historyPlain)
        {
            // A store that reappears after a finished reversal is unexpected, so the host blocks
            // without touching it.
            if (phase == "Done" && storeExists)
            {
                Block("Files on demand: blocked. The old on-demand store came back after this PC returned to its plain folder. Ask Morgan.");
                return;
            }
            PreparePlain(rev, ct);
            return;
        }
        if (_o.StoreAllowed?.Invoke(_p.StoreFolder) == false
            || _o.ViewAllowed?.Invoke(_p.ViewFolder) == false)
        {
            Block("Files on demand: blocked. The folder paths are not the allowed FloSync paths.");
            return;
        }
        bool viewEmpty = !Directory.Exists(_p.ViewFolder)
            || !Directory.EnumerateFileSystemEntries(_p.ViewFolder).Any();
        // The store is taken over only with a record for it: a finished migration, a reversal in
        // Staging, or a migration that moved files out and left the view empty.
        bool recordable = mState?.Phase == "Done"
            || rState?.Phase == "Staging"
            || (mState?.Phase is "Moved" or "Moving" && viewEmpty);
        if (!recordable)
        {
            Block("Files on demand: blocked. The on-demand folders exist but this Windows user has no record of them. Ask Morgan.");
            return;
        }
        // Reached when only the migration record points at a store; a missing store blocks rather
        // than starting anything.
        if (!storeExists)
        {
            Block("Files on demand: blocked. The store folder " + _p.StoreFolder + " is missing; nothing was changed.");
            return;
        }
        // The first known id wins: the migration's, then the one already held, then the
        // reversal's, and only then a fresh one.
        _migrationId = mState?.Id ?? _migrationId ?? rState?.Id ?? Guid.NewGuid().ToString("N");
        EnsureSavedState(_migrationId);
        _blocked = false;
        _useStore = true;
        // Reversing makes KeepAll true, so once the engine starts it keeps every file, and
        // AdvanceReturnAsync then drives the reversal.
        _reversing = true;
        if (_engine is null)
        {
            _status = "Files on demand: going back to a normal folder (waiting for every file)";
        }
    }

    void PreparePlain(OnDemandReversal rev, CancellationToken ct)
    {
        _reversing = false;
        _useStore = false;
        _blocked = false;
        _holdCloud = false;
        _status = "Files on demand: off";
        // A view that still holds placeholders but has no store cannot be served plain, so it
        // blocks unless the options allow that.
        if (!_o.PlaceholdersAllowedInPlainFolder)
        {
            if (_placeholderCheck == 0 && Directory.Exists(_p.ViewFolder))
            {
                // A missing view leaves the check at 0, so it runs again on a later call.
                _placeholderCheck = LooksLikePlaceholderFolder(_p.ViewFolder) ? 2 : 1;
            }
            if (_placeholderCheck == 2)
            {
                Block("Files on demand: blocked. The folder holds placeholders but there is no store. Ask Morgan.");
                return;
            }
        }
        string? internalRoot = _p.InternalRoot ?? _o.InternalRoot;
        // Clean-up runs only when an internal root is known and exists, and only until
        // ReverseMaxFailures failed tries.
        if (internalRoot is not null && Directory.Exists(internalRoot)
            && _leftoverFailures < _o.ReverseMaxFailures)
        {
            try
            {
                var r = rev.CleanLeftovers(ct);
                if (r.Outcome == ReversalOutcome.Failed)
                {
                    _leftoverFailures++;
                    LogOnce("could not clear the old internal folder yet: " + r.Message);
                }
                else if (r.Note is not null)
                {
                    LogOnce(r.Note);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                _leftoverFailures++;
                LogOnce("could not clear the old internal folder yet: " + ex.Message);
            }
        }
        // Set even when the clean-up failed; a leftover internal folder does not hold back plain
        // mode.
        _plainReady = true;
    }

    static bool LooksLikePlaceholderFolder(string folder)
    {
        try
        {
            // The root's own placeholder check is tried first; the walk below is a second check on
            // the file attributes.
            if (CloudFilesRoot.ContainsPlaceholders(folder, 2000))
            {
                return true;
            }
            // A depth-first walk on its own stack that stops after 2000 entries in all, so a large
            // folder is only sampled.
            int n = 0;
            var stack = new Stack<string>();
            stack.Push(folder);
            while (stack.Count > 0 && n < 2000)
            {
                foreach (var info in new DirectoryInfo(stack.Pop()).EnumerateFileSystemInfos())
                {
                    if (++n > 2000)
                    {
                        break;
                    }
                    const int RecallOnOpen = 0x00040000;
                    const int RecallOnDataAccess = 0x00400000;
                    // An entry with either recall attribute is enough to call the whole folder a
                    // placeholder folder.
                    if (((int)info.Attributes & (RecallOnOpen | RecallOnDataAccess)) != 0)
                    {
                        return true;
                    }
                    // Directories that are reparse points are not entered, so links are not
                    // followed.
                    if ((info.Attributes & FileAttributes.Directory) != 0
                        && (info.Attributes & FileAttributes.ReparsePoint) == 0)
                    {
                        stack.Push(info.FullName);
                    }
                }
            }
        }
        catch
        {
        }
        // Reached when nothing was found or the walk threw, for example on an unreadable folder;
        // both count as no placeholders.
        return false;
    }

    public Task AdvanceReturnAsync(SyncthingApiClient api, CancellationToken ct)
        => AdvanceReversalAsync(api, ct);

    async Task AdvanceReversalAsync(SyncthingApiClient api, CancellationToken ct)
    {
        // Runs only during a return that is not blocked, healthy, and not given up after the wait
        // limit.
        if (!_reversing || _blocked || !Healthy() || _reverseGaveUp)
        {
            return;
        }
        // After a failure the next try waits until _nextReverseAttemptUtc; after
        // ReverseMaxFailures failures this host makes no more.
        if (_reverseFailures >= _o.ReverseMaxFailures || DateTime.UtcNow < _nextReverseAttemptUtc)
        {
            return;
        }
        var steps = new SyncthingMigrationSteps(api, _p, _o, StopForSwitch);
        OnDemandReversal rev;
        try
        {
            rev = MakeReversal(steps);
        }
        catch (Exception ex)
        {
            Block("Files on demand: blocked. " + ex.Message);
            return;
        }
        // The keep-everything ignore is only applied here while no engine is running.
        if (_engine is null)
        {
            try
            {
                // An empty wanted list with keepAll set; if this fails, it is only logged and the
                // reversal step still runs.
                await StoreIgnore.ApplyAsync(api, _p.FolderId, _p.StoreFolder, Array.Empty<string>(),
                    ct, onProgress: null, keepAll: true).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogOnce("could not apply the keep-everything ignore to the store: " + ex.Message);
            }
        }
        ReversalResult r;
        try
        {
            // Each step gets ReverseBudget; a thrown error becomes a Failed outcome so it counts
            // toward the retry limit.
            r = await rev.AdvanceAsync(ct, _o.ReverseBudget).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            r = new ReversalResult(ReversalOutcome.Failed, ex.Message);
        }
        ApplyReversal(rev, r);
    }

    void ApplyReversal(OnDemandReversal rev, ReversalResult r)
    {
        // The flags follow the phase the reversal saved, read back after the step, so even a step
        // that failed half way leaves them matching that phase.
        var phase = rev.ReadState()?.Phase ?? "Idle";
        _holdCloud = phase == "Switching";
        switch (phase)
        {
            case "Done":
                _reversing = false;
                _useStore = false;
                _blocked = false;
                _status = "Files on demand: off";
                break;
            case "Switched":
            case "Verified":
                // Back on the plain folder; the clean-up still waits for Syncthing.
                _reversing = false;
                _useStore = false;
                _blocked = false;
                _status = "Back to a normal folder, clean-up is waiting for Syncthing";
                break;
            // Switching returns before the outcome switch, so it neither counts failures nor
            // starts the wait clock; the host stays blocked until a later pass moves the phase on.
            case "Switching":
                _blocked = true;
                _useStore = false;
                _reversing = false;
                _status = "Files on demand: finishing the switch to the plain folder (" + r.Message + ")";
                LogOnce(_status);
                return;
            default:
                // Still on the way back to the plain folder.
                _blocked = false;
                _useStore = true;
                _reversing = true;
                break;
        }
        switch (r.Outcome)
        {
            case ReversalOutcome.Blocked:
                Block("Files on demand: blocked. " + r.Message);
                break;
            case ReversalOutcome.Waiting:
                // The clock starts at the first Waiting in a row; with a one-hour limit, Waiting
                // results at 10:00 and 11:05 give up at the second.
                if (_reverseWaitSince is null)
                {
                    _reverseWaitSince = DateTime.UtcNow;
                }
                if (DateTime.UtcNow - _reverseWaitSince.Value > _o.ReverseWaitLimit)
                {
                    _reverseGaveUp = true;
                    _status = "Files on demand: not every file arrived yet (" + r.Message + "), it is tried again at the next start";
                    LogOnce(_status);
                }
                else
                {
                    _status = "Files on demand: getting every file before going back to a normal folder (" + r.Message + ")";
                }
                break;
            case ReversalOutcome.Working:
                // Progress resets the wait clock, so only an unbroken stretch of waiting can reach
                // the limit.
                _reverseWaitSince = null;
                _status = "Files on demand: going back to a normal folder, " + r.Message;
                break;
            case ReversalOutcome.Failed:
                _reverseFailures++;
                // Without a callback, the first failure waits 5 minutes and each later one 30; the
                // callback gets the failure count so far.
                _nextReverseAttemptUtc = DateTime.UtcNow + (_o.ReverseRetryAfter?.Invoke(_reverseFailures)
                    ?? (_reverseFailures == 1 ? TimeSpan.FromMinutes(5) : TimeSpan.FromMinutes(30)));
                _reverseWaitSince = null;
                _status = "Files on demand: could not go back to a normal folder yet (" + r.Message + "), it stays as it is";
                LogOnce(_status);
                break;
        }
    }

    void EnsureSavedState(string migrationId)
    {
        // The state file is read first; a record for the same migration id means nothing needs
        // writing.
        var existing = OnDemandStateStore.Load(_statePath);
        if (existing.Status == StateLoadStatus.Ok && string.Equals(existing.State!.MigrationId, migrationId, StringComparison.Ordinal))
        {
            return;
        }
        // A state file that is there but could not be read, nor set aside, is not written over.
        if (existing.Status == StateLoadStatus.Corrupt && existing.CorruptCopy is null) return;
        // Entries wanted under an earlier migration are kept, and entries seeded from the files
        // already in the store are added.
        var wanted = new List<string>(existing.Status == StateLoadStatus.Ok ? existing.State!.Wanted : new List<string>());
        wanted.AddRange(OnDemandSeed.Build(_p.StoreFolder, StoreIgnore.DefaultSitePatterns, 3000));
        var state = new OnDemandSavedState
        {
            MigrationId = migrationId,
            Wanted = wanted.Distinct(StringComparer.OrdinalIgnoreCase).ToList()
        };
        // Save reports success as a bool; only a successful write is logged.
        if (OnDemandStateStore.Save(state, _statePath))
        {
            FloSyncLog.WriteInfo("[FloSync] on-demand state created: " + state.Wanted.Count + " wanted entries from the files already in the store.");
        }
    }

    // Writes the store's .stignore in the on-demand form unless it already has that form.
    public void WriteInitialIgnore()
    {
        if (!_useStore || _blocked || !Healthy())
        {
            return;
        }
        try
        {
            // A missing ignore file reads as empty text, so the marker checks below find nothing.
            var current = StignoreWriter.Read(Path.Combine(_p.StoreFolder, ".stignore")) ?? "";
            // Either marker means the file already has the on-demand form: the wanted-list form or
            // the keep-every-file form.
            if (current.Contains("// flosync on-demand store: wanted files below, everything else is ignored")
                || current.Contains("// flosync on-demand store: keeps every file"))
            {
                return;
            }
            // If the saved state cannot be loaded, the resulting exception lands in the catch
            // below and is only logged.
            var wanted = OnDemandStateStore.Load(_statePath).State!.Wanted;
            // KeepAll is forced true while reversing, so the file written then keeps every file.
            StoreIgnore.WriteAtomic(_p.StoreFolder, StoreIgnore.Build(wanted, current, null, null, KeepAll()));
            FloSyncLog.WriteInfo("[FloSync] store .stignore written in the on-demand form.");
        }
        catch (Exception ex)
        {
            LogOnce("could not write the store .stignore: " + ex.Message);
        }
    }

    public async Task StartEngineAsync(SyncthingApiClient api, CancellationToken ct)
    {
        if (!_useStore || _blocked || !Healthy())
        {
            return;
        }
        // Starting the engine comes first, so a reversal step runs with the engine already serving
        // the view.
        StartEngineCore(api);
        if (_reversing)
        {
            await AdvanceReversalAsync(api, ct).ConfigureAwait(false);
        }
    }

    void StartEngineCore(SyncthingApiClient api)
    {
        // An engine that is already running only has its keep-all setting refreshed.
        if (_engine is not null)
        {
            _engine.KeepAll = KeepAll();
            return;
        }
        OnDemandEngine? engine = null;
        CloudFilesRoot? root = null;
        try
        {
            // Tuning values come from the caller, but the state path, migration id, recycle folder
            // and checks always come from this host.
            var baseOpts = _o.Engine ?? new OnDemandOptions();
            var opts = new OnDemandOptions
            {
                HydrateTimeout = baseOpts.HydrateTimeout,
                HydratePoll = baseOpts.HydratePoll,
                ReconcileInterval = baseOpts.ReconcileInterval,
                Debounce = baseOpts.Debounce,
                QuietPeriod = baseOpts.QuietPeriod,
                SitePatterns = baseOpts.SitePatterns,
                DeleteWarnAfter = baseOpts.DeleteWarnAfter,
                MassDeleteFloor = baseOpts.MassDeleteFloor,
                StatePath = _statePath,
                MigrationId = _migrationId,
                RecycleRoot = _p.RecycleFolder,
                RecycleAllowed = RecycleAllowedNow,
                Healthy = Healthy
            };
            engine = new OnDemandEngine(api, _p.FolderId, _p.StoreFolder, _p.ViewFolder, opts) { KeepAll = KeepAll() };
            // The view is registered and connected before the engine starts, since the engine
            // serves requests that come through the root.
            CloudFilesRoot.Register(_p.ViewFolder, _o.ProviderName, _o.ProviderId, "1.0");
            root = CloudFilesRoot.Connect(_p.ViewFolder, engine.Source, _o.FetchTimeout);
            engine.Attach(root);
            engine.Start();
            // Fields are set only once every step has succeeded, so a half-built engine is never
            // seen through Engine or Mode.
            _engine = engine;
            _root = root;
            _status = "Files on demand: on";
            FloSyncLog.WriteInfo("[FloSync] files on demand started (view " + _p.ViewFolder + ", store " + _p.StoreFolder + ").");
        }
        catch (Exception ex)
        {
            // On failure, whatever was built is disposed and the fields stay null, so a later call
            // can try again.
            try { engine?.Dispose(); } catch { }
            try { root?.Dispose(); } catch { }
            _status = "Files on demand: could not start";
            LogOnce("files on demand could not start: " + ex.Message);
        }
    }

    bool RecycleAllowedNow()
    {
        // Checked each time the engine asks, so it follows later changes to store use and
        // blocking.
        return _useStore && !_blocked && (_o.RecycleAllowed?.Invoke(_p.RecycleFolder) ?? true);
    }

    // Called after the keep-all-files setting changed.
    public void ApplySettings()
    {
        var engine = _engine;
        if (engine is not null)
        {
            // Read once into a local so a Stop on another path cannot clear the field between the
            // check and the use.
            engine.KeepAll = KeepAll();
        }
    }

    // Null while the store is not in use.
    public OnDemandCloudInfo? CloudInfo()
    {
        if (!_useStore || _blocked)
        {
            return null;
        }
        var engine = _engine;
        return new OnDemandCloudInfo(_p.StoreFolder,
            engine is not null && engine.KeepAll && engine.KeepAllApplied && !_holdCloud);
    }

    public void Stop()
    {
        // Fields are cleared before disposal, so EngineRunning and Mode report no engine while the
        // teardown runs.
        var engine = _engine;
        var root = _root;
        _engine = null;
        _root = null;
        if (engine is not null)
        {
            // Waits at most 8 seconds for the engine to dispose; after that the host carries on
            // while the disposal finishes on a pool thread.
            try { Task.Run(engine.Dispose).Wait(TimeSpan.FromSeconds(8)); }
            catch { }
        }
        try { root?.Dispose(); }
        catch { }
        // A host still on the store drops back to "starting", since a later StartEngineAsync can
        // bring the engine back.
        if (_useStore && !_blocked)
        {
            _status = "Files on demand: starting";
        }
    }

    public void Dispose() => Stop();

    // The Syncthing operations that the migration and the reversal need.
    sealed class SyncthingMigrationSteps : IReversalSteps, IMigrationSteps
    {
        readonly SyncthingApiClient _api;
        readonly OnDemandPaths _p;
        readonly OnDemandHostOptions _o;
        /// <summary>
        /// Stop for a migration or StopForSwitch for a reversal, as chosen by the host.
        /// </summary>
        readonly Action _stopView;

        public SyncthingMigrationSteps(SyncthingApiClient api, OnDemandPaths p, OnDemandHostOptions o, Action stopView)
        {
            _api = api;
            _p = p;
            _o = o;
            _stopView = stopView;
        }

        public Task StopViewAsync(CancellationToken ct)
        {
            // The stop runs synchronously; the task is complete by the time it returns.
            _stopView();
            return Task.CompletedTask;
        }

        static long Num(JsonObject? o, string name)
        {
            try
            {
                // A missing field, a null object or a value that is not a whole number all read as
                // 0.
                return o?[name]?.GetValue<long>() ?? 0;
            }
            catch
            {
                return 0;
            }
        }

        public async Task<StoreStatus> GetStoreStatusAsync(CancellationToken ct)
        {
            // Ignore lines are read before the status, so a keep-everything ignore that has not
            // reached Syncthing is caught before the counts are trusted.
            var lines = await _api.GetIgnoreLinesAsync(_p.FolderId, ct).ConfigureAwait(false);
            var s = await _api.GetFolderStatusAsync(_p.FolderId, ct).ConfigureAwait(false);
            if (s is null)
            {
                return new StoreStatus(false, "Syncthing did not report the folder", 0, 0);
            }
            long localFiles = Num(s, "localFiles");
            long localDirs = Num(s, "localDirectories");
            // While a "*" line remains, the keep-everything ignore has not reached Syncthing.
            if (lines.Any(l => l.Trim() == "*"))
            {
                return new StoreStatus(false, "waiting for the keep-everything setting to reach Syncthing", localFiles, localDirs);
            }
            string errText = "";
            try
            {
                // An error field that is missing or not text counts as no error.
                errText = s["error"]?.GetValue<string>() ?? "";
            }
            catch
            {
            }
            if (errText.Length > 0)
            {
                return new StoreStatus(false, "Syncthing reports a problem with the folder: " + errText, localFiles, localDirs);
            }
            // With no total field, the four need counts are added, for example 3 files, 1 folder,
            // 0 links and 2 deletes make 6.
            long need = s["needTotalItems"] is not null
                ? Num(s, "needTotalItems")
                : Num(s, "needFiles") + Num(s, "needDirectories") + Num(s, "needSymlinks") + Num(s, "needDeletes");
            if (need > 0)
            {
                // Bytes become megabytes by integer division, so 5,000,000 bytes reads as 4 MB.
                return new StoreStatus(false, need + " files or folders are still to be downloaded (" + Num(s, "needBytes") / (1024 * 1024) + " MB)", localFiles, localDirs);
            }
            string state = "";
            try
            {
                state = s["state"]?.GetValue<string>() ?? "";
            }
            catch
            {
            }
            // Anything but idle, including an empty state, counts as not complete.
            if (state != "idle")
            {
                return new StoreStatus(false, "Syncthing is busy (" + (state.Length == 0 ? "unknown state" : state) + ")", localFiles, localDirs);
            }
            return new StoreStatus(true, "complete", localFiles, localDirs);
        }

        public async Task<RescanStatus> CheckRescanAsync(DateTime? requestedUtc, long expectedFiles, long expectedDirectories, CancellationToken ct)
        {
            // The first call asks Syncthing for a scan; later calls check its result.
            if (requestedUtc is null)
            {
                // The request time is taken before the call, so it also covers a scan that runs
                // past the client's timeout.
                var requested = DateTime.UtcNow;
                try
                {
                    await _api.ScanAsync(_p.FolderId, sub: null, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // A timeout that was not the caller's cancellation counts as a scan still
                    // running; the request time is returned, so the next call checks the status
                    // instead of asking again.
                    return new RescanStatus(false, false, "the scan of the plain folder is not over yet", requested);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Other failures return no request time, so the next call asks for the scan
                    // again.
                    return new RescanStatus(false, false, "Syncthing could not scan the plain folder yet: " + ex.Message, null);
                }
                requestedUtc = requested;
            }
            var s = await _api.GetFolderStatusAsync(_p.FolderId, ct).ConfigureAwait(false);
            if (s is null)
            {
                return new RescanStatus(false, false, "Syncthing did not report the folder", null);
            }
            string state = "";
            try
            {
                state = s["state"]?.GetValue<string>() ?? "";
            }
            catch
            {
            }
            if (state != "idle")
            {
                // The plain folder must be idle before the error and counts are looked at.
                return new RescanStatus(false, false, "Syncthing is still busy with the plain folder (" + state + ")", requestedUtc);
            }
            string err = "";
            try
            {
                err = s["error"]?.GetValue<string>() ?? "";
            }
            catch
            {
            }
            if (err.Length > 0)
            {
                return new RescanStatus(true, false, "Syncthing reports a problem with the plain folder: " + err, requestedUtc);
            }
            long localFiles = Num(s, "localFiles");
            long localDirs = Num(s, "localDirectories");
            // Counts are checked against a lower bound only, so 1,002 files against 1,000 expected
            // passes, while 998 fails.
            if (localFiles < expectedFiles)
            {
                return new RescanStatus(true, false, "Syncthing sees " + localFiles + " files in the plain folder but " + expectedFiles + " were expected", requestedUtc);
            }
            if (localDirs < expectedDirectories)
            {
                return new RescanStatus(true, false, "Syncthing sees " + localDirs + " folders in the plain folder but " + expectedDirectories + " were expected", requestedUtc);
            }
            return new RescanStatus(true, true, "clean", requestedUtc);
        }

        async Task<JsonObject?> FolderConfigAsync(CancellationToken ct)
        {
            var config = await _api.GetConfigAsync(ct).ConfigureAwait(false);
            var folders = config?["folders"] as JsonArray;
            // Finds the folder entry whose id matches this folder; null if the config or the entry
            // is missing.
            return folders?.OfType<JsonObject>().FirstOrDefault(f => f["id"]?.GetValue<string>() == _p.FolderId);
        }

        public async Task PauseFolderAsync(CancellationToken ct)
        {
            // A folder that Syncthing does not know is left alone rather than paused.
            if (await FolderConfigAsync(ct).ConfigureAwait(false) is null)
            {
                return;
            }
            await _api.SetFolderPausedAsync(_p.FolderId, true, ct).ConfigureAwait(false);
            // Give Syncthing a little time to settle after the pause.
            for (int i = 0; i < 20; i++)
            {
                string state = "";
                try
                {
                    var s = await _api.GetFolderStatusAsync(_p.FolderId, ct).ConfigureAwait(false);
                    state = s?["state"]?.GetValue<string>() ?? "";
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch
                {
                    break;
                }
                // At most 20 polls 500 ms apart, about ten seconds; a status that cannot be read
                // ends the wait early.
                bool settling = state is "scanning" or "cleaning" or "scan-waiting" or "sync-waiting"
                    or "syncing" or "sync-preparing" or "clean-waiting";
                if (!settling)
                {
                    break;
                }
                await Task.Delay(500, ct).ConfigureAwait(false);
            }
        }

        public async Task PointFolderAtAsync(string path, CancellationToken ct)
        {
            bool allowed;
            // Paths are compared after full-path resolution with trailing backslashes trimmed and
            // case ignored, so C:\X\Store\ and c:\x\store match.
            if (string.Equals(Path.GetFullPath(path).TrimEnd('\\'), Path.GetFullPath(_p.StoreFolder).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                allowed = _o.StoreAllowed?.Invoke(path) ?? true;
            }
            else if (string.Equals(Path.GetFullPath(path).TrimEnd('\\'), Path.GetFullPath(_p.ViewFolder).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                allowed = _o.ViewAllowed?.Invoke(path) ?? true;
            }
            else
            {
                // Any path other than the store or the view is refused outright.
                allowed = false;
            }
            if (!allowed)
            {
                throw new InvalidOperationException("FloSync refuses to point the folder at " + path);
            }
            var folder = await FolderConfigAsync(ct).ConfigureAwait(false);
            if (folder is null)
            {
                return;
            }
            // The folder's existing config is cloned and only the path and paused fields change,
            // so pointing the folder also resumes it.
            var body = (JsonObject)folder.DeepClone();
            body["path"] = path;
            body["paused"] = false;
            await _api.PutFolderAsync(_p.FolderId, body, ct).ConfigureAwait(false);
        }

        public void RegisterView(string viewPath)
        {
            // The same provider name, id and version string are used as when the host starts the
            // engine.
            CloudFilesRoot.Register(viewPath, _o.ProviderName, _o.ProviderId, "1.0");
        }

        public void UnregisterView(string viewPath)
        {
            try
            {
                // A failure to unregister is ignored.
                CloudFilesRoot.Unregister(viewPath);
            }
            catch
            {
            }
        }
    }
}
