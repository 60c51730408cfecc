using System;
using System.Collections.Generic;

namespace Syderio.Modules.AiAssistant.Services
{
    /// <summary>
    /// The resulting line for one block of time, in the exact wording the Review block popup
    /// shows — project, description, and the small badges — plus how many AI calls produced it.
    /// The <c>*Minutes</c> fields carry the "why" the Classification Trace screen explains
    /// (winner / runner-up / can't-place), in minutes. The <c>v4.0.7</c>
    /// explain fields (<c>ProjectAccepted</c> … <c>ColourReason</c>) carry the per-basis colour and
    /// why-away detail the Review pane's explain box shows for one month card line — all
    /// defaulted so every pre-v4.0.7 caller compiles unchanged.
    /// </summary>
    public sealed record AiBlockOutcome(
        DateTime StartTime,
        DateTime EndTime,
        AiBlockOutcomeKind Kind,
        string ProjectName,
        string Description,
        string ProcessName,
        string AppTag = "",
        bool DescriptionOnly = false,
        bool NeedsRicherCapture = false,
        string? CaptureSuggestion = null,
        bool ProjectAccepted = false,
        bool DescriptionAccepted = false,
        string? ProjectBasis = null,
        string? DescriptionBasis = null,
        string? Reason = null,
        bool? VerifierAgreed = null,
        string? VerifierQuote = null,
        bool? BasisNamesProject = null,
        IReadOnlyList<string>? ProjectQuotes = null,
        string? ProjectReason = null,
        IReadOnlyDictionary<string, double>? ProjectTotals = null,
        double NonIdleMinutes = 0,
        IReadOnlyList<AiGroupDetail>? Groups = null,
        string? ColourReason = null,
        int AiCalls = 0,
        double WinnerMinutes = 0,
        double WinnerHardMinutes = 0,
        double WinnerSoftMinutes = 0,
        string? RunnerUp = null,
        double RunnerUpMinutes = 0,
        double CouldNotPlaceMinutes = 0,
        double NotCountedMinutes = 0,
        double IdleMinutes = 0,
        string? ConfirmNote = null,
        bool PreselectLeader = false,
        string? WouldBeColour = null,
        string? WouldBeReason = null);
}
