/*
 * Plain data holders for the outcome of an archive run: integer tallies per outcome, plus lists of
 * error messages, per-item skip records and disk folder names. Every list and string starts
 * non-null, so readers can add or iterate without null checks.
 */
using System;
using System.Collections.Generic;

namespace Syderio.Services;

public class ArchiveResult
{
    public int Saved { get; set; }
    public int Skipped { get; set; }
    public int AlreadyOnDisk { get; set; }
    public int NotChecked { get; set; }
    public int SavedFromSentItems { get; set; }
    public int FullChecks { get; set; }
    public int NonMailItems { get; set; }
    public int Errors { get; set; }
    public int FoldersProcessed { get; set; }
    public List<string> ErrorMessages { get; set; } = new();
    public List<SkippedDetail> SkippedDetails { get; set; } = new();
    public List<string> MissingDiskFolders { get; set; } = new();
}

/// <summary>
/// One record per skipped item; the string fields default to empty rather than null.
/// </summary>
public class SkippedDetail
{
    public string FolderName { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Sender { get; set; } = "";
    public DateTime ReceivedDate { get; set; }
    public string Reason { get; set; } = "";
}
