using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Syderio.Helpers;

namespace Syderio.Services.CompanyJoin
{
    /// <summary>
    /// The owner's and managers' quiet look for join requests while the app is open.
    /// It reads the tenant's requests on a calm pace, asks whether the signed in person
    /// is the owner or a manager, remembers that for a while, and raises a banner
    /// through the <see cref="Changed"/> event.
    /// </summary>
    public sealed class JoinRequestWatcher : IDisposable
    {
        /// <summary>The settings key the balloon announcements are kept under.</summary>
        public const string AnnouncedKey = "CompanyJoin.Announced";

        /// <summary>How often the tenant's requests are read once the app is running.</summary>
        public static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);

        /// <summary>
        /// The first read is given a beat after the app comes up, so starting never
        /// delays the window from appearing.
        /// </summary>
        private static readonly TimeSpan FirstLook = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Where someone who is not a manager waits before being asked again. Membership
        /// rarely changes, so an hourly look is plenty and keeps a staff of ordinary
        /// employees off the server.
        /// </summary>
        private static readonly TimeSpan NotManagerRecheck = TimeSpan.FromHours(1);

        private readonly ICompanyJoinClient _client;
        private readonly IJoinLocalStore _store;
        private readonly Func<string> _companyName;
        private readonly Action<string, string>? _balloon;
        private readonly Func<bool> _canRun;
        private readonly Func<DateTime> _utcNow;
        private readonly object _gate = new object();

        private Timer? _timer;
        private int _busy;
        private bool? _isManager;                    // null until decided
        private int _pending;
        private DateTime _nextManagerCheckUtc = DateTime.MinValue;

        public JoinRequestWatcher(
            ICompanyJoinClient client,
            IJoinLocalStore store,
            Func<string> companyName,
            Action<string, string>? balloon = null,
            Func<bool>? canRun = null,
            Func<DateTime>? utcNow = null)
        {
            _client = client;
            _store = store;
            _companyName = companyName;
            _balloon = balloon;
            _canRun = canRun ?? (() => true);
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        /// <summary>Raised (on a threadpool thread) whenever the banner state changes.</summary>
        public event Action? Changed;

        /// <summary>True if the signed in person may see the join requests; null until decided.</summary>
        public bool? IsManager { get { lock (_gate) return _isManager; } }

        /// <summary>Requests still waiting for someone's decision.</summary>
        public int PendingCount { get { lock (_gate) return _pending; } }

        public string CompanyName => _companyName();

        /// <summary>Begins the quiet look. A second call does nothing.</summary>
        public void Start()
        {
            lock (_gate)
                _timer ??= new Timer(_ => _ = TickQuietlyAsync(), null, FirstLook, Interval);
        }

        /// <summary>
        /// The timer callback is discarded, so every failure must be caught here; anything escaping
        /// would go unobserved and the next tick would still run.
        /// </summary>
        private async Task TickQuietlyAsync()
        {
            try { await TickAsync().ConfigureAwait(false); }
            catch (Exception ex) { Logger.Info("[CompanyJoin] Join request look failed (" + ex.GetType().Name + ")."); }
        }

        /// <summary>
        /// One look. Public so the tests of the refusals need not wait for the timer.
        /// </summary>
        public async Task TickAsync()
        {
            // A second tick may not start while this one is working.
            if (Interlocked.Exchange(ref _busy, 1) == 1) return;
            try
            {
                if (!_canRun()) return;

                bool? known;
                lock (_gate) known = _isManager;
                // A known non-manager is not asked again until the hourly recheck time has passed,
                // so ordinary employees cost one call an hour.
                if (known == false && _utcNow() < _nextManagerCheckUtc) return;

                // Once the person is known to be a manager, the question is not asked again; only
                // a not_allowed reply below can take that back.
                if (known is not true)
                {
                    ManagerResult manager = await _client.AmICompanyManagerAsync().ConfigureAwait(false);
                    // An unknown answer leaves the state as it was and tries again on the next
                    // tick rather than guessing.
                    if (!manager.Known) return;

                    bool changed;
                    lock (_gate)
                    {
                        changed = _isManager != manager.IsManager;
                        _isManager = manager.IsManager;
                        if (!manager.IsManager)
                        {
                            _nextManagerCheckUtc = _utcNow() + NotManagerRecheck;
                            // A non-manager never sees a count, so the banner is cleared at once.
                            _pending = 0;
                        }
                    }
                    if (changed) RaiseChanged();
                    if (!manager.IsManager) return;
                }

                TenantJoinRequestsResult result = await _client.ListTenantJoinRequestsAsync().ConfigureAwait(false);
                if (!result.Ok)
                {
                    // The server refusing the list means the role was lost since it was checked,
                    // so the person is treated as a non-manager and rechecked an hour later.
                    if (result.Reason == "not_allowed")
                    {
                        lock (_gate)
                        {
                            _isManager = false;
                            _nextManagerCheckUtc = _utcNow() + NotManagerRecheck;
                            _pending = 0;
                        }
                        RaiseChanged();
                    }
                    return;
                }

                JoinWatchDecision decision = CompanyJoinPolicy.DecideWatch(result.Requests, LoadAnnounced());
                // Saving what is kept plus what is new drops ids no longer in the list, so the
                // stored set never grows past the current requests.
                SaveAnnounced(decision.KeepAnnounced.Union(decision.NewlyAnnounced));

                bool raise;
                lock (_gate)
                {
                    raise = _pending != decision.PendingCount;
                    _pending = decision.PendingCount;
                }

                if (decision.NewlyAnnounced.Count > 0)
                {
                    // The balloon is optional and its failure is logged but must not stop the
                    // banner update below.
                    try { _balloon?.Invoke("SydeRio", JoinText.BalloonText(decision.NewlyAnnounced.Count, _companyName())); }
                    catch (Exception ex) { Logger.Info("[CompanyJoin] Balloon failed (" + ex.GetType().Name + ")."); }
                }
                if (raise) RaiseChanged();
            }
            finally
            {
                // Cleared in finally so an early return or an exception never leaves the watcher
                // stuck busy for good.
                Interlocked.Exchange(ref _busy, 0);
            }
        }

        /// <summary>Recounts after the person has just answered one of the requests on screen.</summary>
        public Task RefreshAsync() => TickAsync();

        private void RaiseChanged()
        {
            // Handlers run on a threadpool thread; a throwing handler is logged so it cannot abort
            // the tick.
            try { Changed?.Invoke(); }
            catch (Exception ex) { Logger.Info("[CompanyJoin] Banner update failed (" + ex.GetType().Name + ")."); }
        }

        private HashSet<Guid> LoadAnnounced()
        {
            var known = new HashSet<Guid>();
            string? stored = _store.Get(AnnouncedKey);
            if (string.IsNullOrWhiteSpace(stored)) return known;
            // Unreadable tokens are skipped, so a damaged setting only means some requests are
            // announced again.
            foreach (string token in stored.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (Guid.TryParse(token, out Guid id)) known.Add(id);
            return known;
        }

        private void SaveAnnounced(IEnumerable<Guid> ids)
            => _store.Set(AnnouncedKey, string.Join(",", ids.Distinct().Select(i => i.ToString("D"))));

        public void Dispose()
        {
            // Disposing stops later ticks; a tick already running finishes on its own.
            lock (_gate) { _timer?.Dispose(); _timer = null; }
        }
    }
}
