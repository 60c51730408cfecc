using System;

namespace Syderio.Modules.FloSync.Services;

/// <summary>The controls: kill switch, the one path FloSync is
/// allowed to manage, the registry share it points Syncthing at, and the
/// local port of Syncthing's API.</summary>
public static class FloSyncConstants
{
    // Kill switch for the module's Syncthing work.
    public const bool Enabled = true;

    // Whether phone entries are offered.
    public static readonly bool PhonesOnRing = true;

    // Single folder for now.
    public const string FolderId = "flosync-test";
    public const string FolderLabel = "FloSync Test";
    public const string FolderPath = @"Q:\FloSync Test";

    /// <summary>The registry share every Syncthing in this module uses.</summary>
    public const string RegistryFolder = @"Q:\General\SydeRio\FloSync\devices";

    // How often the device registry is re-read.
    public static readonly TimeSpan RegistryRefresh = TimeSpan.FromMinutes(10);

    // Age past which a registry entry counts as stale.
    public static readonly TimeSpan RegistryMaxAge = TimeSpan.FromDays(30);

    // Interval of the periodic reconcile pass.
    public static readonly TimeSpan ReconcileEvery = TimeSpan.FromSeconds(60);

    // Syncthing's local endpoint, and how many days its trash-can versioning
    // keeps removed files.
    public const int ApiPort = 8385;
    /// <summary>
    /// This holds the same port as ApiPort, written as text, so both must change together.
    /// </summary>
    public const string ApiAddress = "127.0.0.1:8385";
    /// <summary>
    /// This is a count of days, not a TimeSpan like the intervals above.
    /// </summary>
    public const int TrashcanCleanoutDays = 30;
}
