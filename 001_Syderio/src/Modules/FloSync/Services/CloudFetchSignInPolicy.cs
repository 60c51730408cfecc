using System.Globalization;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The pure rules of "fetch on a new device". Everything here takes values and returns values — no file
/// or network IO — so each rule is testable, and the callers just gather the facts.
/// </summary>
public static class CloudFetchSignInPolicy
{
    /// <summary>The marker id of this device's own outgoing request.</summary>
    public const string OwnMarker = "own";

    /// <summary>The id the envelope packs and the target accepts: the allocation's HandoverId, or "t" +
    /// the allocation's UTC ticks when it has none.</summary>
    public static string SignInId(CloudAllocation a) =>
        string.IsNullOrWhiteSpace(a.HandoverId) ? "t" + a.AllocatedUtc.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture) : a.HandoverId;

    /// <summary>A request may be accepted only when it is for this provider, asks for THIS device
    /// (compared case-insensitively), comes from the runner the allocation names, and carries the
    /// allocation's sign-in id.</summary>
    public static bool MayAccept(CloudAllocation a, HandoverMeta meta, string myDeviceId, CloudProvider provider) =>
        a is not null
        && meta.Provider == provider
        && !string.IsNullOrEmpty(myDeviceId)
        && string.Equals(meta.TargetDeviceId, myDeviceId, StringComparison.OrdinalIgnoreCase)
        && string.Equals(meta.FromDeviceId, a.RunnerDeviceId, StringComparison.OrdinalIgnoreCase)
        && string.Equals(meta.HandoverId, SignInId(a), StringComparison.Ordinal);

    /// <summary>
    /// Is there an already accepted, current status to reuse instead of writing a new one: an accepted
    /// status for this allocation's <see cref="SignInId"/>, updated no earlier than 5 s before the
    /// allocation.
    /// </summary>
    public static bool HasCurrent(HandoverStatus status, CloudAllocation a)
    {
        // The 5-second allowance keeps a status written just before the allocation time counted as
        // current.
        if (status is not null && status.IsAccepted
            && string.Equals(status.HandoverId, SignInId(a), StringComparison.Ordinal))
            return status.UpdatedUtc >= a.AllocatedUtc.AddSeconds(-5);
        // A null status, one not accepted, or one for another sign-in id is never current.
        return false;
    }

    /// <summary>
    /// Whether to discard this provider's cached local answer (true = delete the cached token):
    ///  - no cached token: nothing to discard;
    ///  - <paramref name="mayNeed"/> false: always drop;
    ///  - with an allocation: keep only when the marker packs that allocation's <see cref="SignInId"/>;
    ///    an own marker never counts;
    ///  - without an allocation: drop only when an unlink note exists and the marker is not the own marker.
    /// </summary>
    public static bool ShouldDrop(bool hasToken, bool? mayNeed, CloudAllocation a, HandoverMarker marker,
        CloudUnlinkNote unlinked)
    {
        // The order of checks matters: no token wins over everything, then a false mayNeed; a null
        // mayNeed falls through to the marker rules.
        var hasAnswer = hasToken;
        if (!hasAnswer)
            return false;                                      // nothing cached to discard
        if (mayNeed is false)
            return true;                                       // local membership gone
        // A null marker is neither own nor matching, so with an allocation present it always means
        // drop.
        var ownMarker = marker is not null
            && string.Equals(marker.HandoverId, OwnMarker, StringComparison.Ordinal);
        if (a is not null)
        {
            // Allocation present: keep only a marker packing THIS allocation. OWN markers never count.
            var idMatch = marker is not null && !ownMarker
                && string.Equals(marker.HandoverId, SignInId(a), StringComparison.Ordinal);
            // Example: an allocation with no HandoverId packs "t" plus its UTC ticks, so only a
            // marker carrying that exact text keeps the token.
            return !idMatch;
        }
        // No allocation: an own marker keeps the answer; otherwise an unlink note decides.
        return !ownMarker && unlinked is not null;
    }
}
