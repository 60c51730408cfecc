namespace Syderio.Modules.FloSync.Services;

/// <summary>One file the receiving server holds: its place in the folder, its size and its last write.</summary>
public sealed record ServerFileEntry(string Path, long Size, DateTime ModifiedUtc);

/// <summary>
/// What the receiving server holds of one folder, taken at one moment: complete only when every
/// file was listed. Files are keyed by path, ignoring case.
/// </summary>
public sealed record ServerFileList(
    string FolderId,
    string DeviceId,
    TakeoverPhase Phase,
    DateTime TakenUtc,
    bool Complete,
    IReadOnlyDictionary<string, ServerFileEntry> Files);
