namespace Syderio.Modules.FloSync.Services;

using static InPlaceNames;

/// <summary>What the pin attributes on a path add up to.</summary>
public static class InPlacePins
{
    /// <summary>
    /// Bits of FileAttributes that .NET leaves unnamed; they are read here as the pinned and
    /// unpinned marks.
    /// </summary>
    private const FileAttributes PinnedAttribute = (FileAttributes)0x80000;
    private const FileAttributes UnpinnedAttribute = (FileAttributes)0x100000;

    public static PinState FromAttributes(FileAttributes a)
    {
        var pinned = (a & PinnedAttribute) != 0;
        var unpinned = (a & UnpinnedAttribute) != 0;
        // Both bits set is treated the same as neither, so a conflicting mark never forces either
        // action.
        return pinned == unpinned ? PinState.None                              // not recorded either way, or both recorded
            : pinned ? PinState.Pinned : PinState.Unpinned;
    }

    /// <summary>
    /// The topmost pinned folders on the disk, leaving out ignored ones and those
    /// of the "other" kind.
    /// </summary>
    public static List<string> PinnedTop(IEnumerable<DiskEntry> disk, Func<string, bool> ignored)
    {
        var pinned = disk.Where(d => d.IsDirectory && d.Pin == PinState.Pinned && d.Kind != DiskKind.Other && !ignored(d.Rel))
                         .Select(d => d.Rel).ToList();
        // Example: with "a" and "a\b" both pinned, only "a" is kept. Equal paths are never
        // dropped, since IsUnder is strict.
        return pinned
            .Where(p => !pinned.Any(o => IsUnder(p, o)))   // a pinned folder inside another pinned one is covered by it
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static bool IsUnderAny(string rel, IReadOnlyCollection<string> pinnedTop)
    {
        foreach (var p in pinnedTop)
            if (IsUnder(rel, p)) return true;
        return false;
    }

    /// <summary>
    /// Files marked unpinned that were not unpinned in the previous pass, outside the
    /// pinned folders and not skipped. <paramref name="current"/> receives every
    /// unpinned file found now.
    /// </summary>
    public static List<string> NewlyUnpinned(IEnumerable<DiskEntry> disk,
        IReadOnlyCollection<string> pinnedTop, IReadOnlySet<string> previous,
        bool baselineDone, Func<string, bool> skip, out HashSet<string> current)
    {
        // current is filled even before the baseline is done, so the next pass has a set to
        // compare against.
        current = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var fresh = new List<string>();
        foreach (var d in disk)
        {
            if (d.IsDirectory || d.Pin != PinState.Unpinned) continue;
            current.Add(d.Rel);
            // Nothing counts as newly unpinned until the baseline is done, so the first pass does
            // not treat every unpinned file as a fresh request.
            if (baselineDone && !previous.Contains(d.Rel)
                && d.Kind is DiskKind.Stub or DiskKind.Hydrated
                && !IsUnderAny(d.Rel, pinnedTop) && !skip(d.Rel))
                fresh.Add(d.Rel);
        }
        // Sorted so the order does not depend on the order of the disk walk.
        fresh.Sort(StringComparer.OrdinalIgnoreCase);
        return fresh;
    }
}
