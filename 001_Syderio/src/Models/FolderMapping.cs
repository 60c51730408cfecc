namespace Syderio.Models;

/// <summary>
/// An Outlook folder and the disk folder its mail is archived to, a row of the FolderMappings table.
/// </summary>
public class FolderMapping
{
    public long Id { get; set; }
    public string OutlookPath { get; set; } = "";
    public string OutlookName { get; set; } = "";
    public string? DiskPath { get; set; }
    public string? LastArchiveDate { get; set; }
    public bool IsResolved { get; set; } = true;
    public bool IsOrphan { get; set; }
    public bool IsIgnored { get; set; }
    public bool Migrated { get; set; }

    /// <summary>The folder has a disk folder to archive into.</summary>
    public bool IsMapped => !string.IsNullOrEmpty(DiskPath);
}
