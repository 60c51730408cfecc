/*
 * Keeps a bounded, lock-guarded, in-memory list of requests for a richer capture of one window,
 * identified by process name, title and optionally a foreground handle. AddRequest normalizes and
 * bounds each request before storing it. HasMatching only checks for a request, while
 * ConsumeMatching removes one. Every entry point first prunes expired entries under the same lock,
 * so no caller ever sees a stale request.
 */
namespace Syderio.Services;

/// <summary>
/// Holds short-lived, in-memory requests for a richer capture of one specific window.
/// Each request expires after at most five minutes and can be consumed once.
/// </summary>
internal sealed class RicherCaptureRequestStore
{
    /// <summary>
    /// Requested expiries are clamped to this: asking at 12:00 for 12:10 stores 12:05.
    /// </summary>
    internal static readonly TimeSpan MaxLifetime = TimeSpan.FromMinutes(5);
    // Bounds the number of pending requests; at capacity the oldest one is evicted
    // instead of rejecting new ones.
    internal const int MaxRequests = 32;
    private readonly object _gate = new();
    private readonly List<PendingRequest> _requests = [];

    /// <summary>
    /// Returns false without storing anything when the process or title is blank after trimming, or
    /// when the expiry is not later than utcNow.
    /// </summary>
    internal bool AddRequest(string processName, string windowTitle, string reason,
        DateTime expiresUtc, nint foreground, DateTime utcNow)
    {
        string process = (processName ?? "").Trim().ToLowerInvariant();
        string title = (windowTitle ?? "").Trim();
        DateTime now = utcNow.ToUniversalTime();
        DateTime requestedExpiry = expiresUtc.ToUniversalTime();
        if (process.Length == 0 || title.Length == 0 || requestedExpiry <= now) return false;
        DateTime boundedExpiry = requestedExpiry > now + MaxLifetime ? now + MaxLifetime : requestedExpiry;
        string boundedReason = (reason ?? "").Trim();
        if (boundedReason.Length > 160) boundedReason = boundedReason[..160];
        lock (_gate)
        {
            PruneExpired(now);
            // A repeated request for the same window replaces the existing one.
            _requests.RemoveAll(item => IdentityMatches(item.ProcessName, item.WindowTitle,
                item.Foreground, process, title, foreground));
            // Counted only after pruning and duplicate removal, so a replaced request never forces
            // an eviction.
            if (_requests.Count >= MaxRequests)
            {
                // Evict the oldest request to make room for the new one.
                int oldest = _requests.FindIndex(item => item.RequestedUtc == _requests.Min(r => r.RequestedUtc));
                if (oldest >= 0) _requests.RemoveAt(oldest);
            }
            _requests.Add(new PendingRequest(process, title, boundedReason, boundedExpiry, now, foreground));
        }
        return true;
    }

    /// <summary>
    /// Unlike ConsumeMatching, this leaves the request in place, so repeated checks keep returning
    /// true until it expires or is consumed.
    /// </summary>
    internal bool HasMatching(string processName, string windowTitle, nint foreground, DateTime utcNow)
    {
        string process = (processName ?? "").Trim().ToLowerInvariant();
        string title = (windowTitle ?? "").Trim();
        DateTime now = utcNow.ToUniversalTime();
        lock (_gate)
        {
            PruneExpired(now);
            return _requests.Any(item => IdentityMatches(item.ProcessName, item.WindowTitle,
                item.Foreground, process, title, foreground));
        }
    }

    /// <summary>
    /// Removes only the first match in insertion order. A zero-handle request and a specific-handle
    /// request for the same window can coexist, so another match may remain.
    /// </summary>
    internal bool ConsumeMatching(string processName, string windowTitle, nint foreground, DateTime utcNow)
    {
        string process = (processName ?? "").Trim().ToLowerInvariant();
        string title = (windowTitle ?? "").Trim();
        DateTime now = utcNow.ToUniversalTime();
        lock (_gate)
        {
            PruneExpired(now);
            int index = _requests.FindIndex(item => IdentityMatches(item.ProcessName, item.WindowTitle,
                item.Foreground, process, title, foreground));
            if (index < 0) return false;
            _requests.RemoveAt(index);
            return true;
        }
    }

    /// <summary>
    /// A zero requested handle acts as a wildcard. Process comparison ignores case, while title
    /// comparison is exact.
    /// </summary>
    internal static bool IdentityMatches(string requestedProcess, string requestedTitle,
        nint requestedForeground, string currentProcess, string currentTitle, nint currentForeground)
    {
        return string.Equals(requestedProcess, (currentProcess ?? "").Trim(),
            StringComparison.OrdinalIgnoreCase)
            && string.Equals(requestedTitle, (currentTitle ?? "").Trim(), StringComparison.Ordinal)
            && (requestedForeground == nint.Zero || requestedForeground == currentForeground);
    }

    /// <summary>
    /// Uses &lt;= so that an entry expiring exactly at nowUtc is dropped, matching AddRequest's
    /// rejection of expiries not after now.
    /// </summary>
    private void PruneExpired(DateTime nowUtc) => _requests.RemoveAll(item => item.ExpiresUtc <= nowUtc);

    private sealed record PendingRequest(string ProcessName, string WindowTitle, string Reason,
        DateTime ExpiresUtc, DateTime RequestedUtc, nint Foreground);
}
