using System;
using System.IO;

namespace Syderio.Modules.FloSync.Services;

// Which PC we are: the staff one ("Q:\FloSync Test") or the
// server ("D:\Prilebex\FloSync Test"). It decides which folder syncs and which registry we own.
// The server runs as a service, so it starts its own FloSync under the service account, and its
// appdata differs from the sign-in account's, so every path is passed in as the service base.
public sealed record FloSyncSite(
    string FolderPath,
    string RegistryFolder,
    string HomeFolder,
    string ExePath,
    string UserLabel,
    FloSyncSiteKind Kind)
{
    /// <summary>
    /// Fixed layout paths. Instance code reads the CompanyDrive values instead, so these constants
    /// are not what paths are compared against.
    /// </summary>
    public const string DesktopFolderPath = @"Q:\FloSync Test";
    public const string DesktopRegistryFolder = @"Q:\General\SydeRio\FloSync\devices";
    public const string ServerFolderPath = @"D:\Prilebex\FloSync Test";
    public const string ServerRegistryFolder = @"D:\Prilebex\General\SydeRio\FloSync\devices";
    public const string DesktopSystemRegistryFolder = @"Q:\Syderio System\Control\devices";
    public const string ServerSystemRegistryFolder = @"D:\Prilebex\Syderio System\Control\devices";
    public const string ServerHealthFolder = @"D:\Prilebex\General\SydeRio";
    public const string ServerSystemHealthFolder = @"D:\Prilebex\Syderio System";
    public const string DesktopRoot = "Q:";
    public const string ServerRoot = @"D:\Prilebex";
    // The Q: store and recycle hold file contents. They sit OUTSIDE FolderPath (which is a visible
    // synced mirror) so every visible file is a real file that syncs to server + Vault (rule W3).
    public const string DesktopStorePath = @"Q:\.flosync\store\FloSync Test";
    /// <summary>
    /// Recycle root is shared by all folders on Q:, unlike the store path which is per folder.
    /// </summary>
    public const string DesktopRecycleRoot = @"Q:\.flosync\recycle";
    // Hidden Syncthing internals only; never owner data or an app's saved state.
    public const string LegacyInternalRoot = @"Q:\.flosync";
    // The drive root this site syncs under.
    public string RootFolder =>
        Kind == FloSyncSiteKind.Server ? CompanyDrive.Current.ServerRoot : CompanyDrive.Current.DesktopRoot;

    /// <summary>
    /// Leading and trailing backslashes on the relative path are trimmed so exactly one separator
    /// joins it to the root.
    /// </summary>
    public string FolderPathFor(FloSyncFolder folder) =>
        RootFolder + @"\" + folder.RelativePath.Trim('\\');

    // The ONE list of synced folders this PC uses, stored on the drive.
    public string FolderListFile =>
        FloSyncFolders.FileFor(this);

    public string LastGoodFolderListFile
    {
        get
        {
            // The trailing backslash is trimmed first, so GetDirectoryName returns the parent of
            // HomeFolder and not HomeFolder itself. A home at a drive root has no parent, and the
            // result is null.
            var healthParent = System.IO.Path.GetDirectoryName(HomeFolder.TrimEnd('\\'));
            return string.IsNullOrEmpty(healthParent)
                ? null
                : System.IO.Path.Combine(healthParent, "folders-last-good.json");
        }
    }

    public string AccessStateFolder
    {
        get
        {
            var healthParent = System.IO.Path.GetDirectoryName(HomeFolder.TrimEnd('\\'));
            return string.IsNullOrEmpty(healthParent) ? null : healthParent;
        }
    }

    // This layout's installer folder on the drive; OtherInstallerFolder is the
    // other layout's.
    public string InstallerFolder
    {
        get
        {
            // Unknown registry folders give null, so installers are never placed beside an
            // arbitrary path.
            if (!IsKnownRegistryFolder(RegistryFolder)) return null;
            if (SyderioSystemLayout.IsUnderSystemRoot(RegistryFolder))
                return System.IO.Path.Combine(SyderioSystemLayout.SystemRoot(RootFolder), "Company", "Installer");
            // On the drive: <root>\General\SydeRio\FloSync\devices + <root>\General\SydeRio\Installer.
            var devicesParent = System.IO.Path.GetDirectoryName(RegistryFolder.TrimEnd('\\'));
            // Two levels up from the registry folder, e.g. Q:\General\SydeRio\FloSync\devices
            // gives Q:\General\SydeRio, then Installer is added.
            var generalParent = devicesParent == null
                ? null
                : System.IO.Path.GetDirectoryName(devicesParent);
            return string.IsNullOrEmpty(generalParent)
                ? null
                : System.IO.Path.Combine(generalParent, "Installer");
        }
    }

    public string OtherInstallerFolder
    {
        get
        {
            // The opposite of InstallerFolder: a general-layout site points at the system
            // installer folder, and a system-layout site points at the general one.
            if (!IsKnownRegistryFolder(RegistryFolder)) return null;
            if (!SyderioSystemLayout.IsUnderSystemRoot(RegistryFolder))
                return System.IO.Path.Combine(SyderioSystemLayout.SystemRoot(RootFolder), "Company", "Installer");
            return System.IO.Path.Combine(SyderioSystemLayout.GeneralRoot(RootFolder), "Installer");
        }
    }

    public string RcloneExePath { get; init; }
    public string StoreFolderPath { get; init; }
    public string RecycleFolder { get; init; }
    public string OnDemandStateFolder { get; init; }
    public bool MachineMode { get; init; }
    public string PersonName { get; init; }

    // Machine + person; profile name when not in machine mode.
    public string ActorLabel => (MachineMode && !string.IsNullOrWhiteSpace(PersonName)
                                   ? PersonName
                                   : UserLabel)
                               + $" ({Environment.MachineName})";

    public static FloSyncSite Desktop() => Desktop(CompanyDrive.Current);

    public static FloSyncSite Desktop(CompanyDrive drive) => Desktop(drive, FloSyncStateRoot.Current);

    /// <summary>
    /// Desktop home and on-demand state sit under the per-machine state root, while binaries come
    /// from the app's own folder.
    /// </summary>
    public static FloSyncSite Desktop(CompanyDrive drive, FloSyncMachineState state)
    {
        return new FloSyncSite(
            drive.DesktopFolderPath,
            RegistryFolderNow(drive.DesktopRoot, drive.DesktopRegistryFolder, drive.DesktopSystemRegistryFolder),
            Path.Combine(state.StateRoot, "home"),
            Path.Combine(AppContext.BaseDirectory, "FloSync", "syncthing.exe"),
            state.CardUser(Environment.UserName),
            FloSyncSiteKind.Desktop)
        {
            RcloneExePath = Path.Combine(AppContext.BaseDirectory, "FloSync", "rclone.exe"),
            StoreFolderPath = drive.DesktopStorePath,
            RecycleFolder = drive.DesktopRecycleRoot,
            OnDemandStateFolder = Path.Combine(state.StateRoot, "ondemand"),
            MachineMode = state.MachineMode,
            PersonName = Environment.UserName,
        };
    }

    public static FloSyncSite Server(string serviceBaseDir) =>
        Server(serviceBaseDir, CompanyDrive.Current);

    /// <summary>
    /// The server site leaves StoreFolderPath, RecycleFolder and OnDemandStateFolder null, and
    /// MachineMode false.
    /// </summary>
    public static FloSyncSite Server(string serviceBaseDir, CompanyDrive drive) => new(
        drive.ServerFolderPath,
            RegistryFolderNow(drive.ServerRoot, drive.ServerRegistryFolder, drive.ServerSystemRegistryFolder),
            Path.Combine(serviceBaseDir, "FloSync", "home"),
            Path.Combine(serviceBaseDir, "FloSync", "syncthing.exe"),
            "Server",
            FloSyncSiteKind.Server)
    {
        RcloneExePath = Path.Combine(serviceBaseDir, "FloSync", "rclone.exe"),
    };

    // Picks the general or the system registry folder, by where the data layout
    // places FloSync. Falls back to the general one when the layout can't be read.
    public static string RegistryFolderNow(string root, string general, string system)
    {
        // A layout that fails to load falls back to the general folder, so a site can always be
        // built.
        try
        {
            var data = new SyderioDataLocations(root);
            return data.PlaceOf(SyderioArea.FloSync) == SyderioAreaPlace.System
                ? system
                : general;
        }
        catch
        {
            return general;
        }
    }

    // True only when this site is our fixed folder copy on Q: or D:.
    public bool IsConsistent =>
        IsKnownFolderPath(FolderPath)
        && string.Equals(Normalize(FolderPath), Normalize(FolderPathFor(FloSyncFolders.Trial)), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The server reports its health folder, while the desktop reports only the drive root.
    /// </summary>
    public string HealthLabel =>
        Kind == FloSyncSiteKind.Server
            ? CompanyDrive.Current.ServerHealthFolder
            : CompanyDrive.Current.DesktopRoot;

    public static bool IsKnownFolderPath(string path)
    {
        // Null, blank or ".." paths normalize to null and never match.
        var p = Normalize(path);
        var drive = CompanyDrive.Current;
        return p != null && (
            string.Equals(p, drive.DesktopFolderPath, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(p, drive.ServerFolderPath, StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsKnownRegistryFolder(string path)
    {
        var p = Normalize(path);
        var drive = CompanyDrive.Current;
        return p != null && (
            string.Equals(p, drive.DesktopRegistryFolder, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(p, drive.ServerRegistryFolder, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(p, drive.DesktopSystemRegistryFolder, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(p, drive.ServerSystemRegistryFolder, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Comparisons elsewhere are case-insensitive; this only unifies separators and trims.
    /// </summary>
    internal static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Accept / or \ as the same path. Reject .. (no traversal).
        var p = path.Trim().Replace('/', '\\').TrimEnd('\\');
        // Any "..", even inside a name like "a..b", is rejected.
        return p.Contains("..", StringComparison.Ordinal) ? null : p;
    }

    public static bool ServerHealthy()
    {
        // Either the general or the system health folder counts.
        return IsHealthyFixedDirectory(CompanyDrive.Current.ServerHealthFolder)
               || IsHealthyFixedDirectory(CompanyDrive.Current.ServerSystemHealthFolder);
    }

    // A folder the service can keep for itself, on a non-network drive this machine
    // actually has. Never a remote share.
    public static bool IsHealthyFixedDirectory(string path)
    {
        try
        {
            if (!Directory.Exists(path))
            {
                return false;
            }
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            // UNC roots start with \\ and are refused before DriveInfo, which only accepts drive
            // letters.
            if (string.IsNullOrEmpty(root) || root.StartsWith("\\\\", StringComparison.Ordinal))
            {
                return false;
            }
            return new DriveInfo(root).DriveType == DriveType.Fixed;
        }
        catch
        {
            // Access errors or an unreadable drive count as unhealthy rather than throwing.
            return false;
        }
    }
}
