namespace Syderio.Modules.FloSync.Services;

/// <summary>The pure plan for a folder that comes back: which machines get it ticked and which keep it
/// off. No files, no dialogs.</summary>
public static class AccessNewFolderTicks
{
    /// <summary>Every known machine's new roots. The wanted machines get <paramref name="rel"/> ticked;
    /// every other machine that would have it ticked through a parent gets it toggled off. Error is the
    /// refusal sentence when a toggle cannot be made.</summary>
    public static (Dictionary<string, IReadOnlyList<string>> Ticks, string? Error) Plan(
        AccessRead read, IReadOnlyList<FloSyncFolder> listNow, IReadOnlyList<FloSyncFolder> company,
        string rel, IEnumerable<string> wanted, IEnumerable<string> known, IFolderTree? tree,
        Func<string, bool>? isServer = null)
    {
        // Both sets are normalised before comparing, so the same machine written two ways is
        // planned once.
        var wantedSet = new HashSet<string>(wanted.Select(AccessTargets.Normalize), StringComparer.Ordinal);
        var targets = new HashSet<string>(known.Select(AccessTargets.Normalize), StringComparer.Ordinal);
        // Wanted machines are added to the known ones, so a wanted machine missing from the known
        // list still gets its ticks.
        foreach (var target in wantedSet)
            targets.Add(target);

        var ticks = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        foreach (var target in targets)
        {
            var roots = AccessApply.RootsOf(read, target, company, isServer).ToList();
            // The list built here holds only this target's current roots, so each machine is
            // judged on its own rows.
            var list = AccessList.Empty.With(target, roots, listNow);
            if (wantedSet.Contains(target))
            {
                // rel is added only when no existing root already covers it, so a machine ticked
                // through a parent gets no duplicate row.
                if (!FloSyncAccess.IsTicked(list, target, rel))
                    roots.Add(rel);
            }
            else if (FloSyncAccess.IsTicked(list, target, rel))
            {
                // Toggling off under a ticked parent may split that parent into its siblings,
                // which needs the folder tree; with a null tree the toggle may refuse.
                var change = FloSyncAccess.Toggle(list, target, rel, tree, listNow, null);
                // The first refusal stops the plan; the ticks gathered so far come back with it
                // but must not be written.
                if (change.Error != null) return (ticks, change.Error);
                roots = change.List.Roots(target).ToList();
            }
            ticks[target] = roots;
        }
        return (ticks, null);
    }
}
