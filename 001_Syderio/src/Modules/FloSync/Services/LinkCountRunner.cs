
namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// One count round, off the UI thread. A round can take a while, so the timer tick must
/// not wait for it: it kicks the round, reads the last finished one, and moves on. Only
/// one round runs at a time.
/// </summary>
public sealed class LinkCountRunner
{
    private readonly object _gate = new();
    private readonly LinkCounter _counter;
    private readonly TimeSpan _budget;
    private Task? _round;
    private Dictionary<string, LinkCount> _latest = new(StringComparer.OrdinalIgnoreCase);
    private DateTime? _latestUtc;
    private string? _lastError;

    public LinkCountRunner(LinkCounter counter, TimeSpan? budget = null)
    {
        _counter = counter;
        _budget = budget ?? LinkCounter.RoundBudget;
    }

    /// <summary>The last finished round. Empty until one lands.</summary>
    public Dictionary<string, LinkCount> Latest { get { lock (_gate) return _latest; } }

    /// <summary>When the last finished round started. Null until one lands.</summary>
    public DateTime? LatestUtc { get { lock (_gate) return _latestUtc; } }

    /// <summary>Forwarded from the counter so the UI stops asking for peers it knows are dry.</summary>
    public IReadOnlySet<string> NothingToSend => _counter.NothingToSend;

    /// <summary>
    /// The error the last failed round ended in, if any. Taking it clears it, so a single
    /// blip does not stick.
    /// </summary>
    public string? TakeError()
    {
        lock (_gate) { var e = _lastError; _lastError = null; return e; }
    }

    /// <summary>True while a round is still running.</summary>
    public bool Running { get { lock (_gate) return _round is { IsCompleted: false }; } }

    /// <summary>Start one round unless one is already going. Returns whether it started.</summary>
    public bool Kick(IReadOnlyCollection<string> allPeers, IReadOnlyCollection<string> litPeers,
        string myId, DateTime nowUtc, CancellationToken ct)
    {
        lock (_gate)
        {
            // A round still in flight is left alone rather than queued; the caller simply tries
            // again on a later tick.
            if (_round is { IsCompleted: false }) return false;
            // The peer lists are copied under the lock, so a caller that changes its collections
            // after Kick cannot alter a round already running.
            var all = allPeers.ToList();
            var lit = litPeers.ToList();
            _round = Task.Run(async () =>
            {
                try
                {
                    var latest = await _counter
                        .RefreshAsync(all, lit, myId, nowUtc, ct, _budget)
                        .ConfigureAwait(false);
                    // The whole dictionary is swapped rather than merged, so Latest always returns
                    // one finished round and never a mix of two.
                    lock (_gate) { _latest = latest; _latestUtc = nowUtc; }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
                catch (Exception ex)
                {
                    // Only the message is kept, and a failed round leaves the previous Latest in
                    // place.
                    lock (_gate) _lastError = ex.Message;
                }
            });
            return true;
        }
    }

    /// <summary>The round in flight, for the caller that must wait before handing this over.</summary>
    public Task WaitAsync() { lock (_gate) return _round ?? Task.CompletedTask; }
}
