/*
 * Evaluates one day's review items and asks the AI to place the time of the slots that can still
 * be won. Project-allocatable items become SlotState objects, which carry state from one phase to
 * the next: Asked, AskedGroups, AiCalls, PreVerify and VerifyTarget. The remaining items are sent
 * for description only. A single batched request is sent, with a split retry for a cut-off reply
 * and one re-ask for an unreadable strict reply. The Ledger is updated from how each call went.
 * Cached and sibling answers are rechecked after decisions apply, then verification and
 * carry-forward rules run, and one outcome is emitted per slot.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Modules.AiAssistant.Models;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Allocates a day's process groups to projects with the AI.
///
/// The run works one <b>15-minute slot</b> at a time. A slot is <b>closed</b> when its end
/// time has passed. Every closed slot that is not already green and may still reach a
/// winner is asked about <b>together</b> with the others — unresolved groups sorted
/// biggest → shortest, capped at five per slot. A reply that was cut off is asked again in
/// smaller parts; a reply that cannot be read is asked once more.
/// </summary>
public partial class AiTimesheetAllocator
{
    /// <summary>
    /// The result accumulates everything in one Evaluation: outcomes, cache counters, split-call
    /// count and the failure reason. When _aiCallsAllowed is false, no request or verification is
    /// made, but the cache checks, carry rules and slot outcomes still run.
    /// </summary>
    private async Task<Evaluation> EvaluateDayAsync(string date, List<ReviewItem> items, List<string> projectNames, DateTime now, IReadOnlyList<ActivityRecord> dayActivities, CancellationToken ct)
    {
        var eval = new Evaluation();
        // Blank names are dropped and names are trimmed, and lookups ignore case. For example,
        // "Alpha " and "alpha" collapse to one entry, "Alpha" → "Alpha", so a reply saying "ALPHA"
        // resolves to the first spelling seen.
        var canonicalProjects = projectNames
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .GroupBy(p => p.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Trim(), StringComparer.OrdinalIgnoreCase);
        // Items whose project may not change never become slots. They are only appended to the
        // request for a description, after every slot entry.
        var describeOnly = items.Where(i => !AllowsProjectMutation(i)).ToList();

        var slots = new List<SlotState>();
        foreach (var item in items.Where(AllowsProjectMutation))
        {
            var slot = new SlotState
            {
                Slot = item,
                Groups = item.Groups.Count > 0 ? item.Groups : new List<ReviewItem> { item }
            };
            slot.Key = SlotKey(date, item.BlockStart, item.BlockEnd);
            // Scoping AI chat identities by slot key lets the same chat be asked about separately
            // in each slot. The marker check stops an identity from being scoped twice.
            if (ChatSlotIdentity(item.BlockStart))
            {
                foreach (var group in slot.Groups)
                {
                    if (group.Identity.Length > 0 && IsAiChatGroup(group) && !group.Identity.Contains(SlotIdentityMarker, StringComparison.Ordinal))
                        group.Identity = SlotScopedIdentity(group.Identity, slot.Key);
                }
            }
            // Runs before the asking pass, whose NeedsProject check reads sibling suggestions and
            // stored entries.
            if (CachedAnswerQuoteRule(item.BlockStart))
                CheckCachedAnswers(date, slot, eval);
            ReviveSiblingSuggestions(date, slot, eval);
            // Under the review-fixes rule, the project list is part of the fingerprint, so
            // changing the projects changes the fingerprint the Ledger sees.
            slot.Fingerprint = ReviewFixes(item.BlockStart)
                ? Fingerprint(slot.Groups, projectNames)
                : Fingerprint(slot.Groups);
            // A block with no end is never closed, so it is never asked about or verified.
            slot.Closed = item.BlockEnd.HasValue && item.BlockEnd.Value <= now;
            slots.Add(slot);
        }

        // Shared across slots, so a group identity is asked at most once per run, in the first
        // slot, in list order, that qualifies.
        var askedIdentities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var slot in slots)
        {
            if (!slot.Closed || !_aiCallsAllowed)
                continue;
            // A user-initiated run bypasses the Ledger's rerun gate.
            if (!UserInitiated && !Ledger.MayRun(slot.Key, slot.Fingerprint))
                continue;
            var policy = SlotColourPolicy.Evaluate(BuildBuckets(date, slot, BucketMode.Verified));
            if (policy.IsGreen)
                continue;
            var candidates = slot.Groups.Where(g => NeedsProject(date, g)).ToList();
            if (candidates.Count == 0)
                continue;
            // The reachable minutes are the current winner, plus every candidate, plus open
            // answers that may still join. For example, with a share of 0.5 on a 15-minute slot, 3
            // + 2 + 1 = 6 is below 7.5, so the slot is skipped. Eps absorbs floating-point error.
            double reachable = policy.WinnerMinutes + candidates.Sum(g => g.UnresolvedMinutes)
                + slot.Groups.Where(g => CouldJoinWinner(date, g)).Sum(g => g.UnresolvedMinutes);
            if (reachable + Eps < MinWinnerShare * slot.Slot.SlotMinutes)
                continue;
            // Only the five largest candidates by Minutes are asked. Add returns false for an
            // identity already asked in an earlier slot.
            foreach (var group in candidates.OrderByDescending(g => g.Minutes).Take(5))
            {
                if (askedIdentities.Add(group.Identity))
                    slot.AskedGroups.Add(group);
            }
            // A slot whose candidates were all taken by earlier slots stays unasked.
            if (slot.AskedGroups.Count > 0)
                slot.Asked = true;
        }

        var askedSlots = slots.Where(s => s.Asked).ToList();
        string? failure = null;
        var decisions = new List<Decision>();
        if ((askedSlots.Count > 0 || describeOnly.Count > 0) && _aiCallsAllowed)
        {
            // The knowledge-based prompt is used only if every asked slot and every describe-only
            // item follows the new rules. One older item switches the whole request to the legacy
            // prompt.
            bool useKnowledge = askedSlots.All(s => NewReviewRules(s.Slot.BlockStart))
                && describeOnly.All(i => NewReviewRules(i.BlockStart));
            string systemPrompt = useKnowledge
                ? BuildSystemPrompt(projectNames, ReadCompanyKnowledge(KnowledgeDirectory, MaxKnowledgeChars), ProjectDescriptions(), true)
                : BuildSystemPrompt(projectNames, ReadLegacyCompanyKnowledge(KnowledgeDirectory), null, false);
            var request = new StringBuilder("Signals to review:\n");
            int evidenceChars = 0;
            int index = 0;
            // A slot that would push the evidence past MaxRequestEvidenceChars is un-asked, but
            // later smaller slots can still fit. The index advances only for entries that were
            // appended, so decision index i matches a position in the refreshed askedSlots.
            foreach (var slot in askedSlots.ToList())
            {
                string entry = BuildSlotRequestItem(index, slot);
                if (evidenceChars + entry.Length > MaxRequestEvidenceChars)
                {
                    slot.Asked = false;
                    slot.AskedGroups.Clear();
                }
                else
                {
                    request.Append(entry);
                    evidenceChars += entry.Length;
                    index++;
                }
            }
            // Refreshed so decision indexes line up: the first askedSlots.Count indexes are slots,
            // and the following ones are described items in append order.
            askedSlots = slots.Where(s => s.Asked).ToList();

            var describedAsked = new List<ReviewItem>();
            foreach (var item in describeOnly)
            {
                string entry = BuildUserEvidenceItem(index, item);
                if (evidenceChars + entry.Length <= MaxRequestEvidenceChars)
                {
                    request.Append(entry);
                    evidenceChars += entry.Length;
                    describedAsked.Add(item);
                    index++;
                }
            }

            if (askedSlots.Count > 0 || describedAsked.Count > 0)
            {
                foreach (var slot in askedSlots)
                    slot.AiCalls += 1;
                // Strict mode needs at least one asked slot, all under the review fixes. A request
                // of describe-only items is never strict.
                bool strict = askedSlots.Count > 0 && askedSlots.All(s => ReviewFixes(s.Slot.BlockStart));
                int replyTokens = ReplyTokenBudget(askedSlots.Sum(s => s.AskedGroups.Count) + describedAsked.Count, true);

                var result = await CompleteAsync("allocate", systemPrompt, request.ToString(), replyTokens, ct).ConfigureAwait(false);
                var (reply, error) = result;
                bool serviceFailure = result.ServiceFailure;

                // The split path runs only when a non-empty reply both looks cut off and fails to
                // parse. A cut-off-looking reply that still parses is used as it is.
                if (!string.IsNullOrWhiteSpace(reply) && ReplyLooksCutOff(reply) && !TryParseDecisions(reply, out _, strict))
                {
                    Logger.Warn($"[AiAllocate] {date}: the reply was cut off, asking in smaller parts");
                    // Up to six extra calls are allowed when there is more than one entry. A
                    // single entry gets no budget, since it cannot be split. The closures share
                    // callsLeft, so SplitCalls counts the calls actually made.
                    int splitBudget = askedSlots.Count + describedAsked.Count > 1 ? 6 : 0;
                    int callsLeft = splitBudget;
                    var split = await AskInPartsAsync(systemPrompt, askedSlots, describedAsked, strict, () => callsLeft, () => callsLeft--, ct).ConfigureAwait(false);
                    eval.SplitCalls = splitBudget - callsLeft;
                    decisions = split.Decisions;
                    // Answered slots are recorded. Slots that were unanswered for other reasons
                    // are given up, while service-failed slots are left untouched in the Ledger.
                    foreach (var slot in askedSlots)
                    {
                        if (split.Answered.Contains(slot))
                            Ledger.Record(slot.Key, slot.Fingerprint);
                        else if (!split.ServiceFailed.Contains(slot))
                            Ledger.GiveUp(slot.Key, slot.Fingerprint);
                    }
                    if (split.Answered.Count < askedSlots.Count)
                    {
                        failure = CutOffReplyReason;
                        // Counts as a service failure only if every unanswered slot failed because
                        // of the service.
                        eval.ResolveFailedForService = askedSlots
                            .Where(s => !split.Answered.Contains(s))
                            .All(split.ServiceFailed.Contains);
                    }
                }
                else if (string.IsNullOrWhiteSpace(reply))
                {
                    failure = error ?? "AI returned no reply";
                    Logger.Warn("[AiAllocate] no reply: " + failure);
                    eval.ResolveFailedForService = serviceFailure;
                    // A service outage is not charged to the slots. Only strict, non-service
                    // failures are recorded.
                    if (strict && !serviceFailure)
                    {
                        foreach (var slot in askedSlots)
                            Ledger.RecordFailure(slot.Key, slot.Fingerprint);
                    }
                }
                else
                {
                    bool parsed = TryParseDecisions(reply, out decisions, strict);
                    // Only strict mode re-asks, once, with the same prompt and request, and the
                    // retry counts as another AI call per slot. A non-strict unreadable reply goes
                    // straight to failure.
                    if (!parsed && strict)
                    {
                        Logger.Warn("[AiAllocate] the reply was not valid JSON, asking once more");
                        foreach (var slot in askedSlots)
                            slot.AiCalls += 1;
                        result = await CompleteAsync("allocate", systemPrompt, request.ToString(), replyTokens, ct).ConfigureAwait(false);
                        (reply, error) = result;
                        serviceFailure = result.ServiceFailure;
                        parsed = !string.IsNullOrWhiteSpace(reply) && TryParseDecisions(reply, out decisions, true);
                    }

                    if (!parsed)
                    {
                        failure = strict ? UnreadableReplyAfterRetryReason : UnreadableReplyReason;
                        decisions = new List<Decision>();
                        eval.ResolveFailedForService = serviceFailure;
                        if (strict && !serviceFailure)
                        {
                            foreach (var slot in askedSlots)
                                Ledger.RecordFailure(slot.Key, slot.Fingerprint);
                        }
                    }
                    else
                    {
                        foreach (var slot in askedSlots)
                            Ledger.Record(slot.Key, slot.Fingerprint);
                    }
                }
            }

            eval.ResolveFailure = failure;
            // Deduplicates on (index, group), so the first decision wins. Negative indexes, and
            // indexes beyond both slots and described items, are ignored.
            var applied = new HashSet<(int, int)>();
            var describedOutcomeDone = new HashSet<ReviewItem>();
            foreach (var decision in decisions)
            {
                if (decision.i < 0 || !applied.Add((decision.i, decision.Group)))
                    continue;
                if (decision.i < askedSlots.Count)
                {
                    ApplyGroupDecision(date, askedSlots[decision.i], decision, canonicalProjects, eval);
                }
                else if (decision.i - askedSlots.Count < describedAsked.Count)
                {
                    var item = describedAsked[decision.i - askedSlots.Count];
                    // Each described item gets one outcome, and later decisions for it are
                    // dropped.
                    if (describedOutcomeDone.Add(item))
                        eval.Outcomes.Add((DescriptionOnlyOutcome(item, decision), new List<long>()));
                }
            }
            // A described item that was sent but got no decision still gets a Failed outcome.
            foreach (var item in describedAsked.Where(i => !describedOutcomeDone.Contains(i)))
            {
                eval.Outcomes.Add((BuildOutcome(item, AiBlockOutcomeKind.Failed, null, "", true, null, null, false, false,
                    "The AI response did not include a decision for this requested block."), new List<long>()));
            }
        }

        // Second pass over every slot, asked or not, so answers applied above are seen before
        // verification.
        foreach (var slot in slots)
        {
            if (CachedAnswerQuoteRule(slot.Slot.BlockStart))
                CheckCachedAnswers(date, slot, eval);
            ReviveSiblingSuggestions(date, slot, eval);
        }
        if (eval.CacheHitsAccepted + eval.CacheHitsRejectedQuote > 0)
            Logger.Info($"[AiAllocate] {date}: cached AI answers: {eval.CacheHitsAccepted} accepted, {eval.CacheHitsRejectedQuote} rejected ({CacheRejectedReason}).");

        var toVerify = new List<(SlotState, ReviewItem, string, string)>();
        var verifyIdentities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var slot in slots)
        {
            // PreVerify is stored for every slot, including open ones, and is available to later
            // steps.
            var preVerify = SlotColourPolicy.Evaluate(BuildBuckets(date, slot, BucketMode.Optimistic));
            slot.PreVerify = preVerify;
            if (!slot.Closed || !preVerify.WouldBeGreen || preVerify.Winner == null)
                continue;
            foreach (var group in slot.Groups)
            {
                var entry = EntryOf(date, group);
                // Picks groups with unplaced time whose stored answer is still in the enum's
                // default state and names the optimistic winner, compared case-insensitively.
                if (entry != null && entry.State == default && group.UnresolvedMinutes > 0
                    && string.Equals(entry.Project, preVerify.Winner, StringComparison.OrdinalIgnoreCase))
                {
                    // VerifyTarget is set even when the identity was already queued by an earlier
                    // slot. Only that first slot's tuple is sent.
                    slot.VerifyTarget = true;
                    if (verifyIdentities.Add(group.Identity))
                        toVerify.Add((slot, group, preVerify.Winner, LimitEvidence(group.DominantEvidence, MaxVerifierEvidenceChars)));
                }
            }
        }
        if (toVerify.Count > 0 && _aiCallsAllowed)
            await VerifyAsync(date, toVerify, canonicalProjects, eval, slots, ct).ConfigureAwait(false);

        foreach (var slot in slots)
        {
            // Both rules must apply to the block start.
            if (ChatCarryForward(slot.Slot.BlockStart) && ChatSlotIdentity(slot.Slot.BlockStart))
                ApplyChatCarryForward(date, slot, slots, dayActivities, canonicalProjects, eval);
        }

        var history = ClaudeProjectHistory;
        // A null or empty history skips the Claude project carry for every slot.
        if (history != null && history.Count > 0)
        {
            foreach (var slot in slots)
            {
                if (ClaudeProjectCarryOn(slot.Slot.BlockStart))
                    ApplyClaudeProjectCarry(date, slot, history, canonicalProjects, eval);
            }
        }

        // Slot outcomes are appended after any describe-only outcomes, one per slot.
        foreach (var slot in slots)
            eval.Outcomes.Add(BuildSlotOutcome(date, slot, eval));

        return eval;
    }

    /// <summary>
    /// A group the AI should be asked about: it may be asked, still has unplaced time, has no
    /// suggestion or contradiction, and no answer with a project stands for it.
    /// </summary>
    private bool NeedsProject(string date, ReviewItem g)
        => g.AiEligible && g.SiblingSuggestion == null && g.UnresolvedMinutes > 0
           && !Cache.IsContradicted(date, g.Identity)
           && EntryOf(date, g)?.Project == null;

    /// <summary>
    /// A group that is not asked again but whose answer is still open (proposed or cannot tell),
    /// so its unplaced time may yet join the winner once checked.
    /// </summary>
    private bool CouldJoinWinner(string date, ReviewItem g)
        => g.AiEligible && g.UnresolvedMinutes > 0 && !NeedsProject(date, g)
           && EntryOf(date, g) is { Project: not null, State: AiActivityState.Proposed or AiActivityState.CannotTell };
}
