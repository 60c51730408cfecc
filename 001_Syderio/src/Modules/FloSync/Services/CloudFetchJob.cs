namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// One folder's worth of work for the background cloud-fetch pipeline.
/// </summary>
/// <param name="Folder">The synced-folder metadata record.</param>
/// <param name="Provider">The folder's cloud provider.</param>
/// <param name="LocalFolder">The local folder to sync.</param>
/// <param name="Allowed">True if the local folder passed the user's allowed folder types.</param>
/// <param name="Workdir">The folder's working directory.</param>
/// <param name="VersionsRoot">Where stale copies/deletions are snapshotted.</param>
/// <param name="CloudRoot">The provider's remote root; <c>null</c> for providers without a remote root.</param>
/// <param name="CloudFolderName">The provider's remote folder name; <c>null</c> for providers without one.</param>
/// <param name="PendingConflicts">Files that changed both locally and remotely since the last sync.</param>
/// <param name="FirstRun">True if this is the first sync of this folder.</param>
public sealed record CloudFetchJob(
    FloSyncFolder Folder,
    CloudProvider Provider,
    string LocalFolder,
    bool Allowed,
    string Workdir,
    string VersionsRoot,
    string? CloudRoot,
    string? CloudFolderName,
    IReadOnlyList<string> PendingConflicts,
    bool FirstRun);
