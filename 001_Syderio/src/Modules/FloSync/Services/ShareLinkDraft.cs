namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// What a create form gathered for a new share link.
/// </summary>
public sealed record ShareLinkDraft(
    string Kind,
    string Path,
    string DisplayName,
    string TokenHash,
    string PasswordHash,
    bool AllowUpload,
    DateTime? ExpiresUtc,
    string CreatedByName,
    string CreatedOnPc = "");
