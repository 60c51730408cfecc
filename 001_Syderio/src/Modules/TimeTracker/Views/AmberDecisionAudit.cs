using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Syderio.Modules.AiAssistant.Services;

namespace Syderio.Modules.TimeTracker.Views;

/// <summary>One amber block-decision audit row.</summary>
public sealed record AmberAuditRow(
    string Outcome, string Basis, string Detail, string ProjectName, string Description, string EvidenceJson);

/// <summary>
/// The feedback row that records an explicit decision on an amber calendar block:
/// <see cref="Confirm"/> when the block keeps its project and
/// <see cref="Change"/> when the person moved it to another project, so the two can be told
/// apart later without re-deriving the difference from the projects alone.</summary>
public static class AmberDecisionAudit
{
    /// <summary>Save was pressed on an amber block without moving it to another project —
    /// the person's confirmation of the guess.</summary>
    public const string Confirm = "AMBER_CONFIRM";

    /// <summary>The person moved the amber block to another project.</summary>
    public const string Change = "AMBER_CHANGE";

    /// <summary>
    /// These basis values are written into the audit JSON, so changing them splits old rows from
    /// new ones.
    /// </summary>
    public const string BasisConfirmButton = "amber_confirm_button";
    public const string BasisChangeDialog = "amber_change_dialog";

    /// <summary>Builds one amber audit row:
    /// <c>AMBER_CONFIRM</c> when the picked project is the original one, <c>AMBER_CHANGE</c>
    /// when it differs. <paramref name="basis"/> records where the decision was made
    /// (<see cref="BasisConfirmButton"/> or <see cref="BasisChangeDialog"/>).</summary>
    public static AmberAuditRow Build(
        string basis, string originalProject, SlotInsight? insight,
        IReadOnlyList<string> quotes, string pickedProject, string description)
    {
        // Project names match after trimming and ignoring case, and null counts as empty, so two
        // missing projects count as a confirmation.
        var moved = !string.Equals((originalProject ?? "").Trim(), (pickedProject ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        var outcome = moved ? Change : Confirm;
        var reason = insight?.Reason;
        // Any quote or a trial-AI reason marks the original choice as an AI choice, and everything
        // else as rule-based.
        var source = quotes.Count > 0 || insight?.Reason == SlotColourReason.AmberTrialAi ? "AI" : "rule";
        IReadOnlyList<SplitEvidence>? evidence = Array.Empty<SplitEvidence>();
        // When no items are found, TryGetValue sets the evidence to null, and the serializer below
        // falls back to an empty list.
        insight?.ItemsByProject.TryGetValue(originalProject ?? "", out evidence);
        var detail = moved ? $"{source} chose {originalProject}; person picked {pickedProject}"
                            : source + " chose " + originalProject + "; person confirmed it";
        // The evidence keeps the original project and the picked one side by side, with the moved
        // flag, so the decision can be read back without re-deriving it.
        var evidenceJson = JsonSerializer.Serialize(new
        {
            trigger = outcome,
            basis,
            reason = (reason is null ? null : SlotColourReasonNames.Audit(reason.Value)) ?? "UNKNOWN",
            reasonText = reason is null ? "" : BlockBreakdown.ReasonText(reason.Value),
            slotMinutes = insight?.SlotMinutes ?? 0,
            chosen = new { project = originalProject, source, quotes, projectWork = (evidence ?? Array.Empty<SplitEvidence>()).Select(series => new { name = series.Label, minutes = series.Minutes }) },
            person = new { project = pickedProject, description },
            moved,
        });
        // Null project or description are stored as empty strings, so the row never holds null
        // text.
        return new AmberAuditRow(outcome, basis, detail, pickedProject ?? "", description ?? "", evidenceJson);
    }
}
