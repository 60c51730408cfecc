/*
 * Decides one time slot's colour, its outcome and the activity bookings behind it. It weighs
 * verified evidence, proposals, grades from this pass, cached answers and failed calls, in that
 * order of checks. The amber guess rule can then withdraw the winner. An Allocated or Suggested
 * outcome appends a SlotUpdate to the shared eval.Updates, and every outcome carries a nine-part
 * audit text. The helpers below supply the pieces: whether a group's booking counts as AI, the
 * unplaced minutes the guess rule weighs, short titles, per-project evidence for the split note,
 * and one audit line per group.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Syderio.Modules.AiAssistant.Services;

public partial class AiTimesheetAllocator
{
    /// <summary>
    /// The block's verdict for one slot, with the activity ids the outcome books. Re-run over the
    /// same pass it returns the same answer.
    /// </summary>
    private System.ValueTuple<AiBlockOutcome, List<long>> BuildSlotOutcome(string date, AiTimesheetAllocator.SlotState st, AiTimesheetAllocator.Evaluation eval)
    {
        var slot = st.Slot;
        // Computed once up front because several branches below reuse it, either as the answer or
        // to test whether verification reached green or found any winner.
        SlotPolicyResult verified = SlotColourPolicy.Evaluate(BuildBuckets(date, st, BucketMode.Verified));
        SlotPolicyResult winnerDetail;
        // Every branch below reassigns this, so the RedNone start value is never the final reason
        // on its own.
        var reason = SlotColourReason.RedNone;
        // A carried-forward chat is a suggestion to confirm, never green.
        if (st.Groups.Any(g => g.CarriedForward))
        {
            // Proposals are graded here, but a green or trial-AI reason is lowered to
            // AmberUnverified so the slot asks for confirmation.
            winnerDetail = SlotColourPolicy.Evaluate(BuildBuckets(date, st, BucketMode.Proposals));
            reason = winnerDetail.Reason;
            if (SlotColourReasonNames.IsGreen(reason) || reason == SlotColourReason.AmberTrialAi)
                reason = SlotColourReason.AmberUnverified;
        }
        else if (st.PreVerify is { WouldBeGreen: true } && st.VerifyTarget)
        {
            // This branch runs when the pre-verify grade said green and the slot was a verify
            // target. Any verified winner is used, green or not; only when verification found no
            // winner do proposals decide.
            if (verified.WouldBeGreen) winnerDetail = verified;
            else if (verified.Winner != null) winnerDetail = verified;
            else winnerDetail = SlotColourPolicy.Evaluate(BuildBuckets(date, st, BucketMode.Proposals));
            reason = winnerDetail.Reason;
            // Verification that failed after an attempt gives RedAttemptFailed with no winner, or
            // AmberNoAttempt with one. If verification found nothing but proposals did, the slot
            // is AmberUnverified instead.
            if (!verified.WouldBeGreen && eval.VerifyFailed && st.VerifyAttempted)
                reason = winnerDetail.Winner == null
                    ? SlotColourReason.RedAttemptFailed : SlotColourReason.AmberNoAttempt;
            else if (!verified.WouldBeGreen && verified.Winner == null && winnerDetail.Winner != null)
                reason = SlotColourReason.AmberUnverified;
        }
        else if (st.Asked && st.PreVerify != null)
        {
            // A live answer this pass already graded decides the slot as graded.
            winnerDetail = st.PreVerify;
            // The pre-verify grade is used as it stands, without a fresh evaluation.
            reason = winnerDetail.Reason;
        }
        else if (!st.Asked && !verified.WouldBeGreen && CachedAnswerOutcome(st.Slot.BlockStart)
            && st.Groups.Any(g => g.AiEligible && EntryOf(date, g) is { Project: { } }))
        {
            // A cached answer alone is not green evidence about this slot.
            winnerDetail = SlotColourPolicy.Evaluate(BuildBuckets(date, st, BucketMode.Proposals));
            // A cached answer is applied only if this pass did not ask, verification was not green
            // and some AI-eligible group has a placed entry; even then it can give at most
            // AmberUnverified.
            reason = winnerDetail.Reason;
            if (SlotColourReasonNames.IsGreen(reason) || reason == SlotColourReason.AmberTrialAi)
                reason = SlotColourReason.AmberUnverified;
        }
        else
        {
            winnerDetail = verified;
            // Fallback: verified buckets alone decide, so without verified evidence this is
            // usually no winner.
            reason = winnerDetail.Reason;
        }
        // A failed live call that left no green or live-amber answer is the reason no answer exists.
        if (st.Asked && eval.ResolveFailure != null && !SlotColourReasonNames.IsGreen(reason)
            && reason != SlotColourReason.AmberLive)
            reason = winnerDetail.Winner == null ? SlotColourReason.RedAttemptFailed : SlotColourReason.AmberNoAttempt;

        // Either way the winner is the chosen evaluation's winner, which can be null.
        var winner = SlotColourReasonNames.IsGreen(reason) || winnerDetail.Winner != null
            ? winnerDetail.Winner : null;

        // The amber guess rule may hold the guess back; the slot is then red with the recorded why.
        string? guessNote = null;
        // The guess rule is consulted only under the new review rules for this block, with a
        // non-green winner, and never for live, ambiguous or RedNone reasons.
        if (winner != null && !SlotColourReasonNames.IsGreen(reason) && NewReviewRules(st.Slot.BlockStart)
            && reason is not (SlotColourReason.AmberLive or SlotColourReason.AmberAmbiguous
                or SlotColourReason.RedNone))
        {
            var guess = AmberGuessRule.Decide(winner, winnerDetail.Totals,
                UnplacedReviewGroups(date, st, winner), false);
            // A guess with no project clears the winner and makes the slot RedNone; the why is
            // kept for audit segment 3.
            if (guess.Project == null)
            {
                guessNote = guess.Why;
                reason = SlotColourReason.RedNone;
                winner = null;
            }
        }
        // Totals come from the chosen evaluation, which may be proposals rather than verified
        // buckets.
        var totals = winnerDetail.Totals;
        // Ranked groups need more than Eps minutes and are ordered by minutes net of their extra
        // competition for the winner; they feed the description and the remote corroboration
        // check.
        var ranked = winner == null ? new List<ReviewItem>() : st.Groups
            .Where(g => g.Selectable && g.IdentityScoped(winner) && g.Minutes > Eps)
            .OrderByDescending(g => g.Minutes - g.ExtraCompetitionMinutes(winner, winnerDetail.Totals))
            .ToList();
        var allocating = reason == SlotColourReason.GreenOk;
        // Unlike the ranked list, this keeps zero-minute groups, so their activity ids are booked
        // as well.
        var winnerGroups = winner == null ? new List<ReviewItem>()
            : st.Groups.Where(g => g.Selectable && g.IdentityScoped(winner)).ToList();
        var ids = winnerGroups.SelectMany(g => g.ActivityIds).Distinct().ToList();

        var description = BuildSlotDescription(date, st, winner, ranked, totals,
            (g, p) => EvidenceAmount(g, p, SplitBucket.HardQuoted) + EvidenceAmount(g, p, SplitBucket.SoftQuoted),
            g => EntryOf(date, g) is { Project: { } } e ? (e.Reason ?? "") : "");
        // A non-empty description marks the slot as summarised, which changes how BuildOutcome is
        // called below.
        var summarised = description.Length > 0;

        var outcome = AiBlockOutcomeKind.None;
        string why = "";
        // Allocated needs exactly GreenOk and at least one id. A green reason with no ids matches
        // none of the branches below, so it stays None.
        if (reason == SlotColourReason.GreenOk && ids.Count > 0)
        {
            outcome = AiBlockOutcomeKind.Allocated;
        }
        else if (!SlotColourReasonNames.IsGreen(reason) && winner != null && ids.Count > 0
            && reason != SlotColourReason.AmberLive)
        {
            // Suggested covers any non-green reason except AmberLive, as long as a winner and ids
            // remain after the guess rule.
            outcome = AiBlockOutcomeKind.Suggested;
        }
        else if (reason == SlotColourReason.RedNone && st.AnyRejected)
        {
            // Rejection is checked before failure, so a RedNone slot with a rejected answer
            // reports Rejected even if a live call also failed.
            outcome = AiBlockOutcomeKind.Rejected;
        }
        else if (reason == SlotColourReason.RedNone && st.Asked && eval.ResolveFailure != null)
        {
            outcome = AiBlockOutcomeKind.Failed;
        }

        if (outcome == AiBlockOutcomeKind.Allocated)
        {
            // The winner cannot be null here: ids only fill when winnerGroups does, and that needs
            // a winner.
            eval.Updates.Add(new SlotUpdate(ids.Select(id => (id, winner!, "AI")).ToList()));
        }
        else if (outcome == AiBlockOutcomeKind.Suggested)
        {
            // Suggested rows are uncertain unless the review fixes apply and the group's own slot verified it.
            var reviewFixes = reason == SlotColourReason.AmberTrialAi
                && winnerDetail.WouldBeReason == SlotColourReason.GreenOk && ReviewFixes(slot.BlockStart);
            // Updates are kept unique by activity id across groups, so the first group to claim an
            // id sets its source.
            var updates = new List<(long, string, string)>();
            foreach (var group in winnerGroups)
            {
                // A row is marked AI only for a trial-AI reason that would have been GreenOk under
                // the review fixes, and only if this group verified itself; otherwise it is
                // Uncertain.
                var source = reviewFixes && VerifiedInOwnSlot(date, group) ? "AI" : "Uncertain";
                foreach (var id in group.ActivityIds.Distinct())
                {
                    // Example: groups A and B both hold id 7 and A verified in its own slot, so
                    // (7, winner, "AI") is kept and B's copy is skipped.
                    if (!updates.Any(u => u.Item1 == id))
                        updates.Add((id, winner!, source));
                }
            }
            eval.Updates.Add(new SlotUpdate(updates));
        }
        else
        {
            // Rejected, Failed and None book nothing, so the caller receives an empty id list.
            ids = new List<long>();
        }

        // Any reason that is neither green nor RedNone counts as amber here, RedAttemptFailed
        // included.
        var amber = !SlotColourReasonNames.IsGreen(reason) && reason != SlotColourReason.RedNone;
        var slotMinutes = slot.SlotMinutes;
        // With no runner-up, only a trial-AI reason preselects. Otherwise the lead must be at
        // least a tenth of the slot: in a 60-minute slot, 40 against 33 preselects (7 ≥ 6), but 40
        // against 35 does not.
        var preselectLeader = amber && (winnerDetail.RunnerUp == null
            ? reason == SlotColourReason.AmberTrialAi
            : winnerDetail.WinnerMinutes - winnerDetail.RunnerUpMinutes + Eps >= 0.1 * slotMinutes);
        if (amber)
        {
            // Every project in the totals gets its contributing groups, matched
            // case-insensitively; the confirm note is empty when TopTwo returns nothing.
            var evidence = totals.Keys.ToDictionary(p => p, p => SplitEvidenceFor(date, st, p),
                StringComparer.OrdinalIgnoreCase);
            var topTwo = SplitBlockPresentation.TopTwo(totals, evidence);
            why = topTwo.Count > 0 ? SplitBlockPresentation.ConfirmNote(topTwo) : "";
        }

        // Corroboration looks only at ranked groups, which are the winner's groups with minutes
        // above Eps.
        var remoteCorroborated = winner != null && ranked.Any(g => g.RemoteSessionHost != null);
        var colourReason = RemoteSessionEvidencePolicy.ColourReason(reason, remoteCorroborated);
        // The host is taken from the first group that has one, whether or not it backs the winner.
        var remoteHost = st.Groups.Select(g => g.RemoteSessionHost).FirstOrDefault(h => h != null);
        // Projects are listed by descending minutes in the form "Name 12.3 min".
        var votes = string.Join(", ", totals.OrderByDescending(p => p.Value)
            .Select(p => $"{p.Key} {p.Value:0.#} min"));

        // Nine fixed segments, each empty when it does not apply, so the audit reads in a stable
        // order.
        var audit = new string[9];
        audit[0] = $"{colourReason}. Slot {slotMinutes:0.#} min";
        audit[1] = votes.Length > 0 ? ": " + votes : "";
        audit[2] = $"; could not place {winnerDetail.CouldNotPlaceMinutes:0.#}, not counted {winnerDetail.NotCountedMinutes:0.#}, idle {winnerDetail.IdleMinutes:0.#}.";
        audit[3] = guessNote != null ? " Amber guess held back: " + guessNote + "." : "";
        // Remote-session minutes take precedence; the Remote Desktop neutral note appears only
        // when there are no session minutes.
        audit[4] = slot.RemoteSessionMinutes > Eps
            ? " " + RemoteSessionEvidencePolicy.Describe(remoteHost, slot.RemoteSessionMinutes, slot.RemoteDesktopMinutes)
            : slot.RemoteDesktopMinutes > Eps
                ? " REMOTE_DESKTOP_NEUTRAL: Remote Desktop "
                    + slot.RemoteDesktopMinutes.ToString("0.#", CultureInfo.InvariantCulture)
                    + " min left out of the slot."
                : "";
        // Cache rejections are reported together with the fresh outcome that replaced them.
        audit[5] = st.CacheRejected.Count > 0
            ? $" {CacheRejectedReason} for {st.CacheRejected.Count} cached answer(s) ({string.Join(", ", st.CacheRejected.Select(g => ShortTitle(g.Signal)))}), then the fresh outcome: {colourReason}."
            : "";
        // Carried-forward groups are left out here because segments 7 and 8 report them.
        audit[6] = st.Groups.Any(g => g.SiblingSuggestion != null && !g.CarriedForward)
            ? " SIBLING_QUOTE_SUGGESTION for "
                + string.Join(", ", st.Groups.Where(g => g.SiblingSuggestion != null && !g.CarriedForward)
                    .Select(g => ShortTitle(g.Signal)))
                + " (the quote is in a sibling activity placed by a rule on the same project, so the project is a suggestion to confirm, never green)."
            : "";
        // The first carried group with a Claude project supplies the project names in the message,
        // while the title list names every group that has a carried Claude project.
        var claudeCarried = st.Groups.FirstOrDefault(g => g.CarriedForward && g.ClaudeProjectCarried != null);
        audit[7] = claudeCarried == null ? ""
            : $" AI_CLAUDE_PROJECT_CARRIED for {string.Join(", ", st.Groups.Where(g => g.ClaudeProjectCarried != null).Select(g => ShortTitle(g.Signal)))} (Claude project {claudeCarried.ClaudeProjectCarried} was booked to {claudeCarried.SiblingSuggestion?.Project} in earlier slots"
                + " and nothing in this slot points elsewhere, so the project is a suggestion to confirm, never green).";
        // Chats carried without a Claude project get their own segment, led by the first such
        // group.
        var chatCarried = st.Groups.FirstOrDefault(g => g.CarriedForward && g.ClaudeProjectCarried == null);
        audit[8] = chatCarried == null ? ""
            : $" {ChatCarriedReason} for {string.Join(", ", st.Groups.Where(g => g.CarriedForward && g.ClaudeProjectCarried == null).Select(g => ShortTitle(g.Signal)))} (the same chat was placed on {chatCarried.SiblingSuggestion?.Project} earlier the same day and nothing in this slot"
                + " points elsewhere, so the project is a suggestion to confirm, never green).";
        var auditText = string.Concat(audit);

        // The largest of the winner's selectable groups supplies the quote, verifier fields and
        // basis check in the result.
        var leadGroup = winner == null ? null : st.Groups
            .Where(g => g.Selectable && g.IdentityScoped(winner))
            .OrderByDescending(g => g.Minutes)
            .FirstOrDefault();
        var leadEntry = leadGroup == null ? null : EntryOf(date, leadGroup);
        // Every group gets a detail line, not only the winner's groups.
        var details = st.Groups.Select(g => GroupDetail(date, g, winner, allocating)).ToList();

        // Rejected, Failed and None results carry no project, even if the policy named a winner.
        var keepsProject = outcome == AiBlockOutcomeKind.Allocated || outcome == AiBlockOutcomeKind.Suggested;
        // The with-expression adds the audit figures, each minute value rounded to two places.
        // VerifierAgreed stays null without a lead entry, and BasisNamesProject checks that some
        // lead quote appears in the lead group's evidence.
        var result = BuildOutcome(slot, outcome, keepsProject ? winner : null, description,
            outcome != AiBlockOutcomeKind.Allocated || !summarised,
            leadEntry == null ? null : leadEntry.Quotes.FirstOrDefault(), null,
            outcome == AiBlockOutcomeKind.Allocated, summarised, auditText) with
        {
            VerifierAgreed = leadEntry != null ? leadEntry.State == AiActivityState.Verified : (bool?)null,
            VerifierQuote = leadEntry?.VerifierQuote,
            BasisNamesProject = leadEntry?.Project != null && leadGroup != null
                ? leadEntry.Quotes.Any(q => QuoteIn(leadGroup.DominantEvidence + "\n" + leadGroup.Evidence, q))
                : (bool?)null,
            ProjectQuotes = leadEntry?.Quotes,
            ProjectReason = leadEntry?.Reason,
            ProjectTotals = totals.ToDictionary(p => p.Key, p => Math.Round(p.Value, 2), StringComparer.OrdinalIgnoreCase),
            NonIdleMinutes = Math.Round(slot.NonIdleMinutes, 2),
            Groups = details,
            ColourReason = colourReason,
            AiCalls = st.AiCalls,
            WinnerMinutes = Math.Round(winnerDetail.WinnerMinutes, 2),
            WinnerHardMinutes = Math.Round(winnerDetail.WinnerHardMinutes, 2),
            WinnerSoftMinutes = Math.Round(winnerDetail.WinnerSoftMinutes, 2),
            RunnerUp = winnerDetail.RunnerUp,
            RunnerUpMinutes = Math.Round(winnerDetail.RunnerUpMinutes, 2),
            CouldNotPlaceMinutes = Math.Round(winnerDetail.CouldNotPlaceMinutes, 2),
            NotCountedMinutes = Math.Round(winnerDetail.NotCountedMinutes, 2),
            IdleMinutes = Math.Round(winnerDetail.IdleMinutes, 2),
            ConfirmNote = why.Length > 0 ? why : null,
            WouldBeColour = SlotColourReasonNames.IsGreen(winnerDetail.WouldBeReason) ? "GREEN"
                : winnerDetail.WouldBeReason == SlotColourReason.RedNone ? "RED" : "AMBER",
            WouldBeReason = SlotColourReasonNames.Audit(winnerDetail.WouldBeReason),
            PreselectLeader = preselectLeader,
        };
        // The ids are non-empty only for Allocated or Suggested, matching the update appended to
        // eval.Updates.
        return (result, ids);
    }

    /// <summary>
    /// A group counts as verified in its own slot only if its entry is Verified, the verifier quote
    /// is non-blank and found in the group's own evidence, and its quotes are grounded.
    /// </summary>
    private bool VerifiedInOwnSlot(string date, AiTimesheetAllocator.ReviewItem group)
    {
        var entry = EntryOf(date, group);
        return entry != null && entry.State == AiActivityState.Verified
            && !string.IsNullOrWhiteSpace(entry.VerifierQuote)
            && QuoteIn(group.DominantEvidence + "\n" + group.Evidence, entry.VerifierQuote)
            && QuotesAreGrounded(group, entry.Quotes);
    }

    /// <summary>
    /// Collects the minutes in this slot that no placement accounts for, labelled by identity or
    /// signal, so the guess rule can weigh them against the winner.
    /// </summary>
    private List<AmberGroup> UnplacedReviewGroups(string date, AiTimesheetAllocator.SlotState st, string winner)
    {
        var unplaced = new List<AmberGroup>();
        foreach (var group in st.Groups)
        {
            // Groups that never count or cannot discriminate add nothing.
            if (group.NeverCounts || group.NonDiscriminating)
                continue;
            // An ambiguous group that already lists the winner as a candidate does not count
            // against it.
            if (group.Ambiguous && group.AmbiguousCandidates.Contains(winner, StringComparer.OrdinalIgnoreCase))
                continue;
            double minutes = 0d;
            // Ambiguous groups add all their hard and soft minutes; a contradicted group adds only
            // its soft minutes.
            if (group.Ambiguous)
                minutes += group.HardMinutes.Values.Sum() + group.SoftMinutes.Values.Sum();
            else if (Cache.IsContradicted(date, group.Identity))
                minutes += group.SoftMinutes.Values.Sum();
            var entry = EntryOf(date, group);
            // A group counts as placed only if it is not ambiguous, is AI-eligible, and has a
            // project in the Proposed, Verified or Confirmed state.
            var placed = !group.Ambiguous && group.AiEligible && entry?.Project != null
                && entry.State is AiActivityState.Proposed or AiActivityState.Verified or AiActivityState.Confirmed;
            // Example: a contradicted, unplaced group with 5 soft and 3 unresolved minutes
            // contributes 8.
            if (!placed)
                minutes += group.UnresolvedMinutes;
            if (minutes > Eps)
                unplaced.Add(new AmberGroup(group.Identity.Length > 0 ? group.Identity : group.Signal, minutes, null, null));
        }
        return unplaced;
    }

    /// <summary>
    /// Builds a short label from a signal; null becomes an empty string.
    /// </summary>
    internal static string ShortTitle(string signal)
    {
        var title = signal ?? "";
        // An embedded local path is reduced to its last segment once trailing separators are
        // trimmed, so a folder path ending in "\proj\" becomes "proj".
        var path = Syderio.Services.ProjectResolver.ExtractEmbeddedLocalPath(title);
        if (path != null)
        {
            var trimmed = path.TrimEnd('\\', '/');
            var cut = trimmed.LastIndexOfAny(new[] { '\\', '/' });
            title = cut >= 0 ? trimmed.Substring(cut + 1) : trimmed;
        }
        title = CollapseWhitespace(title);
        // Longer titles keep 39 characters, trimmed, plus an ellipsis, so a result never exceeds
        // 40 characters.
        if (title.Length > 40)
            return title.Substring(0, 39).TrimEnd() + "…";
        return title;
    }

    /// <summary>The two kinds of minutes a group can give a project in a split: rule minutes and AI minutes.</summary>
    private enum SplitBucket { HardQuoted, SoftQuoted }

    /// <summary>
    /// Minutes the group gives the project from one bucket: its rule minutes, or its AI minutes plus
    /// the unresolved minutes its AI answer puts on that project.
    /// </summary>
    private static double EvidenceAmount(ReviewItem group, string project, SplitBucket bucket)
        => bucket == SplitBucket.HardQuoted
            ? group.HardMinutes.GetValueOrDefault(project)
            : group.SoftMinutes.GetValueOrDefault(project)
              + (string.Equals(group.ResolvedProject, project, StringComparison.OrdinalIgnoreCase) ? group.UnresolvedMinutes : 0);

    /// <summary>The slot's groups that give time to the project, each with its title and minutes, for the split note.</summary>
    private IReadOnlyList<SplitEvidence> SplitEvidenceFor(string date, SlotState st, string project)
        => st.Groups
            .Select(g => new SplitEvidence(ShortTitle(g.Signal),
                EvidenceAmount(g, project, SplitBucket.HardQuoted) + EvidenceAmount(g, project, SplitBucket.SoftQuoted)))
            .Where(e => e.Minutes > Eps)
            .ToList();

    /// <summary>One group's line of the slot's audit: how it was placed and whether it counted for the winner.</summary>
    private AiGroupDetail GroupDetail(string date, ReviewItem g, string? winner, bool allocating)
    {
        var entry = EntryOf(date, g);
        // The first matching case names the method, so an ambiguous group that is also carried
        // forward reports AMBIGUOUS.
        var method = g.RemoteDesktopNeutral ? RemoteDesktopSlotPolicy.MethodNeutral
            : g.RemoteDesktopReplaced ? RemoteSessionEvidencePolicy.MethodReplaced
            : g.RemoteSessionHost != null ? RemoteSessionEvidencePolicy.MethodEvidence
            : g.NeverCounts ? "NOT_COUNTED"
            : g.Ambiguous ? "AMBIGUOUS"
            : Cache.IsContradicted(date, g.Identity) ? "CONTRADICTED"
            : g.CarriedForward ? "AI_CARRIED"
            : entry?.Project != null ? "AI"
            : g.HardMinutes.Count > 0 ? "RULE"
            : "NONE";
        // The project falls back to the first hard-minute key, and the kind is HARD, SOFT or null.
        // The counted flag is true only while allocating and only for the winner's selectable
        // groups.
        return new AiGroupDetail(g.GroupIndex, g.Tag, ShortTitle(g.Signal), Math.Round(g.Minutes, 2),
            g.ResolvedProject ?? g.HardMinutes.Keys.FirstOrDefault(), g.NonDiscriminating, entry?.Project,
            entry?.Quotes ?? new List<string>(), entry?.Reason,
            entry?.Project == null ? null : entry.Quotes.Any(q => q.Contains(entry.Project, StringComparison.OrdinalIgnoreCase)),
            entry == null ? null : entry.State == AiActivityState.Verified, entry?.VerifierQuote, null,
            g.Rank, g.Identity, g.HardMinutes.Count > 0 ? "HARD" : g.SoftMinutes.Count > 0 ? "SOFT" : null, method,
            entry?.Project == null ? null : QuotesAreGrounded(g, entry.Quotes),
            allocating && winner != null && g.Selectable && g.IdentityScoped(winner), g.RemoteSessionHost);
    }
}
