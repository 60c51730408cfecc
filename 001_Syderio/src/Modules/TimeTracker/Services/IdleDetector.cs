using System;
using Syderio.Services;

namespace Syderio.Modules.TimeTracker.Services;

/// <summary>
/// Notices the person coming back to the PC: once no input came for <see cref="Threshold"/>,
/// the stretch away is reported at the first reading with input again.
/// </summary>
public sealed class IdleDetector
{
    public TimeSpan Threshold { get; }
    private DateTime? _idleSince;

    public IdleDetector(TimeSpan threshold)
    {
        Threshold = threshold;
    }

    /// <summary>One reading of the time since the last input; the away stretch when it just ended.</summary>
    public IdleEvent? Observe(DateTime now, TimeSpan sinceLastInput)
    {
        if (sinceLastInput >= Threshold)
        {
            _idleSince ??= now - sinceLastInput;
            return null;
        }
        if (_idleSince is not { } since) return null;
        _idleSince = null;
        var end = now - sinceLastInput;
        return end > since ? new IdleEvent { IdleStart = since, IdleEnd = end, Duration = end - since } : null;
    }

    /// <summary>Forgets an away stretch in progress, so it is not reported.</summary>
    public void Reset() => _idleSince = null;
}
