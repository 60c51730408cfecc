using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Syderio.Modules.Invoice.Services;

/// <summary>
/// Caches the whole project-hours result set — every project's summary AND all employee rows — so the
/// project list and the detail/report pane share one load instead of the two pulling twice.
///
/// <see cref="GetAsync"/> fetches everything on the first call and reuses it until it goes stale.
///
/// Single-flight: concurrent callers share one in-flight load instead of each fetching, and a rejected
/// load clears itself so the next caller retries. Only a complete load is remembered —
/// partial results are returned but not cached. Generation counter: each <see cref="Invalidate"/>
/// advances it; a load remembers the generation it started under and caches its result only if
/// that generation still matches, so a load in flight across an invalidation is dropped.
///
/// Rates for the total-cost figure are a per-person lookup, memoised individually by (person, date).
/// </summary>
public sealed class ProjectHoursCache
{
    /// <summary>How long a loaded result is reused before the next request loads afresh.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(5);

    private readonly Func<Task<ProjectHoursResult?>> _loader;
    private readonly Func<DateTime> _utcNow;
    private readonly Func<string>? _scope;

    private ProjectHoursResult? _result;
    private DateTime _loadedAtUtc;
    private Task<ProjectHoursResult?>? _pending;
    private int _generation;
    private string _scopeKey = "";
    private readonly Dictionary<(string Person, DateTime Date), (decimal? Chargeout, decimal? Cost)> _rates
        = new(RateKeyComparer.Instance);

    /// <param name="scopeKey">Returns the caller's current data scope (e.g. signed-in tenant + any support
    /// override). When it changes between calls, the cache invalidates automatically.</param>
    public ProjectHoursCache(Func<Task<ProjectHoursResult?>> loader,
                             Func<DateTime>? utcNow = null,
                             Func<string>? scopeKey = null)
    {
        _loader = loader ?? throw new ArgumentNullException(nameof(loader));
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _scope = scopeKey;
    }

    /// <summary><c>true</c> when a loaded result exists but is due to be reloaded — its scope changed,
    /// or it is older than <see cref="MaxAge"/>.</summary>
    public bool NeedsReload
    {
        get
        {
            // False while a load is in flight or before the first load, so callers are not
            // prompted to reload twice.
            return _pending == null && _result != null && (ScopeChanged() || IsOlderThanMaxAge());
        }
    }

    /// <summary>
    /// The complete result set, loading it when nothing fresh is cached. Partial
    /// results are returned but not remembered.
    /// </summary>
    public Task<ProjectHoursResult?> GetAsync()
    {
        // Invalidating first bumps the generation, so a load started under the old scope cannot
        // cache its result.
        if (ScopeChanged()) Invalidate();
        _scopeKey = CurrentScope();

        if (_result != null)
        {
            // A fresh result is returned without touching the loader or the rate memo.
            if (!IsOlderThanMaxAge()) return Task.FromResult<ProjectHoursResult?>(_result);
            // Stale: drop it and, if needed, let the next request reload. Clearing the rate memo
            // here, not only in StartLoad, matters: with a load already in
            // flight this returns the pending task below, which never reaches StartLoad, so rates
            // memoised against the old result would otherwise be served with the fresh result.
            _result = null;
            _rates.Clear();
        }
        // Concurrent callers share the in-flight task instead of starting a second load.
        return _pending ?? StartLoad();
    }

    /// <summary>Drop the cached result. The generation counter is what makes a load that was
    /// already in flight land as a no-op rather than repopulating the cache with old data.</summary>
    public void Invalidate()
    {
        _generation++;
        _result = null;
        // Clearing _pending lets the next GetAsync start a new load instead of joining the
        // discarded one.
        _pending = null;
        _rates.Clear();
    }

    /// <summary>
    /// Returns (chargeout, cost) rates for an employee at a date, fetching each (person, date) once.
    /// Only a complete result — both rates present — is remembered; a miss is re-fetched next time, so a
    /// not-yet-loaded personnel database can resolve later.
    ///
    /// If the cache has been invalidated while <paramref name="fetch"/> is awaited, the value is still
    /// returned to the caller but NOT remembered, so an older generation's rates never re-enter the memo.
    /// </summary>
    public async Task<(decimal? Chargeout, decimal? Cost)> GetRatesAsync(
        string employeeName, DateTime asOf,
        Func<string, DateTime, Task<(decimal? Chargeout, decimal? Cost)>> fetch)
    {
        // The key uses the trimmed name and the date only, and is compared case-insensitively, so
        // "Ann " and "ann" at 9am and 5pm on the same day share one entry.
        var key = (employeeName.Trim(), asOf.Date);
        if (_rates.TryGetValue(key, out var known))
            return known;

        var generation = _generation;
        var fetched = await fetch(employeeName, asOf);
        // Comparing the generation taken before the await means an Invalidate during the fetch
        // keeps this value out of the memo.
        if (generation == _generation && fetched.Chargeout.HasValue && fetched.Cost.HasValue)
            _rates[key] = fetched;
        return fetched;
    }

    private Task<ProjectHoursResult?> StartLoad()
    {
        // Continuations run asynchronously so awaiting callers do not resume inside RunAsync while
        // it is still updating the cache fields.
        var source = new TaskCompletionSource<ProjectHoursResult?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending = source.Task;
        // A new load re-reads the summary and every employee row, so memoised rates are dropped
        // and re-fetched against it.
        _rates.Clear();
        // The clock is read at start, so age counts from when the load began rather than when it
        // finished.
        _ = RunAsync(source, _generation, _utcNow());
        return source.Task;
    }

    private async Task RunAsync(TaskCompletionSource<ProjectHoursResult?> source, int generation, DateTime startedUtc)
    {
        ProjectHoursResult? result = null;
        Exception? failure = null;
        try { result = await _loader(); }
        catch (Exception ex) { failure = ex; }

        // This is cleared only if it is still this load's task; an invalidation may already have
        // replaced it.
        if (ReferenceEquals(_pending, source.Task)) _pending = null;
        // Failed, null, partial or superseded results are passed to the caller but never cached.
        if (failure == null && result != null && result.IsComplete && generation == _generation)
        {
            _result = result;
            _loadedAtUtc = startedUtc;
        }

        if (failure != null) source.TrySetException(failure);
        else if (result == null) source.TrySetException(new InvalidOperationException("The hours loader returned no result."));
        else source.TrySetResult(result);
    }

    private bool IsOlderThanMaxAge()
    {
        var age = _utcNow() - _loadedAtUtc;
        // A negative age, from the clock moving backwards, counts as stale. So does the default
        // _loadedAtUtc when nothing has loaded yet.
        return age < TimeSpan.Zero || age > MaxAge;
    }

    private string CurrentScope() => _scope?.Invoke() ?? "";

    private bool ScopeChanged() =>
        !string.Equals(CurrentScope(), _scopeKey, StringComparison.Ordinal);

    private sealed class RateKeyComparer : IEqualityComparer<(string Person, DateTime Date)>
    {
        public static readonly RateKeyComparer Instance = new();
        public bool Equals((string Person, DateTime Date) x, (string Person, DateTime Date) y) =>
            x.Date == y.Date && string.Equals(x.Person, y.Person, StringComparison.OrdinalIgnoreCase);
        public int GetHashCode((string Person, DateTime Date) o) =>
            System.HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(o.Person ?? ""), o.Date);
    }
}
