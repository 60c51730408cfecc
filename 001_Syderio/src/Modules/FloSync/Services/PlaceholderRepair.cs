using System.Collections.Concurrent;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Repairs placeholders whose metadata cannot be read: removes them and makes them again,
/// waiting longer after each failed attempt on the same path.
/// </summary>
public sealed class PlaceholderRepair
{
    /// <summary>How many failures on one path before it is shown as a problem.</summary>
    public const int ShowAfterFails = 3;

    private readonly TimeSpan _first;
    private readonly TimeSpan _max;
    private readonly ConcurrentDictionary<string, (int Fails, DateTime Until, string Error)> _fails =
        new(StringComparer.OrdinalIgnoreCase);

    public PlaceholderRepair(TimeSpan? firstWait = null, TimeSpan? maxWait = null)
    {
        _first = firstWait ?? TimeSpan.FromMinutes(10);
        _max = maxWait ?? TimeSpan.FromHours(6);
    }

    /// <summary>What a failed read of a placeholder's identity means, from its HRESULT.</summary>
    public static PlaceholderIdentityRead ReadOf(int hr)
    {
        // This is the same unwrapping as PlaceholderDelete.IsMetadataUnreadable, applied to a raw
        // HRESULT.
        int code = (hr & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000) ? hr & 0xFFFF : hr;
        return code is PlaceholderDelete.ErrorMetadataCorrupt or PlaceholderDelete.ErrorMetadataTooLarge
            ? PlaceholderIdentityRead.MetadataUnreadable
            : PlaceholderIdentityRead.NotRead;
    }

    /// <summary>Whether the path is still waiting before its next attempt.</summary>
    public bool Waits(string rel, DateTime nowUtc)
        => _fails.TryGetValue(rel, out var f) && nowUtc < f.Until;

    /// <summary>The paths that failed often enough to be shown, with their count and last error.</summary>
    public IReadOnlyList<(string, int, string)> Problems =>
        _fails.Where(kv => kv.Value.Fails >= ShowAfterFails)
            .Select(kv => (kv.Key, kv.Value.Fails, kv.Value.Error))
            .OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Lets every path be tried again at once, keeping its count and last error.</summary>
    public void ResetWaits()
    {
        foreach (var rel in _fails.Keys.ToList())
        {
            if (_fails.TryGetValue(rel, out var f))
                _fails[rel] = (f.Fails, DateTime.MinValue, f.Error);
        }
    }

    /// <summary>
    /// Drops both the count and the wait, so a later failure starts again from one.
    /// </summary>
    public void Forget(string rel) => _fails.TryRemove(rel, out _);

    public PlaceholderRepairOutcome Repair(string rel, DateTime nowUtc, Action remove, Action forgetRecord,
        Func<bool> liveEntry, Func<bool> remake)
    {
        if (Waits(rel, nowUtc)) return PlaceholderRepairOutcome.Waits;

        try
        {
            // The record is forgotten before the removal, so it stays forgotten even if the
            // removal throws.
            forgetRecord();
            remove();
        }
        catch (Exception ex)
        {
            int fails = _fails.TryGetValue(rel, out var f) ? f.Fails + 1 : 1;
            // The wait grows with the count, capped by _max. The count carries over between
            // attempts until one succeeds.
            _fails[rel] = (fails, nowUtc + InPlaceEngine.RemoveRetryWait(fails, _first, _max), ex.Message);
            return PlaceholderRepairOutcome.Failed;
        }

        // A successful removal clears the history even if remaking then fails.
        _fails.TryRemove(rel, out _);
        // When there is no live entry to stand in for, the placeholder is only removed, not
        // remade.
        if (!liveEntry()) return PlaceholderRepairOutcome.Removed;
        if (!remake()) return PlaceholderRepairOutcome.Removed;
        return PlaceholderRepairOutcome.Remade;
    }
}
