namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// One suggested change to one field of one project, as recorded.
/// </summary>
public sealed record PendingChange(
    string Id,
    string ProjectId,
    string ProjectName,
    string ProposedBy,
    string Field,
    string OldValue,
    string NewValue,
    string Note,
    string CreatedAt);

/// <summary>
/// What happened when a project change was proposed.
/// </summary>
public sealed record PendingChangeProposalOutcome(
    bool Saved,
    string? Error,
    int PmEmailAddressesFound,
    int EmailsAccepted,
    bool NotificationCheckCompleted);
