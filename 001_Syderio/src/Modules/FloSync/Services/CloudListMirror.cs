using System.Text.Json.Nodes;
using Syderio.Modules.FloSync;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.FloSync.Services;

/// <summary>The outcome of a list-mirroring pass.</summary>
public sealed record CloudListMirrorResult(bool Ran, string Message, int DeviceRows = 0,
    int AccessWritten = 0, int AccessDeleted = 0, int FoldersWritten = 0, int FoldersMarkedRemoved = 0)
{
    /// <summary>
    /// Any nonzero count marks the pass as changed, so a run that only deleted access rows or only
    /// flagged folders as removed still counts. The counts are never negative here, so the sum is
    /// zero only when every count is zero.
    /// </summary>
    public bool Changed => DeviceRows + AccessWritten + AccessDeleted + FoldersWritten + FoldersMarkedRemoved > 0;
    /// <summary>
    /// A skipped pass has Ran false and all counts zero, so Changed is false.
    /// </summary>
    public static CloudListMirrorResult Skipped(string why) => new(false, why);
}

/// <summary>
/// Everything a mirroring pass needs from the outside world, gathered up front: this
/// device's identity and the folder and member access reads.
/// </summary>
public sealed record CloudListMirrorInput(string MyDeviceId, string Machine, string UserLabel,
    FolderListRead Folders, AccessRead Access);

/// <summary>
/// The changes a mirroring pass plans for the lists: access rows to write, access rows
/// to delete, folder rows to write, and folders to flag as removed.
/// </summary>
public sealed record CloudListMirrorPlan(
    IReadOnlyList<JsonObject> AccessUpserts,
    IReadOnlyList<string> AccessDeletes,
    IReadOnlyList<JsonObject> FolderUpserts,
    IReadOnlyList<string> FolderRemovals)
{
    /// <summary>
    /// True only when all four lists are empty, so a plan with just deletes or removals is still
    /// not empty.
    /// </summary>
    public bool IsEmpty => AccessUpserts.Count + AccessDeletes.Count
        + FolderUpserts.Count + FolderRemovals.Count == 0;
}
