using Syderio.Models;
using Syderio.Services;

namespace Syderio.Modules.AiAssistant.Services
{
    /// <summary>
    /// Slot colour tournament. Fixed rules: threshold numbers are constants.
    ///
    /// GREEN needs a closed slot whose winning project clears Floor, Margin and
    /// Majority and does not hinge on a single soft block.
    /// </summary>
    public static class SlotColourPolicy
    {
        public const double FloorShare = 0.40;     // winner must clear this share of the slot
        public const double MarginShare = 0.20;    // ... and lead the runner-up by this share
        public const double DropOneShare = 0.10;   // "not a clean drop": runner-up big enough to matter

        // Absorbs float noise only.
        private const double Eps = 1e-6;

        public static bool AiGreenTrial { get; set; } = true;

        public static SlotPolicyResult Evaluate(SlotBuckets b)
        {
            var result = EvaluateCore(b);
            // The static AiGreenTrial property is not read here; only the flag on the buckets
            // downgrades a result.
            if (b.AiGreenTrial && result.Reason == SlotColourReason.GreenOk)
            {
                return result with
                {
                    Reason = SlotColourReason.AmberTrialAi,
                    WouldBeReason = SlotColourReason.GreenOk
                };
            }
            return result;
        }

        private static SlotPolicyResult EvaluateCore(SlotBuckets b)
        {
            // Both maps ignore case, so "Acme" and "acme" pool into one project; the hard map
            // holds only minutes from hard blocks.
            var totals = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var hard = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in b.Counted)
            {
                totals[a.Project] = totals.GetValueOrDefault(a.Project) + a.Minutes;
                if (a.Hard) hard[a.Project] = hard.GetValueOrDefault(a.Project) + a.Minutes;
            }

            // Hard and soft split for the winner; a null winner looks up the empty key and so
            // reports zero hard minutes.
            SlotPolicyResult make(SlotColourReason reason, string? winner, double w, string? runner, double r) =>
                new(reason, winner, w, hard.GetValueOrDefault(winner ?? ""), w - hard.GetValueOrDefault(winner ?? ""),
                    runner, r, b.CouldNotPlaceMinutes, b.NotCountedMinutes, b.IdleMinutes,
                    totals.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase));

            // With nothing counted the slot is Amber when there is an ambiguous candidate, showing
            // the first as winner with zero minutes, and Red otherwise.
            if (totals.Count == 0)
            {
                return b.AmbiguousCandidates.Count > 0
                    ? make(SlotColourReason.AmberAmbiguous, b.AmbiguousCandidates[0], 0, null, 0)
                    : make(SlotColourReason.RedNone, null, 0, null, 0);
            }

            // Deterministic winner: most minutes, then each project's own HARD minutes,
            // then project name.
            var ranked = totals.OrderByDescending(p => p.Value)
                               .ThenByDescending(p => hard.GetValueOrDefault(p.Key))
                               .ThenBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
                               .ToList();
            var winnerName = ranked[0].Key;
            var winnerMinutes = ranked[0].Value;
            var runnerName = ranked.Count > 1 ? ranked[1].Key : null;
            var runnerMinutes = ranked.Count > 1 ? ranked[1].Value : 0.0;
            double slot = b.SlotMinutes;

            // An open slot stays Amber whatever the shares, because later minutes could still
            // change the winner.
            if (!b.Closed) return make(SlotColourReason.AmberLive, winnerName, winnerMinutes, runnerName, runnerMinutes);
            // With a 60-minute slot the winner needs at least 24 minutes (0.40 × 60); Eps keeps
            // exactly 24 from failing on float noise.
            if (winnerMinutes + Eps < FloorShare * slot) return make(SlotColourReason.AmberFloor, winnerName, winnerMinutes, runnerName, runnerMinutes);
            // With a 60-minute slot the lead must be at least 12 minutes, so 30 against 19 fails
            // and 30 against 18 passes.
            if (winnerMinutes - runnerMinutes + Eps < MarginShare * slot) return make(SlotColourReason.AmberMargin, winnerName, winnerMinutes, runnerName, runnerMinutes);

            // Majority: winner vs every other project plus could-not-place and not-counted time.
            var others = totals.Where(p => !p.Key.Equals(winnerName, StringComparison.OrdinalIgnoreCase)).Sum(p => p.Value)
                         + b.CouldNotPlaceMinutes + b.NotCountedMinutes;
            // Ties fail: a winner of 30 against 30 other minutes is Amber, so the winner must hold
            // a strict majority.
            if (winnerMinutes <= others + Eps) return make(SlotColourReason.AmberMajority, winnerName, winnerMinutes, runnerName, runnerMinutes);

            // Dropping the winner's largest soft block would let a sizeable runner-up catch up.
            double maxSoft = b.Counted.Where(a => !a.Hard && a.Project.Equals(winnerName, StringComparison.OrdinalIgnoreCase))
                                      .Select(a => a.Minutes).DefaultIfEmpty(0).Max();
            // Example with a 60-minute slot: winner 30 with a 15-minute soft block, runner-up 15
            // (at least 6, the 0.10 share); 30 − 15 ≤ 15, so Amber.
            if (runnerMinutes + Eps >= DropOneShare * slot && winnerMinutes - maxSoft <= runnerMinutes + Eps)
                return make(SlotColourReason.AmberSoft, winnerName, winnerMinutes, runnerName, runnerMinutes);

            // This is the winner's soft minutes, despite its name; GreenOk needs some soft time and
            // GreenRulesOnly means the winner is all hard.
            double winnerHard = winnerMinutes - hard.GetValueOrDefault(winnerName);
            return make(winnerHard > Eps ? SlotColourReason.GreenOk : SlotColourReason.GreenRulesOnly,
                        winnerName, winnerMinutes, runnerName, runnerMinutes);
        }
    }
}
