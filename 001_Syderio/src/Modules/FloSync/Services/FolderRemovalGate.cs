using System;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Believes a request to take a computer off only once it has been asked for on
/// consecutive passes, so a one-pass blip does not let a computer go. The "default"
/// entry is let through at once. No timers of its own - the caller drives each pass.
/// </summary>
public sealed class FolderRemovalGate
{
    /// How many passes running a removal has to be asked for before it is believed.
    public const int RequiredStrikes = 2;

    /// <summary>
    /// Ids are matched case-sensitively, so "PC1" and "pc1" count apart.
    /// </summary>
    readonly Dictionary<string, int> _strikes = new(StringComparer.Ordinal);

    /// <summary>
    /// The computers asked to be removed this pass that are now owed.
    /// <paramref name="notWantedNow"/> is everyone asked for right now; one that drops out
    /// of it starts again from nothing.
    /// </summary>
    public List<string> Observe(IEnumerable<string> notWantedNow)
    {
        var now = new HashSet<string>(notWantedNow, StringComparer.Ordinal);
        // Anyone not asked for this pass loses their count, so two strikes must come on passes in
        // a row.
        foreach (var id in _strikes.Keys.Where(k => !now.Contains(k)).ToList()) _strikes.Remove(id);

        var owed = new List<string>();
        foreach (var id in now)
        {
            _strikes.TryGetValue(id, out var count);
            // A missing id reads as zero, so the first pass sets the count to 1.
            _strikes[id] = ++count;
            // The "default" entry needs no second pass.
            if (count >= RequiredStrikes || id == "default") owed.Add(id);
        }
        return owed;
    }

    /// Start again from nothing for this computer.
    public void Forget(string id) => _strikes.Remove(id);

    /// Nothing is mid-count - the next one starts at zero.
    public void Reset() => _strikes.Clear();
}
