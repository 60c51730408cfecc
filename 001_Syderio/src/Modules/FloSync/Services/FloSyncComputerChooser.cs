using System;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Which of the Windows profiles of this computer holds the FloSync that becomes the
/// computer's: pure, no disk and no threads, so it is what the tests try directly.
/// </summary>
/// <remarks>
/// <para>
/// With more than one candidate, the profiles are ranked by how many other machines' link files know their device,
/// then by the newest card for their device, then by the newest config. A tie, an unreadable registry or a best
/// profile without a readable device id chooses none, and the people decide.
/// </para>
/// </remarks>
public static class FloSyncComputerChooser
{
    /// <param name="candidates">Every Windows profile with a FloSync data folder.</param>
    /// <param name="cards">The card registry, null when it could not be read: refuses then, an unreadable card
    /// must not hand the choice back to the most used installation by accident.</param>
    /// <param name="links">The shared link files, null when unreadable: refuses then too.</param>
    /// <param name="machine">This computer's card name.</param>
    public static FloSyncChoice Choose(
        IReadOnlyList<FloSyncStateCandidate> candidates,
        IReadOnlyList<FloSyncDeviceEntry>? cards,
        IReadOnlyList<FloSyncLinkFile>? links,
        string machine)
    {
        // With no candidate there is nothing to rank, and ranked[1] below would not exist: the two
        // checks before the registry check keep the ranking to two or more profiles.
        if (candidates.Count == 0)
        {
            return new FloSyncChoice(null, "no Windows profile has FloSync");
        }
        if (candidates.Count == 1)
        {
            return new FloSyncChoice(candidates[0], "the only Windows profile with FloSync (" + candidates[0].ProfileUser + ")");
        }
        // An empty card list refuses like an unreadable one, but an empty link list does not:
        // every profile then counts as known by 0 and the cards and config times decide.
        if (cards is null || cards.Count == 0 || links is null)
        {
            return new FloSyncChoice(null,
                candidates.Count + " Windows profiles have FloSync and the device registry cannot be read, so none is chosen");
        }

        // The link files of the other machines, the newest per device.
        var name = (machine ?? "").Trim();
        // This computer's own link file is left out, so a profile cannot count toward itself; the
        // machine names are compared trimmed and case-blind, and a null machine counts as an empty
        // name.
        var others = links
            .Where(l => l is not null && !string.Equals(l.Machine.Trim(), name, StringComparison.OrdinalIgnoreCase))
            .GroupBy(l => l.DeviceId, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(l => l.UpdatedUtc).First())
            .ToList();
        // A profile without a device id is known by 0 and has no card, so it ranks below any
        // profile with an id that is known or carded.
        int LinksWith(string? id) => string.IsNullOrEmpty(id)
            ? 0
            : others.Count(l => l.Peers.Any(p => string.Equals(p.PeerId, id, StringComparison.OrdinalIgnoreCase)));
        DateTime CardOf(string? id) => string.IsNullOrEmpty(id)
            ? DateTime.MinValue
            : cards.Where(c => string.Equals(c.DeviceId, id, StringComparison.OrdinalIgnoreCase))
                   .Select(c => c.UpdatedUtc)
                   .DefaultIfEmpty(DateTime.MinValue)
                   .Max();

        // A profile's rank key is (Known, Card, ConfigTimeUtc), all descending: for example, 3
        // links beat 2 links whatever the card dates are.
        var ranked = candidates
            .Select(c => (Candidate: c, Known: LinksWith(c.DeviceId), Card: CardOf(c.DeviceId)))
            .OrderByDescending(x => x.Known)
            .ThenByDescending(x => x.Card)
            .ThenByDescending(x => x.Candidate.ConfigTimeUtc)
            .ToList();

        var best = ranked[0];
        var next = ranked[1];
        // Only the top two are compared: a full tie there refuses, even when a third profile
        // differs.
        if (best.Known == next.Known && best.Card == next.Card && best.Candidate.ConfigTimeUtc == next.Candidate.ConfigTimeUtc)
        {
            return new FloSyncChoice(null, "the Windows profiles cannot be told apart (" + Describe(ranked) + "), so none is chosen");
        }
        // This runs after the tie check, so an id-less best that is still distinct (for example,
        // only newer config) refuses here rather than being moved without a device.
        if (string.IsNullOrEmpty(best.Candidate.DeviceId))
        {
            return new FloSyncChoice(null, "the best profile's device id cannot be read (" + Describe(ranked) + "), so none is chosen");
        }
        return new FloSyncChoice(best.Candidate,
            "chosen " + best.Candidate.ProfileUser + " of " + Describe(ranked));
    }

    /// <summary>
    /// This keeps the first seven characters, or fewer when the id is shorter, for the log only.
    /// </summary>
    private static string Short(string? id) => string.IsNullOrEmpty(id) ? "(no id)" : id[..Math.Min(id.Length, 7)];

    internal static string Describe(IEnumerable<(FloSyncStateCandidate Candidate, int Known, DateTime Card)> xs) =>
        string.Join(", ", xs.Select(x => x.Candidate.ProfileUser + " " + Short(x.Candidate.DeviceId) +
            " known by " + x.Known + (x.Card == DateTime.MinValue ? ", no card" : ", card " + x.Card.ToString("yyyy-MM-dd HH:mm"))));
}
