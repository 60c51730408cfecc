namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Keeps each link label on one reading for a while, so it does not visibly jump every
/// time the counter refreshes. A label's text is changed at most once per
/// <see cref="Refresh"/>.
/// </summary>
public sealed class RingLabelHold
{
    public static readonly TimeSpan Refresh = TimeSpan.FromSeconds(5);

    private readonly Dictionary<string, (DateTime Utc, string Text)> _shown = new(StringComparer.Ordinal);

    /// <summary>
    /// The reading to show for <paramref name="key"/>: the held one while it is inside
    /// <see cref="Refresh"/>, otherwise this one, which then starts a new hold.
    /// </summary>
    public string Apply(string key, string text, DateTime nowUtc)
    {
        // A clock that steps backwards (now before the held time) ends the hold, so a label cannot
        // be frozen until the clock catches up.
        if (_shown.TryGetValue(key, out var held) && nowUtc >= held.Utc && nowUtc - held.Utc < Refresh)
            return held.Text;
        // The new text and time are stored even when the text is unchanged, so the next five
        // seconds start from here.
        _shown[key] = (nowUtc, text);
        return text;
    }

    /// <summary>Forgets keys that are no longer in the layout: a peer that goes away.</summary>
    public void Keep(IEnumerable<string> keys)
    {
        var set = new HashSet<string>(keys, StringComparer.Ordinal);
        // The keys to drop are copied into a list first, because removing from a dictionary while
        // enumerating its keys throws.
        foreach (var k in _shown.Keys.Where(k => !set.Contains(k)).ToList()) _shown.Remove(k);
    }
}
