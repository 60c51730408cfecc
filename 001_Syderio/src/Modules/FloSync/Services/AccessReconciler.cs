using System;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// A device together with whether it acts as the server.
/// </summary>
public sealed record AccessDevice(string Id, bool IsServer);

/// <summary>
/// Every folder the tool wants its replicated devices to hold. A company with
/// no subscriptions wants nothing under "Subs", and that is an empty list, not an error.
/// </summary>
public sealed record AccessWanted(
    IReadOnlyList<FloSyncFolder> Company,
    IReadOnlyList<FloSyncFolder> Subs)
{
    /// <summary>
    /// Shared empty instance with no company or subscription folders; Has returns false for every
    /// id.
    /// </summary>
    public static AccessWanted Nothing { get; } = new(Array.Empty<FloSyncFolder>(), Array.Empty<FloSyncFolder>());
    /// <summary>
    /// Company folders come first, then Subs, in list order; duplicates are not removed.
    /// </summary>
    public IEnumerable<FloSyncFolder> All => Company.Concat(Subs);
    /// <summary>
    /// Matches ids by exact ordinal text, so case differs means no match. Each call re-walks both
    /// lists, and a folder id present in both Company and Subs is still just true.
    /// </summary>
    public bool Has(string folderId) => All.Any(f => string.Equals(f.Id, folderId, StringComparison.Ordinal));
}

/// <summary>A single removal instruction.</summary>
/// <param name="FolderId">The managed folder under removal.</param>
/// <param name="RelativePath">Path of the object on the replica.</param>
/// <param name="Kind">How the content is to be removed.</param>
/// <param name="Keep">Paths that must survive the removal.</param>
/// <param name="Reason">Why the item is removed.</param>
public sealed record AccessRemovalPlan(
    string FolderId,
    string RelativePath,
    AccessRemoval Kind,
    IReadOnlyList<string> Keep,
    string Reason);
