/*
 * Keeps per-file locks current for connected local folders: a FileSystemWatcher per folder feeds
 * created, deleted and renamed paths into QueueArtifact, while System.Threading timers drive a
 * maintenance tick, a cloud poll, heartbeats, an own-close check and notices. The constructor
 * creates every timer disarmed. Start arms the maintenance, cloud and heartbeat timers after the
 * first folder refresh, and UpdatePollRates arms the own-close timer. Shared maps and sets are
 * guarded by _gate, and the two adjustable poll periods by _rateGate. UpdatePollRates recomputes
 * those periods after each tick from whether own or foreign lock state exists. Dispose stops the
 * timers, waits briefly for running ticks, then removes watchers and releases own locks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Microsoft.VisualBasic.FileIO;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Modules.FloSync.Services;
using Syderio.Services;
using Supabase.Postgrest.Exceptions;
using MessageBox = System.Windows.MessageBox;
using Timer = System.Threading.Timer;

namespace Syderio.Modules.FloDrive.Services
{
    // Keeps machine-local and cloud per-file locks up to date.
    public sealed partial class FloDriveLockWorker : IDisposable
    {
        private const string FlockExtension = ".flock";
        private const string ConnectionPacksKey = "FloDrive.ConnectionPacksJson";

        /// <summary>
        /// Guards _watched and the lock-state collections below. UpdatePollRates reads their counts
        /// under it so the own and foreign flags come from one consistent view.
        /// </summary>
        private readonly object _gate = new();
        /// <summary>
        /// Keyed by local folder path, ignoring case, so two spellings of one path share a single
        /// watcher.
        /// </summary>
        private readonly Dictionary<string, WatchedFolder> _watched = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _toasted = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _activeForeignLocks = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _revocationPrompted = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _skewWarnedFlocks = new(StringComparer.OrdinalIgnoreCase);
        private readonly SupabaseClient _supabase;
        private readonly SyderioDatabase _db;
        private readonly string _userName;
        private readonly string _flockOwnerKey;
        /// <summary>
        /// Stays 0 until LogCloudActiveOnce swaps it to 1, so the "cloud locks active" line is
        /// logged once per worker.
        /// </summary>
        private int _cloudActiveLogged;
        /// <summary>
        /// When set, this replaces the Supabase current user as the source of the id string that
        /// _userId parses.
        /// </summary>
        internal Func<string> CurrentUserIdSource { get; set; }
        private readonly bool _isTenantOwner;
        private readonly NotifyIcon _tray;
        private readonly Timer _timer;
        internal Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;
        private bool _disposed;
        /// <summary>
        /// Set to 1 while TickAsync runs. The Interlocked swap drops an overlapping timer callback
        /// instead of queueing it, and Dispose waits for it to return to 0.
        /// </summary>
        private int _polling;
        /// <summary>
        /// Starts as an empty snapshot with MinValue timestamps. UpdatePollRates reads it with
        /// Volatile.Read, and any row in it counts as foreign lock state.
        /// </summary>
        private FloDriveLockWorker.CloudSnapshot _cloud = new FloDriveLockWorker.CloudSnapshot(new Dictionary<string, FloDriveLockWorker.CloudLock>(StringComparer.OrdinalIgnoreCase), DateTimeOffset.MinValue, DateTimeOffset.MinValue);

        private readonly Timer _cloudTimer;
        private int _cloudPolling;
        private readonly Dictionary<string, DateTimeOffset> _markerLastSeen = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Guid> _cloudApplied = new(StringComparer.OrdinalIgnoreCase);
        private DateTime _lastCloudWarnUtc = DateTime.MinValue;
        /// <summary>
        /// Holds a boxed Guid so the resolved id can be published with one
        /// Interlocked.CompareExchange. Guid.Empty here means the id is not resolved yet.
        /// </summary>
        private object _userIdBox = Guid.Empty;
        private Guid _userId
        {
            // Returns the cached id when one is set. Otherwise it asks CurrentUserIdSource, or
            // Supabase's current user, and swallows any exception from that source. An unparsable
            // or empty result returns Guid.Empty without caching, so the next read tries again.
            get
            {
                var box = Volatile.Read(ref _userIdBox);
                if ((Guid)box != Guid.Empty) return (Guid)box;
                string text = null;
                try { text = CurrentUserIdSource != null ? CurrentUserIdSource() : _supabase?.CurrentUser?.Id; }
                catch { }
                if (!Guid.TryParse(text, out var resolved) || resolved == Guid.Empty) return Guid.Empty;
                // CompareExchange compares references against the box read at the top. If another
                // thread already stored an id, its value is kept, and the final read returns
                // whichever value won.
                Interlocked.CompareExchange(ref _userIdBox, resolved, box);
                LogCloudActiveOnce();
                return (Guid)Volatile.Read(ref _userIdBox);
            }
        }
        /// <summary>
        /// Reading this can trigger id resolution and the one-time "cloud locks active" log.
        /// </summary>
        internal bool HasCloudUser => _userId != Guid.Empty;

        private void LogCloudActiveOnce()
        {
            if (Interlocked.Exchange(ref _cloudActiveLogged, 1) == 0) Syderio.Helpers.Logger.Info($"[FloDriveLocks] cloud locks active for {_userName}.");
        }

        internal TimeSpan OwnClosePollPeriod
        {
            // Read under _rateGate because Start and UpdatePollRates write these periods under the
            // same lock.
            get { lock (_rateGate) return _ownClosePeriod; }
        }

        internal TimeSpan CloudPollPeriod
        {
            get { lock (_rateGate) return _cloudPeriod; }
        }

        /// <summary>
        /// Tests can substitute a scheduler here. When it is null, StartRecheck falls back to a
        /// one-shot Timer.
        /// </summary>
        internal Func<TimeSpan, Action, IDisposable> RecheckScheduler { get; set; }

        private IDisposable StartRecheck(TimeSpan due, Action run)
        {
            if (RecheckScheduler == null)
                return new Timer(_ => run(), null, due, Timeout.InfiniteTimeSpan);
            return RecheckScheduler(due, run);
        }

        private readonly Dictionary<string, Guid> _ownLockRows = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTimeOffset> _ownClosedSince = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, IDisposable> _ownReleaseTimers = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _releasing = new(StringComparer.OrdinalIgnoreCase);
        private readonly Timer _ownCloseTimer;
        private int _ownClosePolling;
        private TimeSpan _ownClosePeriod = Timeout.InfiniteTimeSpan;
        private TimeSpan _cloudPeriod = FloDriveLockPolicy.CloudPollIdle;
        private readonly object _rateGate = new();
        private bool _started;
        private readonly Dictionary<string, DateTimeOffset> _foreignAbsentSince = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, IDisposable> _foreignClearTimers = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ReleasedFlocks> _releasedFlocks = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// SweepFlocks runs on every 30th maintenance tick.
        /// </summary>
        internal const int SweepEveryTicks = 30;
        private readonly FileInUseNoticeTracker _fileInUse = new();
        private bool _noticeTimerOn;
        private bool _heartbeatColumnMissing;
        private DateTimeOffset _heartbeatColumnProbeAfter = DateTimeOffset.MinValue;
        private DateTimeOffset _claimRpcMissingUntil = DateTimeOffset.MinValue;
        private DateTimeOffset _heartbeatRpcMissingUntil = DateTimeOffset.MinValue;
        private readonly Timer _heartbeatTimer;
        private int _heartbeating;
        private readonly Timer _noticeTimer;
        private int _noticeRunning;
        private readonly Dictionary<string, string> _foreignLockOwners = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _noticeShown = new(StringComparer.OrdinalIgnoreCase);
        private int _heldFloSyncFolders;
        private int _unwatchedHeldFolders;
        private readonly HashSet<string> _foreignReadOnlyApplied;
        private List<string> _lastFloSyncFolders = new List<string>();
        private string _lastWatchedSummary = "";
        private readonly Dictionary<string, string> _ownFlocks = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _fabricatedMarkers = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Timer> _pendingFlocks = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts at 29, so the first TickAsync reaches 30 and sweeps at once, then counts from 0.
        /// </summary>
        private int _sweepTick = FloDriveLockWorker.SweepEveryTicks - 1;
        private DateTime? _lastIgnoreListCheckUtc;
        private readonly HashSet<string> _ignoreListTrayWarnedThisSession = new(StringComparer.OrdinalIgnoreCase);
        private readonly DateTime _startedUtc;
        private bool _startLogged;
        private DateTime? _lastCloudCheckUtc;
        private string _lastCloudCheckResult = "not yet";
        private DateTime _lastSummaryUtc = DateTime.UtcNow;
        private string _lastError;
        private DateTime? _inactiveSinceUtc;
        internal string WaitingFilePath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syderio", "flodrive-file-in-use-waiting.json");
        private bool _waitingLoaded;

        /// <summary>
        /// A blank userName falls back to the Windows user name. The flock owner key joins the user
        /// and machine names through SafeFlockName, so the same user on two PCs gets distinct keys.
        /// </summary>
        public FloDriveLockWorker(SupabaseClient supabase, SyderioDatabase db, string userName, Guid userId, bool isTenantOwner, NotifyIcon tray)
        {
            _supabase = supabase;
            _db = db;
            _userName = string.IsNullOrWhiteSpace(userName) ? Environment.UserName : userName.Trim();
            _flockOwnerKey = SafeFlockName(_userName + "@" + Environment.MachineName);
            _foreignReadOnlyApplied = LoadReadOnlyProvenance();
            // The id may be Guid.Empty here, for example before sign-in. In that case the _userId
            // getter resolves it lazily later.
            _userIdBox = userId;
            _isTenantOwner = isTenantOwner;
            _startedUtc = DateTime.UtcNow;
            _tray = tray;
            // Every timer starts with an infinite due time and fires nothing until Start or
            // UpdatePollRates calls Change. The async tick tasks are discarded, so TickAsync and
            // OwnCloseTickAsync catch and log their own exceptions.
            _timer = new Timer(_ => { _ = TickAsync(); }, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            _cloudTimer = new Timer(_ => { _ = PollCloudLocksAsync(); }, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            _noticeTimer = new Timer(_ => NoticeTick(),
                null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            _heartbeatTimer = new Timer(_ => { _ = HeartbeatTickAsync(); }, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            _ownCloseTimer = new Timer(_ => { _ = OwnCloseTickAsync(); }, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        public void Start()
        {
            // A disposed worker cannot be restarted, because its timers are already disposed.
            if (_disposed) return;
            RefreshWatchedFolders();
            _startLogged = true;

            int watchedCount;
            List<string> watchedNames;
            // The count and names are copied under _gate, and the logging happens after the lock
            // is released.
            lock (_gate) { watchedCount = _watched.Count; watchedNames = _watched.Values.Select(w => w.Folder.FolderName).ToList(); }
            if (watchedCount == 0)
                Syderio.Helpers.Logger.Warn("[FloDriveLocks] watching 0 folders — no file locking will happen on this PC (no connection packs selected, or their local folders are missing).");
            else
                Syderio.Helpers.Logger.Info($"[FloDriveLocks] watching {watchedCount} folder(s): {string.Join(", ", watchedNames)}");
            // The cloud can have no user yet at startup — sign-in may still be in progress.
            if (HasCloudUser) LogCloudActiveOnce(); else Syderio.Helpers.Logger.Info($"[FloDriveLocks] no signed-in user yet: cloud locks start as soon as the sign-in finishes.");

            // Dispose clears this only while it still holds this worker's delegate. Delegate
            // equality compares target and method, so a fresh method-group delegate still matches.
            FloSyncLockStateSource.Provider = CurrentState;

            // A failed startup IgnoreList check is only logged, and Start continues to arm the
            // timers.
            try { CheckIgnoreListsIfDue(); }
            catch (Exception ignore) { Syderio.Helpers.Logger.Warn($"[FloDriveLocks] startup IgnoreList check failed: {ignore.Message}"); }

            // First maintenance tick after 5 s, then every PollInterval. The cloud poll starts at
            // 7 s and heartbeats at 10 s, so the first runs are staggered.
            _timer.Change(TimeSpan.FromSeconds(5), PollInterval);
            lock (_rateGate)
            {
                // _started and the baseline periods are set together under _rateGate. Before this
                // point UpdatePollRates only records periods and never calls Change on a timer.
                _started = true;
                // Resetting to InfiniteTimeSpan makes the next UpdatePollRates see a difference
                // and arm the own-close timer if own lock state already exists.
                _ownClosePeriod = Timeout.InfiniteTimeSpan;
                _cloudPeriod = FloDriveLockPolicy.CloudPollIdle;
                _cloudTimer.Change(TimeSpan.FromSeconds(7), _cloudPeriod);
            }
            _heartbeatTimer.Change(TimeSpan.FromSeconds(10), FloDriveLockPolicy.HeartbeatInterval);
            // Aligns the own-close and cloud periods with the state found during the first
            // refresh.
            UpdatePollRates();
        }

        public void Dispose()
        {
            // Teardown order: timers are disposed first so no new callbacks start. Then the
            // delayed-action timers are cancelled and in-flight ticks are given time to finish.
            // Only after that are own flocks, watchers and cloud locks released.
            if (_disposed) return;
            _disposed = true;
            if (FloSyncLockStateSource.Provider == (Func<FloSyncLockState>)CurrentState)
                FloSyncLockStateSource.Provider = null;
            _timer.Dispose();
            _cloudTimer.Dispose();
            _noticeTimer.Dispose();
            _heartbeatTimer.Dispose();
            _ownCloseTimer.Dispose();
            List<IDisposable> delayedReleases;
            lock (_gate)
            {
                // Handles are copied and cleared under _gate, then disposed outside it.
                delayedReleases = _ownReleaseTimers.Values.Concat(_foreignClearTimers.Values).ToList();
                _ownReleaseTimers.Clear();
                _foreignClearTimers.Clear();
            }
            foreach (var timer in delayedReleases) { try { timer.Dispose(); } catch { } }
            // SpinUntil returns false after 5 s. Shutdown then goes on with a warning rather than
            // blocking indefinitely, and a second 5 s wait covers the cloud poll and heartbeat.
            if (!SpinWait.SpinUntil(() => Volatile.Read(ref _polling) == 0 && Volatile.Read(ref _ownClosePolling) == 0, TimeSpan.FromSeconds(5)))
                Syderio.Helpers.Logger.Warn("[FloDriveLocks] shutdown continued while a maintenance tick was still finishing.");
            if (!SpinWait.SpinUntil(() => Volatile.Read(ref _cloudPolling) == 0 && Volatile.Read(ref _heartbeating) == 0, TimeSpan.FromSeconds(5)))
                Syderio.Helpers.Logger.Warn("[FloDriveLocks] shutdown continued while a cloud poll or heartbeat was still finishing.");
            List<Timer> pending;
            lock (_gate) { pending = _pendingFlocks.Values.ToList(); _pendingFlocks.Clear(); }
            foreach (var t in pending) { try { t.Dispose(); } catch { } }
            DeleteAllOwnFlocks();
            List<WatchedFolder> watchers;
            lock (_gate) { watchers = _watched.Values.ToList(); _watched.Clear(); }
            foreach (var watcher in watchers)
            {
                try { watcher.Dispose(); }
                catch (Exception ex) { Syderio.Helpers.Logger.Warn($"[FloDriveLocks] watcher shutdown failed: {ex.Message}"); }
            }
            // Waits at most 4 s for the cloud release. If it takes longer, Dispose returns while
            // the task keeps running. An exception from the task surfaces through Wait and is
            // logged.
            try { Task.Run(ReleaseAllOwnLocksAsync).Wait(TimeSpan.FromSeconds(4)); }
            catch (Exception ex) { Syderio.Helpers.Logger.Warn($"[FloDriveLocks] release-on-exit failed: {ex.Message}"); }
        }

        private async Task TickAsync()
        {
            // _disposed is checked again after the folder refresh and after the awaited revocation
            // check, so a tick already underway when Dispose ran stops early.
            if (_disposed || Interlocked.Exchange(ref _polling, 1) == 1) return;
            try
            {
                // The folder refresh runs first so the later steps in the tick work on the current
                // set of watched folders.
                RefreshWatchedFolders();
                if (_disposed) return;
                ReapplyForeignReadOnly();
                CheckWaitingForAvailable();
                LogHourlySummaryIfDue();
                await CheckAccessRevocationsAsync().ConfigureAwait(false);
                if (_disposed) return;
                await SweepTrackedOwnFlocksAsync().ConfigureAwait(false);
                PruneReleasedFlocks();
                // Example: the tick that brings _sweepTick from 29 to 30 runs SweepFlocks and
                // resets the counter to 0. The next sweep then comes 30 ticks later.
                if (++_sweepTick >= SweepEveryTicks)
                {
                    _sweepTick = 0;
                    SweepFlocks();
                }
                CheckIgnoreListsIfDue();
            }
            catch (Exception ex) { Syderio.Helpers.Logger.Warn($"[FloDriveLocks] tick failed: {ex.Message}"); }
            finally
            {
                // The finally block clears the in-flight flag and recomputes poll rates even when
                // a step threw.
                Interlocked.Exchange(ref _polling, 0);
                UpdatePollRates();
            }
        }

        internal async Task OwnCloseTickAsync()
        {
            // Uses its own flag, separate from _polling, so this close check can run while a
            // maintenance tick, which calls the same sweep, is running.
            if (_disposed || Interlocked.Exchange(ref _ownClosePolling, 1) == 1) return;
            try { await SweepTrackedOwnFlocksAsync().ConfigureAwait(false); }
            catch (Exception ex) { Syderio.Helpers.Logger.Warn($"[FloDriveLocks] close check failed: {ex.Message}"); }
            finally { Interlocked.Exchange(ref _ownClosePolling, 0); UpdatePollRates(); }
        }

        private void UpdatePollRates()
        {
            if (_disposed) return;
            bool own;
            bool foreign;
            lock (_gate)
            {
                // Own state means any own flock, own lock row, pending release timer or release in
                // progress. Foreign state means any foreign owner, absent-since entry, clear timer
                // or cloud row.
                own = _ownFlocks.Count > 0 || _ownLockRows.Count > 0 || _ownReleaseTimers.Count > 0 || _releasing.Count > 0;
                foreign = _foreignLockOwners.Count > 0 || _foreignAbsentSince.Count > 0 || _foreignClearTimers.Count > 0 || Volatile.Read(ref _cloud).Rows.Count > 0;
            }
            // FloDriveLockPolicy turns each flag into a period. Changing state switches both
            // timers between their busy and idle rates.
            var ownClose = FloDriveLockPolicy.OwnClosePollInterval(own);
            var cloud = FloDriveLockPolicy.CloudPollInterval(foreign);
            lock (_rateGate)
            {
                try
                {
                    // Change runs only when a period differs, because Change restarts the due
                    // time. Calling it on every tick with the same period would keep pushing the
                    // next callback out. Before Start only the new value is stored.
                    if (ownClose != _ownClosePeriod) { _ownClosePeriod = ownClose; if (_started) _ownCloseTimer.Change(ownClose, ownClose); }
                    if (cloud != _cloudPeriod) { _cloudPeriod = cloud; if (_started) _cloudTimer.Change(cloud, cloud); }
                }
                catch (ObjectDisposedException) { }
            }
        }

        // Takes this folder's watcher down: its events stop.
        private void StopWatchingFolder(string localFolder)
        {
            WatchedFolder watcher;
            lock (_gate)
            {
                // An unknown folder returns quietly. The watcher is taken out under _gate but
                // disposed outside it, so a slow shutdown does not hold the lock.
                if (!_watched.Remove(localFolder, out watcher)) return;
            }
            try
            {
                watcher.Dispose();
            }
            catch (Exception ex)
            {
                Syderio.Helpers.Logger.Warn($"[FloDriveLocks] watcher stop failed for {localFolder}: {ex.Message}");
            }
        }
        private void ShowRevokedAccessPrompt(FloDriveConnectedFolder folder)
        {
            // Keyed by FolderId when present, otherwise by local path. Because the set's Add
            // refuses repeats, each folder is prompted at most once per worker. That holds even
            // when no dispatcher was available, since the key is recorded first.
            var key = folder.FolderId?.ToString() ?? folder.LocalFolder;
            lock (_gate) { if (!_revocationPrompted.Add(key)) return; }
            var application = System.Windows.Application.Current;
            if (application?.Dispatcher == null)
            {
                Syderio.Helpers.Logger.Warn($"[FloDriveLocks] access removed for {folder.FolderName}, but no WPF dispatcher was available for the cleanup prompt.");
                return;
            }
            // BeginInvoke queues the dialogs on the WPF UI thread and returns at once, so the
            // calling tick is not blocked by the modal boxes.
            application.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    MessageBox.Show(
                        $"Your access to {folder.FolderName} was removed.{Environment.NewLine}{Environment.NewLine}" +
                        "Syderio will now guide you through cleanup. This version is cooperative access, not hard security. " +
                        "A modified client or an old Resilio key could ignore it until the server is re-keyed." +
                        Environment.NewLine + Environment.NewLine +
                        "In Resilio Sync:" + Environment.NewLine +
                        $"1. Find {folder.FolderName}." + Environment.NewLine +
                        "2. Right-click it." + Environment.NewLine +
                        "3. Click Disconnect or Remove from this device." + Environment.NewLine +
                        "4. Confirm that you are removing only this folder." + Environment.NewLine +
                        "5. Return to Syderio.",
                        "FloDrive access removed", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // If the local folder is already gone, the user gets an information box and
                    // nothing is deleted.
                    if (!Directory.Exists(folder.LocalFolder))
                    {
                        MessageBox.Show("The local folder is already missing:" + Environment.NewLine + folder.LocalFolder, "FloDrive access removed", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    var answer = MessageBox.Show(
                        $"Move the local copy to the Recycle Bin now?{Environment.NewLine}{Environment.NewLine}" +
                        $"{folder.LocalFolder}{Environment.NewLine}{Environment.NewLine}" +
                        "Only this local copy is moved. The server files are not deleted.",
                        "Delete local FloDrive copy?", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (answer != MessageBoxResult.Yes) return;
                    // The local copy goes to the Recycle Bin, not a permanent delete. Any
                    // exception here, including from this call, is logged and shown in the catch
                    // below.
                    FileSystem.DeleteDirectory(folder.LocalFolder, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                    MessageBox.Show("The local copy was moved to the Recycle Bin.", "FloDrive access removed", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    Syderio.Helpers.Logger.Warn($"[FloDriveLocks] revocation prompt failed: {ex.Message}");
                    MessageBox.Show($"Syderio could not finish the cleanup prompt: {ex.Message}", "FloDrive access removed", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }));
        }

        private void RefreshWatchedFolders()
        {
            // Two connected folders whose local paths differ only in case make ToDictionary throw,
            // and the refresh then stops before changing _watched.
            var folders = LoadConnectedFolders().ToDictionary(f => f.LocalFolder, StringComparer.OrdinalIgnoreCase);
            var disposeList = new List<WatchedFolder>();
            var started = new List<string>();
            lock (_gate)
            {
                // Watchers for folders no longer listed are removed under the lock and collected,
                // then disposed after it is released.
                foreach (var existing in _watched.Keys.ToList())
                {
                    if (folders.ContainsKey(existing)) continue;
                    if (_watched.Remove(existing, out var watcher))
                        disposeList.Add(watcher);
                }
                foreach (var folder in folders.Values)
                {
                    // A folder whose watcher could not be created is left out of _watched, so the
                    // next refresh tries it again.
                    if (_watched.ContainsKey(folder.LocalFolder)) continue;
                    try
                    {
                        _watched[folder.LocalFolder] = new WatchedFolder(folder, CreateWatcher(folder));
                        started.Add(folder.FolderName);
                        // Existing artifacts are scanned right after the watcher starts, so files
                        // already on disk are handled as well as new events.
                        ScanExistingArtifacts(folder);
                    }
                    catch (Exception ex)
                    {
                        Syderio.Helpers.Logger.Warn($"[FloDriveLocks] could not watch {folder.LocalFolder}: {ex.Message}");
                        NoteError($"could not watch {folder.FolderName}: {ex.Message}");
                    }
                }
                _heldFloSyncFolders = _lastFloSyncFolders.Count;
                // Counts the held FloSync folders and how many of them have no watcher, matching
                // by local path ignoring case.
                _unwatchedHeldFolders = _lastFloSyncFolders.Count(p => !_watched.ContainsKey(p));
            }
            LogWatchedChange(started, disposeList.Select(w => w.Folder.FolderName).ToList());
            foreach (var watcher in disposeList)
            {
                try
                {
                    watcher.Dispose();
                }
                catch (Exception ex)
                {
                    Syderio.Helpers.Logger.Warn($"[FloDriveLocks] watcher refresh cleanup failed: {ex.Message}");
                }
            }
        }

        private FileSystemWatcher CreateWatcher(FloDriveConnectedFolder folder)
        {
            // Watches the whole folder tree for name, write and creation changes. Its 64 KB buffer
            // is the largest FileSystemWatcher accepts, and an overflow arrives through the Error
            // event.
            var watcher = new FileSystemWatcher(folder.LocalFolder)
            {
                IncludeSubdirectories = true,
                Filter = "*.*",
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                InternalBufferSize = 65536
            };
            watcher.Created += (_, e) => QueueArtifact(folder, e.FullPath, appeared: true);
            watcher.Deleted += (_, e) => QueueArtifact(folder, e.FullPath, appeared: false);
            // A rename is handled as the old path disappearing and the new path appearing, so lock
            // markers renamed into or out of place are both seen.
            watcher.Renamed += (_, e) =>
            {
                QueueArtifact(folder, e.OldFullPath, appeared: false);
                QueueArtifact(folder, e.FullPath, appeared: true);
            };
            watcher.Error += (_, e) =>
            {
                Syderio.Helpers.Logger.Warn($"[FloDriveLocks] watcher error for {folder.LocalFolder}: {e.GetException().Message} — rebuilding.");
                var key = folder.LocalFolder;
                // The broken watcher is removed and disposed on the thread pool rather than inside
                // its own event callback. The next RefreshWatchedFolders then finds the folder
                // missing from _watched and creates a fresh watcher.
                _ = Task.Run(() =>
                {
                    WatchedFolder stale;
                    lock (_gate) _watched.Remove(key, out stale);
                    try { stale?.Dispose(); } catch { }
                });
            };
            // Raising events is enabled only after every handler is attached.
            watcher.EnableRaisingEvents = true;
            return watcher;
        }
    }
}
