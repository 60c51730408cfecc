using System;

namespace Syderio.Modules.Invoice.Services
{
    /// <summary>One row of the invoice stage status: the current stage and any pending proposal.</summary>
    public sealed class StageState
    {
        public int? CurrentStage { get; set; }
        public int? ProposedStage { get; set; }
        public Guid? ProposedBy { get; set; }
        public DateTime? ProposedAt { get; set; }
        public string? ProposedByName { get; set; }
    }

    /// <summary>Outcomes of the pure apply rule.</summary>
    public enum StageActionResult
    {
        Proposed,    // a pending proposal is recorded
        Confirmed,   // another person's matching proposal is confirmed
        NoChange,    // silent no-op
    }

    /// <summary>
    /// Decides what applying a new stage does, given the current stage and any pending proposal.
    /// </summary>
    public static class StageActionDecider
    {
        public static StageActionResult Decide(int? currentStage, int? proposedStage, Guid? proposedBy,
            int newStage, Guid currentUserId)
        {
            // Picking the current stage with no proposal pending does nothing; when a proposal is
            // pending the same pick falls through.
            if (newStage == currentStage && proposedStage == null)
                return StageActionResult.NoChange;
            // Only a different person can confirm; a proposer repeating their own proposal records
            // it again as Proposed.
            if (proposedStage == newStage && proposedBy.HasValue && proposedBy.Value != currentUserId)
                return StageActionResult.Confirmed;
            return StageActionResult.Proposed;
        }
    }
}
