namespace Syderio.Modules.FloSync.Services;

/// <summary>One worklist entry the workbench is holding up, with the folder it is in. The entry
/// names the file; the folder name is what the person is shown, so it is carried alongside and
/// may be <c>null</c>.</summary>
public sealed record FloSyncBusyFile(string FolderId, string Path, string? FolderName = null);

/// <summary>
/// What the workbench is holding up: the entries read, and how many there are in total.
/// </summary>
public sealed record FloSyncBusyList(IReadOnlyList<FloSyncBusyFile> Files, int Total)
{
    /// <summary>
    /// One shared empty list, with a total of zero, for when nothing is held up.
    /// </summary>
    public static readonly FloSyncBusyList Empty = new(Array.Empty<FloSyncBusyFile>(), 0);
    /// <summary>
    /// Reads only the entries read, not Total, so a list whose entries were not read counts as
    /// empty.
    /// </summary>
    public bool Any => Files.Count > 0;
}
