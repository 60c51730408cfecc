namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The answer to a removal request for a file or a folder. One answer type for both
/// kinds; <see cref="Kind"/> names which was asked for. <see cref="Files"/> lists the
/// files concerned, <see cref="FileCount"/> and <see cref="Bytes"/> give their number
/// and total size, and <see cref="Truncated"/> says whether the list was cut short.
/// </summary>
public sealed record ResilioRemoveAnswer(
    string RequestId,
    ResilioRemoveKind Kind,
    string Share,
    string DeviceId,
    string Machine,
    string UserName,
    DateTime AnsweredUtc,
    ResilioRemoveState State,
    ResilioShareVerdict? Verdict,
    IReadOnlyList<ShareEntry> Files,
    int FileCount,
    long Bytes,
    bool Truncated,
    string ReportHash,
    string Message,
    string Where = "");
