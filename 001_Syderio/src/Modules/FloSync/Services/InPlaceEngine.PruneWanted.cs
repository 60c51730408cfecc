using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

public sealed partial class InPlaceEngine : IDisposable
{
    private enum PauseVerdict
    {
        InSync,
        UserChanged,
        NewerElsewhere,
        Other,
    }

    // -------------------------------------------------------------------
    // Pruning
    // -------------------------------------------------------------------
    /// <summary>
    /// Checks up to 20 wanted names per pass, starting where the previous pass stopped,
    /// and asks the server about each. A name the local side reports as missing, ignored
    /// or invalid, or as deleted while the global side is deleted or unknown, is no longer
    /// wanted. Returns whether anything was pruned; if so, the wanted set is applied again.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> PruneWantedAsync(DiskWalk walk, System.Threading.CancellationToken ct)
    {
        // An incomplete walk could make present files look missing, so nothing is pruned.
        if (walk.Incomplete) return false;
        var names = _wanted.Keys
            .Where(k => IsPruneCandidate(walk, k))
            .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (names.Count == 0) return false;
        bool pruned = false;
        // Rotating the sorted list from the cursor means each pass checks a different window; with
        // 7 names and cursor 20, the pass starts at index 6 and wraps.
        int start = _pruneCursor % names.Count;
        // At most 20 server calls per pass; a list shorter than 20 is checked once in full, not
        // repeated.
        foreach (var name in names.Skip(start).Concat(names.Take(start)).Take(20))
        {
            ct.ThrowIfCancellationRequested();
            System.Text.Json.Nodes.JsonObject f;
            try
            {
                f = await _api.GetFileInfoAsync(_folderId, InPlaceNames.ToApiPath(name), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { continue; }
            var lf = f?["local"] as System.Text.Json.Nodes.JsonObject;
            var rf = f?["global"] as System.Text.Json.Nodes.JsonObject;
            bool dirtyF = lf == null
                || (lf["ignored"]?.GetValue<bool>() ?? false)
                || (lf["invalid"]?.GetValue<bool>() ?? false);
            // A local deletion counts only when the global side is also deleted or absent, so a
            // file still live elsewhere stays wanted.
            bool deletedF = lf != null
                && lf["deleted"]?.GetValue<bool>() == true
                && (rf != null ? (rf["deleted"]?.GetValue<bool>() ?? false) : true);
            // Pruned is set only when the name was actually removed from the wanted set.
            if ((dirtyF || deletedF) && Unwant(name)) pruned = true;
        }
        // The cursor advances by 20 even when fewer names were checked; the modulo above keeps it
        // in range.
        _pruneCursor = _pruneCursor + 20;
        if (pruned) await ApplyWantedAsync(ct).ConfigureAwait(false);
        return pruned;
    }
}
