using System;
using Syderio.Modules.FloDrive.Services;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Modules.FloDrive.Views;

/// <summary>
/// One shared folder this PC can join: where it comes from (a connection pack file or Syderio's
/// company folder list), its Resilio link, the local folder it is saved in, and what the last
/// check of that folder found. The rows are kept as JSON in the FloDrive.ConnectionPacksJson
/// setting, which the lock worker also reads.
/// </summary>
public sealed class FloDriveConnectionPackRow
{
    public bool IsSelected { get; set; }
    public string FolderName { get; set; } = "";
    public string LocalFolder { get; set; } = "";
    public string Status { get; set; } = "";
    public string PackPath { get; set; } = "";
    public string SourceKind { get; set; } = "";
    public string PackExpectedLocalFolder { get; set; } = "";
    public string LocalPathNote { get; set; } = "";
    public string? ResilioLink { get; set; }
    public string HubPath { get; set; } = "";
    public string HubMachine { get; set; } = "";
    public string Notes { get; set; } = "";
    public int PlaceholderCount { get; set; }
    public int FullFileCount { get; set; }
    public DateTime? LastCheckedUtc { get; set; }

    /// <summary>Where everyone sees the folder: on the company drive, under its own name.</summary>
    public string AppearsAs => CompanyDrive.Current.RootWithSlash + FolderName;
}

/// <summary>One line of the setup checklist: what was checked, how it stands, and why.</summary>
public sealed record FloDriveGateRow(string Check, string Status, string Detail);

/// <summary>A shared-folder record kept on this PC while the folder is being planned.</summary>
public sealed class FloDriveFolderDraft
{
    public string Name { get; set; } = "";
    public string HubPath { get; set; } = "";
    public string FloPath { get; set; } = "";
    public string AccessPreset { get; set; } = "Private";
    public string Status { get; set; } = "";
    public string Notes { get; set; } = "";
    public DateTime UpdatedUtc { get; set; }
}

/// <summary>A lock file found in a connected folder, as the stuck-lock list shows it.</summary>
public sealed class FloDriveStuckLockRow
{
    public FloDriveStuckLockRow(FloDriveForceUnlockScanner.StuckLockInfo info)
    {
        DocumentName = info.DocumentName;
        FolderName = info.FolderName;
        OwnerDisplay = info.OwnerDisplay;
        AgeDisplay = FloDriveForceUnlockScanner.FormatAge(info.Age);
        FlockPath = info.FlockPath;
    }

    public string DocumentName { get; }
    public string FolderName { get; }
    public string OwnerDisplay { get; }
    public string AgeDisplay { get; }
    public string FlockPath { get; }
}
