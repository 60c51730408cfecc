/*
 * Fixed settings for the FloSync module: folder id, label and path, the device registry folder,
 * the local API endpoint, trashcan retention, and the registry and reconcile intervals.
 */
namespace Syderio.Modules.FloSync.Services;

public static class FloSyncConstants
{
    public const bool Enabled = true;

    public const string FolderId = "flosync-test";
    public const string FolderLabel = "FloSync Test";
    public const string FolderPath = @"Q:\FloSync Test";

    public const string RegistryFolder = @"Q:\General\SydeRio\FloSync\devices";

    public const int ApiPort = 8385;
    /// <summary>
    /// This repeats ApiPort, so the two values must be changed together.
    /// </summary>
    public const string ApiAddress = "127.0.0.1:8385";

    public const int TrashcanCleanoutDays = 30;
    public static readonly bool PhonesOnRing = true;
    public static readonly TimeSpan RegistryRefresh = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan RegistryMaxAge = TimeSpan.FromDays(30);
    public static readonly TimeSpan ReconcileEvery = TimeSpan.FromSeconds(60);
}
