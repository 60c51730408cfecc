using System;
using System.Collections.Generic;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Inputs the evaluator turns into disk work for one folder.
/// </summary>
public sealed class InPlacePlanInput
{
    public bool KeepAll { get; init; }
    public bool HoldBackRemake { get; init; }
    public bool IgnorePins { get; init; }
    /// <summary>
    /// Every default collection ignores case, which matches PinRecord's pin paths. Callers who
    /// supply their own collections should use the same comparer, or lookups between them may miss.
    /// </summary>
    public IReadOnlyDictionary<string, GlobalEntry> Global { get; init; } = new Dictionary<string, GlobalEntry>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, DiskEntry> Disk { get; init; } = new Dictionary<string, DiskEntry>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlySet<string> Wanted { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlySet<string> WantedDirs { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, KnownPlaceholder> Known { get; init; } = new Dictionary<string, KnownPlaceholder>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlySet<string> KnownDirs { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlySet<string> PendingDeletes { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Paths with a free-space pass in flight: a placeholder still on disk here is
    /// the pass asking for it and must never count as a user delete, regardless of
    /// what the in-memory pending set says about timing.
    /// </summary>
    public IReadOnlySet<string> Freeing { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Files with writes still in flight: a path in here was written since the last
    /// sync-times marker, its global LMT is newer than that and says nothing about
    /// which side changed, so the write back path has to skip it.
    /// </summary>
    public IReadOnlySet<string> Busy { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Site ignore list as one relative path's decision: a path that resolves to
    /// true is none of syncthing's business, not on disk and not in global state.
    /// Callers filter CloudSetup.IgnorePaths with CloudFilesProvider.IgnoredAt.
    /// </summary>
    public Func<string, bool> IsSiteIgnored { get; init; } = _ => false;

    /// <summary>
    /// Optional content fingerprint of a relative file path: when this returns
    /// the same value on disk and in global state, the item counts as converged
    /// no matter what the timestamps say. Disk gets it via a sparse open, global
    /// via a chunked fetch; null or a null answer declines the comparison.
    /// </summary>
    public Func<string, string> IdentityOf { get; init; } = _ => null;

    /// <summary>
    /// Mass delete building floor: paths below this count never look like a gesture.
    /// </summary>
    public int MassDeleteFloor { get; init; } = 50;

    /// <summary>
    /// Floor of the whole-tree lost gesture: a scan missing every marked path reads
    /// as a damaged local folder below this count instead (a user clearing a small
    /// folder), so write back can't pull it from global.
    /// </summary>
    public int LostGestureFloor { get; init; } = 5;

    /// <summary>
    /// Markers that vanished with no delete record: under a mass delete this is the
    /// user's shot at the cloud filter, counted towards the building; otherwise the
    /// lost ones join the pull list as they are again. Empty off Windows.
    ///
    /// A lost marker whose parent folder is missing too is NOT here even with keep-all
    /// on: that's a deleted subtree, not a pull (only the parentless ones, i.e. a wiped
    /// root folder, are).
    /// </summary>
    public IReadOnlySet<string> Unlisted { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
}
