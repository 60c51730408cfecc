namespace Syderio.Modules.FloSync.Services;

/// <summary>Keeps each lit cast in the output for HoldFor after it was last seen active.</summary>
public sealed class RingChordHold
{
    /// <summary>How long a cast stays lit after it was last seen active.</summary>
    public static readonly TimeSpan HoldFor = TimeSpan.FromSeconds(3);

    public List<RingLit> Apply(IEnumerable<RingLit> activeNow, DateTime nowUtc)
    {
        var output = new List<RingLit>();
        var nowKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var lit in activeNow)
        {
            // Two casts with the same key in one frame are both output, but only the later one is
            // kept for holding.
            _last[lit.Key] = (nowUtc, lit);
            nowKeys.Add(lit.Key);
            output.Add(lit);
        }

        // The keys are copied first so entries can be removed from _last inside the loop.
        foreach (var key in _last.Keys.ToList())
        {
            if (nowKeys.Contains(key)) continue;
            var (at, lit) = _last[key];
            // The hold includes its end point. A cast last seen at 10.0 s stays lit through 13.0 s
            // and is dropped at 13.1 s.
            if (nowUtc - at <= HoldFor) output.Add(lit);
            else _last.Remove(key);
        }

        return output;
    }

    private readonly Dictionary<string, (DateTime At, RingLit Lit)> _last = new(StringComparer.Ordinal);
}
