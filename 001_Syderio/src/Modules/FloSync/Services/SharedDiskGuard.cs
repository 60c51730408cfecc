using System;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Modules.FloSync.Services;

public sealed record SharedDiskInfo(IReadOnlyList<SharedDiskOther> Others)
{
    /// <summary>
    /// Blank or missing names show as "unknown user"; names are trimmed, deduplicated
    /// case-insensitively and sorted, so two cards for one person list them once.
    /// </summary>
    public string Users => string.Join(", ",
        Others.Select(o => string.IsNullOrWhiteSpace(o.UserName)
                ? "unknown user"
                : o.UserName.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
}

// Material deletes on the Q: drive (clear a translate-only folder, remove a
// panel) are tombstones that propagate to every PC (PCs trust each other).
// Guard: another Windows profile/account on the SAME computer also runs
// FloSync and syncs the same Q: drive — dangerous-site rule C13. Then any
// removal (folder not cleared; wizard step skipped) tells the staff person
// exactly who they would affect.
public static class SharedDiskGuard
{
    // An other account's last heartbeat must be this recent for its card to
    // stand in the way of a delete.
    public static readonly TimeSpan CardMaxAge = FloSyncConstants.RegistryMaxAge;

    // Returns the other logon users on THIS machine that also sync the same
    // Q: drive: FloSync registry cards whose machine name is this computer's
    // and whose device id is not ours. Null when there are none or the cards
    // cannot be read.
    public static SharedDiskInfo Find(
        IEnumerable<FloSyncDeviceEntry> cards,
        string machine,
        string ownDeviceId,
        DateTime nowUtc)
    {
        // Any failure reading the cards is treated as "no other profile", so a bad card never
        // throws into a delete path.
        try
        {
            if (cards == null || string.IsNullOrWhiteSpace(machine))
                return null;

            var m = machine.Trim();
            // With no own id, nothing is excluded by id and every card for this machine counts.
            var own = (ownDeviceId ?? "").Trim();
            // Only one card per device id survives, the newest, so a device that wrote several
            // heartbeats counts once. Cards older than CardMaxAge drop out.
            var others = cards
                .Where(e => e != null)
                .Select(e => e)
                .Where(e => string.Equals((e.Machine ?? "").Trim(), m,
                    StringComparison.OrdinalIgnoreCase))
                .Where(e => own.Length == 0 ||
                            !string.Equals((e.DeviceId ?? "").Trim(), own,
                                StringComparison.OrdinalIgnoreCase))
                .Where(e => nowUtc - e.UpdatedUtc <= CardMaxAge)
                .GroupBy(e => (e.DeviceId ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderByDescending(e => e.UpdatedUtc).First())
                .OrderBy(e => e.UserName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => e.DeviceId, StringComparer.OrdinalIgnoreCase)
                .Select(e => new SharedDiskOther(
                    e.DeviceId,
                    e.UserName ?? "",
                    e.UpdatedUtc))
                .ToList();

            // Null rather than an empty info, so callers can test for null alone.
            return others.Count == 0 ? null : new SharedDiskInfo(others);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Needs a non-null info; Users is read from it directly.
    /// </summary>
    public static string NotClearedText(string folder, SharedDiskInfo info) =>
        $"{folder}: not cleared, because another Windows profile on this computer ({info.Users}) syncs the same Q: drive";

    public static string PageLine(SharedDiskInfo info) =>
        $"Another Windows profile on this computer ({info.Users}) also runs FloSync on this Q: drive. Syderio will not clear or remove folders here until each profile has its own Q: drive.";
}
