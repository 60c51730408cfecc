namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The decision half of the one-time upgrade of a cloud share's legacy single status file,
/// separated from the I/O so it is unit-testable. The upgrade synthesises this machine's member
/// file from the legacy line's run result so the share keeps showing it already tested, and
/// waits for this machine's own device registration rather than inventing one.
/// </summary>
public static class CloudMigration
{
    /// <param name="WriteMember">The member file to write now, or null.</param>
    /// <param name="DeleteLegacy">True once the legacy file no longer needs to exist.</param>
    public sealed record Plan(CloudMember? WriteMember, bool DeleteLegacy);

    /// <summary>
    /// Decides what, if anything, to do with the legacy line:
    /// 1) nothing when there is no legacy file or it is not this machine's;
    /// 2) delete it when this machine has no token;
    /// 3) delete once the member already exists;
    /// 4) otherwise build the member from the legacy line, waiting when the device id is not
    /// registered yet.
    /// </summary>
    public static Plan Decide(CloudStatus? legacy, bool hasToken, string machine, string user,
                              string? myDeviceId, bool ownMemberExists, DateTime nowUtc)
    {
        // Every outcome leaves the file in place unless this rule is met exactly: this machine
        // wrote the legacy line.
        if (legacy is null) return new Plan(null, false);
        if (!string.Equals(legacy.UploaderMachine, machine, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(legacy.UploaderUser, user, StringComparison.OrdinalIgnoreCase))
            return new Plan(null, false);
        // Deleting with no member to write means the run history of an untracked share is dropped
        // on purpose.
        if (!hasToken) return new Plan(null, true);     // untracked share: nothing to keep
        // An existing member file takes precedence, so the legacy result never overwrites newer
        // state.
        if (ownMemberExists) return new Plan(null, true);
        // The legacy file is kept, so the decision is made again on a later pass once the device
        // id is registered.
        if (string.IsNullOrEmpty(myDeviceId) || !FloSyncRegistry.IsValidDeviceId(myDeviceId))
            return new Plan(null, false);               // register first, then upgrade
        // UpdatedUtc is set to now, so the rebuilt member counts as fresh while its run fields
        // keep the legacy values.
        var member = new CloudMember(legacy.Provider, myDeviceId!, machine, user,
            legacy.ConnectedUtc, nowUtc, legacy.LastRunUtc, legacy.LastResult, legacy.Files, legacy.Bytes);
        return new Plan(member, true);
    }
}
