namespace Syderio.Modules.FloSync.Services;

public sealed record ShareEntry(
    string Path,                    // share-relative
    long Size,
    DateTime ModifiedUtc,
    ShareEntryKind Kind);

public sealed record ShareListing(
    IReadOnlyList<ShareEntry> Entries,
    bool Complete)                  // false when the listing stopped partway
{
    /// <summary>
    /// Symlinks count as files here.
    /// </summary>
    public int FileCount => Entries.Count(e => e.Kind != ShareEntryKind.Folder);
    /// <summary>
    /// Folder sizes are left out of the byte total.
    /// </summary>
    public long Bytes => Entries.Where(e => e.Kind != ShareEntryKind.Folder).Sum(e => e.Size);
}

/// <summary>
/// A request for one device to erase a share's Resilio state.
/// </summary>
public sealed record ResilioRemoveRequest(
    string Id,
    ResilioRemoveKind Kind,
    string Share,
    string TargetDeviceId,          // the Resilio device ID
    string TargetName,
    string RequestedBy,
    string RequestedByDevice,
    DateTime CreatedUtc,
    string? LookId = null,          // absent means the default
    string? ReportHash = null);     // the report shown at request time
