using System;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// One company's readiness for the hand-off: the area states as the sync folder
/// shows them, and the machines still behind. Settled means Moved plus a settled
/// stamp; Ready adds the machine dimension: no recently seen machine whose
/// embodiment report does not say it is on System.
/// </summary>
public sealed record SyderioSystemReadiness(
    IReadOnlyList<SyderioAreaStatus> Areas,
    IReadOnlyList<string> Behind)
{
    /// <summary>How many areas are settled: Syderio's own files are the Syderio
    /// System copy and the settled round was seen. Moved without settled does not count.</summary>
    public int Settled => SyderioAreaFiles.SettledCount(Areas);

    /// <summary>
    /// Ready needs every area of MoveOrder settled and nobody behind.
    /// </summary>
    public bool Ready => Settled == SyderioSystemLayout.MoveOrder.Count && Behind.Count == 0;

    /// <summary>Builds readiness from the area states, the device registry and the
    /// synced declarations. This computer is behind while one of its registry folders
    /// still lies under General\SydeRio. Every other valid, not removed device seen
    /// recently enough is behind unless its latest declaration puts FloSync on System.</summary>
    public static SyderioSystemReadiness Build(
        IReadOnlyList<SyderioAreaStatus> areas,
        IEnumerable<FloSyncDeviceEntry> registry,
        IEnumerable<SyderioSeen> seen,
        string myDeviceId,
        string myMachine,
        IEnumerable<string> myRegistryFolders,
        Func<string, bool> isRemoved,
        DateTime nowUtc)
    {
        var behind = new List<string>();

        if (myRegistryFolders.Any(IsUnderGeneral))
        {
            behind.Add(myMachine + " (this computer)");
        }

        var latest = new Dictionary<string, SyderioSeen>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in seen ?? Array.Empty<SyderioSeen>())
        {
            // Keeps the newest declaration per device, matched case-insensitively, so a duplicate
            // or older file for the same computer cannot mask a later report.
            if (!latest.TryGetValue(s.DeviceId, out var cur) || cur.UpdatedUtc < s.UpdatedUtc) latest[s.DeviceId] = s;
        }

        // Drops this computer, removed devices and any not updated within CountsIfSeenWithin, then
        // keeps only the newest registry entry per id, sorted by machine name for a stable list.
        var others = (registry ?? Array.Empty<FloSyncDeviceEntry>())
            .Where(e => FloSyncRegistry.IsValidDeviceId(e.DeviceId)
                        && !string.Equals(e.DeviceId, myDeviceId, StringComparison.OrdinalIgnoreCase)
                        && !isRemoved(e.DeviceId)
                        && nowUtc - e.UpdatedUtc <= SyderioSystemMover.CountsIfSeenWithin)
            .GroupBy(e => e.DeviceId, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(e => e.UpdatedUtc).First())
            .OrderBy(e => e.Machine, StringComparer.OrdinalIgnoreCase);

        foreach (var entry in others)
        {
            // No declaration, no FloSync entry, or any place other than System all count as
            // behind; silence never reads as moved.
            if (!latest.TryGetValue(entry.DeviceId, out var s) || !s.Areas.TryGetValue(SyderioArea.FloSync, out var p)
                                                               || p != SyderioAreaPlace.System)
            {
                // A machine with no name shows as the first seven characters of its id, so a valid
                // device id must be at least seven characters long.
                behind.Add(string.IsNullOrWhiteSpace(entry.Machine) ? entry.DeviceId[..7] : entry.Machine);
            }
        }

        return new SyderioSystemReadiness(areas ?? Array.Empty<SyderioAreaStatus>(), behind);
    }

    public static bool IsUnderGeneral(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // Splits on either slash, so "D:/Co/General/SydeRio/x" and "D:\Co\General\SydeRio" both
        // match; "General" alone, as the last part, does not.
        var parts = path.Replace('/', '\\').TrimEnd('\\').Split('\\');
        for (var i = 0; i + 1 < parts.Length; i++)
        {
            if (string.Equals(parts[i], "General", StringComparison.OrdinalIgnoreCase)
                && string.Equals(parts[i + 1], "SydeRio", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>Areas only, nothing behind: for callers where the machine picture is
    /// not visible.</summary>
    public static SyderioSystemReadiness AreasOnly(IReadOnlyList<SyderioAreaStatus> areas) =>
        new(areas, Array.Empty<string>());
}
