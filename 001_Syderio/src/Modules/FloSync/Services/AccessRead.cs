namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// What was found when the access list was read, so that a problem with
/// the file is not mistaken for an empty list and turned into a write.
/// </summary>
public sealed record AccessRead(
    AccessList List,
    AccessStatus Status,
    IReadOnlyDictionary<string, AccessMeta> Meta,
    IReadOnlyList<string> Dropped)
{
    /// <summary>
    /// A list that was read whole or in part may be added to; only one
    /// that was read without problems may be removed from.
    /// </summary>
    public bool CanAdd => Status is AccessStatus.Ok or AccessStatus.Partial;

    /// <summary>
    /// Removing needs a clean read, because an entry skipped as invalid would otherwise vanish from
    /// the file on the next write.
    /// </summary>
    public bool CanRemove => Status == AccessStatus.Ok;

    /// <summary>The format version the list was read as.</summary>
    public int Version { get; init; } = AccessVersions.Current;

    /// <summary>True when an older list was moved to the current version in memory.</summary>
    public bool Upgraded { get; init; }

    /// <summary>
    /// Shared instance with an empty list; callers decide from the status whether a write is
    /// allowed.
    /// </summary>
    public static AccessRead Missing { get; } = new(
        AccessList.Empty, AccessStatus.Missing,
        new Dictionary<string, AccessMeta>(), []);

    /// <summary>
    /// Also empty, but CanAdd and CanRemove are both false, so nothing is written over a damaged
    /// file.
    /// </summary>
    public static AccessRead Unreadable { get; } = new(
        AccessList.Empty, AccessStatus.Unreadable,
        new Dictionary<string, AccessMeta>(), []);
}
