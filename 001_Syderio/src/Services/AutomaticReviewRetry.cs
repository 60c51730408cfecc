/*
 * Decides whether a keyed background review may start, spacing out repeats of the same fingerprint
 * and holding back after repeated failures. Callers call TryBegin before a run and Failed when
 * that run fails, and both replace the single in-memory record kept per key. A failure tied to the
 * AI service is forgotten once the health tracker has counted a later success.
 */
namespace Syderio.Services;
/// <summary>Bounded retries for idempotent background reviews after transient AI failure.</summary>
internal sealed class AutomaticReviewRetry
{
    internal const int MaxQuickRetries = 3;
    internal static readonly TimeSpan FailureBackoff = TimeSpan.FromMinutes(60);
    private readonly Syderio.Modules.AiAssistant.Services.AiServiceHealth? _health;
    private readonly Dictionary<string, Attempt> _attempts = new();
    public AutomaticReviewRetry() { }
    public AutomaticReviewRetry(Syderio.Modules.AiAssistant.Services.AiServiceHealth health) => _health = health;
    /// <summary>
    /// Age is measured from the last start that was allowed. For example, fingerprint A started at
    /// 10:00 is refused at 10:10, allowed at 10:20 (Count 2), refused at 10:50, allowed at 11:20
    /// (Count 3), and then refused until the fingerprint changes.
    /// </summary>
    internal bool TryBegin(string key, string fingerprint, DateTime now)
    {
        DropRecoveredServiceBackoff();
        if (_attempts.TryGetValue(key, out Attempt? previous))
        {
            TimeSpan age = now - previous.Last;
            if (age < TimeSpan.FromMinutes(5)) return false;
            // After three failures the key waits a full hour from its last start.
            if (previous.Fingerprint == "failed" && previous.Fails >= MaxQuickRetries && age < FailureBackoff)
                return false;
            if (fingerprint == previous.Fingerprint &&
                (previous.Count >= MaxQuickRetries ||
                 age < TimeSpan.FromMinutes(previous.Count == 1 ? 15 : 60))) return false;
        }
        int count = previous?.Fingerprint == fingerprint ? previous.Count + 1 : 1;
        // Fails carries over only from a failed record, so a start that follows a non-failed
        // record resets it to zero.
        _attempts[key] = new Attempt(fingerprint, now, count, previous?.Fingerprint == "failed" ? previous.Fails : 0);
        return true;
    }
    internal void Failed(string key, bool serviceFailure = false)
    {
        if (_attempts.TryGetValue(key, out Attempt? attempt))
            _attempts[key] = attempt with
            {
                Fingerprint = "failed",
                Count = 0,
                Fails = attempt.Fails + 1,
                ServiceEpoch = serviceFailure ? _health?.SuccessCount ?? 0 : -1
            };
    }
    /// <summary>
    /// Drops failed records whose epoch is below the current success count. The next TryBegin then
    /// treats the key as new, which skips even the five-minute wait.
    /// </summary>
    private void DropRecoveredServiceBackoff()
    {
        if (_health is null || _attempts.Count == 0) return;
        long successes = _health.SuccessCount;
        foreach (string key in _attempts
                     .Where(a => a.Value.Fingerprint == "failed" &&
                                 a.Value.ServiceEpoch >= 0 &&
                                 a.Value.ServiceEpoch < successes)
                     .Select(a => a.Key)
                     .ToList())
            _attempts.Remove(key);
    }
    private sealed record Attempt(
        string Fingerprint,
        DateTime Last,
        int Count,
        int Fails = 0,
        long ServiceEpoch = -1);
}
