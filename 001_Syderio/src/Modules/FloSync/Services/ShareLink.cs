/*
 * Immutable records describe a share link and the events logged against it. ShareLink's StatusAt
 * returns Stopped whenever StoppedUtc is set, even past expiry, and otherwise Expired once
 * ExpiresUtc is at or before the given time; a null ExpiresUtc compares false, so the link stays
 * Live.
 */
using System;
using System.Security.Cryptography;

namespace Syderio.Modules.FloSync.Services;

/// <summary>One share link.</summary>
public sealed record ShareLink(
    Guid Id, string Kind, string Path,
    string DisplayName,
    bool HasPassword, bool AllowUpload,
    DateTime? ExpiresUtc, DateTime? StoppedUtc,
    Guid? CreatedBy, string? CreatedByName, DateTime? CreatedUtc)
{
    /// <summary>On whose PC the link was created.</summary>
    public string CreatedOnPc { get; init; } = "";

    /// <summary>
    /// Ordinal, case-sensitive match: only the exact Kind "folder" counts, so "Folder" does not.
    /// </summary>
    public bool IsFolder => Kind == "folder";

    /// <summary>
    /// These counters stay 0 unless an object initializer sets them.
    /// </summary>
    public int OpenCount { get; init; }

    public int DownloadCount { get; init; }

    public int UploadCount { get; init; }

    public long UploadBytesUsed { get; init; }

    /// <summary>
    /// Both timestamps stay null unless an object initializer sets them.
    /// </summary>
    public DateTime? LastAccessUtc { get; init; }
    public DateTime? ServerSeenUtc { get; init; }

    public ShareLinkStatus StatusAt(DateTime nowUtc) =>
        StoppedUtc is not null ? ShareLinkStatus.Stopped
        : ExpiresUtc <= nowUtc ? ShareLinkStatus.Expired
        : ShareLinkStatus.Live;
}

/// <summary>One share-link event.</summary>
public sealed record ShareEvent(
    long Id, Guid ShareId, DateTime AtUtc,
    string Action, string? FileName, long? Bytes,
    string? ClientIp, string? UserAgent,
    string? UploaderName, string? UploaderEmail,
    string? Detail);
