/*
 * Immutable records for meeting-minutes drafting: each draft item points back to its source by
 * kind and id, a titled draft groups those items, and a verification result reports acceptance,
 * issues and covered evidence ids.
 */
using System.Collections.Generic;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// A prior-minutes source counts as unresolved unless the caller passes false.
/// </summary>
public sealed record MeetingPriorMinutesSource(string Id, string Text, bool IsUnresolved = true);

public sealed record MeetingDraftSourceReference(MeetingDraftSourceKind Kind, string Id);

public sealed record MeetingMinutesDraftItem(
    string Id,
    string Section,
    string Text,
    MeetingDraftSourceReference Source,
    MeetingEvidenceKind? EvidenceKind = null,
    string? ActionOwner = null,
    string? DueDate = null);

public sealed record MeetingMinutesStructuredDraft(
    string Title,
    IReadOnlyList<MeetingMinutesDraftItem> Items);

public sealed record MeetingSemanticVerification(
    bool Accepted,
    IReadOnlyList<string> Issues,
    IReadOnlyList<string> CoveredEvidenceIds);
