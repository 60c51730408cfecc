using System;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The record that something was removed, so the next pass on the other side can do the same instead of putting it back.
/// </summary>
public sealed record FloSyncTombstone(
    string FolderId,
    string Path,
    string DrivePath,
    bool IsFolder,
    long Size,
    DateTime ModifiedUtc,
    string Sha256,
    string Version,
    DateTime DeletedUtc,
    string RequestId,
    string By);
