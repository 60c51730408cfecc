namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Who may do the MANAGING FloSync does: set a PC down, take a shared folder
/// off the network, keep it on every PC, name a PC.
///
/// A person is a manager when they OWN this computer or are an ADMIN.
/// </summary>
public static class FloSyncManagers
{
    public const string NotAllowedMessage =
        "Only an admin or the owner can make changes.";

    /// <summary>
    /// Either role alone is enough; neither flag narrows the other.
    /// </summary>
    public static bool CanManage(bool isOwner, bool isAdmin) => isOwner || isAdmin;

    /// <summary>
    /// Whether the page may show its manager controls: when the caller may
    /// manage, or, for a caller not signed in, when it was the owner last
    /// time it was known.
    /// </summary>
    public static bool CanViewAsManager(bool canManage, bool signedIn, bool lastKnownOwner)
        => canManage || (!signedIn && lastKnownOwner);
}
