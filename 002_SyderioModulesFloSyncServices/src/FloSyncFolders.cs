using System.Collections.Generic;

namespace Syderio.Modules.FloSync.Services;

/// <summary>A complete-folder row in the Folders pane.</summary>
public sealed record FloSyncFolderView(
    string Id,
    string Name,
    string RelativePath,
    string LocalPath,
    string Status,
    double Percent,
    long NeedBytes,
    long GlobalBytes,
    long LocalFiles,
    long GlobalFiles,
    int ConflictCopies,
    string? Warning = null,
    IReadOnlyList<string>? DeviceIds = null,
    InPlaceFolderInfo? InPlace = null,
    bool ServerPlaceholdersOnly = false,
    FolderSourceView? Source = null,
    long? NeedFiles = null,
    IReadOnlyList<string>? TickedDeviceIds = null)
{
    /// <summary>
    /// Only the folder whose Id is exactly "flosync-test" counts as the trial folder; the
    /// comparison is ordinal and case-sensitive.
    /// </summary>
    public bool IsTrial => Id == "flosync-test";

    /// <summary>The traffic-light colour of this row, derived from <see cref="Status"/>.</summary>
    public FolderHealth Health => FloSyncFolderRows.HealthOf(Status);
}

/// <summary>A folder row as presented, with its colour and three cell strings already decided.</summary>
public sealed record FolderRow(
    FloSyncFolderView Folder,
    FolderHealth Health,
    string StatusText,
    int ComputersOnline,
    int ComputersTotal,
    string ComputersText,
    string ThisPcText)
{
    /// <summary>
    /// Id and Name are read through from Folder on each access, so they always match the wrapped
    /// view and cannot drift.
    /// </summary>
    public string Id => Folder.Id;
    public string Name => Folder.Name;
    /// <summary>
    /// Null when the folder has no Source.
    /// </summary>
    public string? SourceText => Folder.Source?.Text;
}
