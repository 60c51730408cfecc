using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Services;

namespace Syderio.Modules.AiAssistant.Services;

public partial class AiTimesheetAllocator
{
    private SlotBuckets BuildBuckets(string date, SlotState st, BucketMode mode)
    {
        var counted = new List<SlotCountedActivity>();
        var ambiguousCandidates = new List<string>();
        double cannotPlace = 0;
        double notCounted = 0;
        foreach (var g in st.Groups)
        {
            // Remote-desktop-neutral groups appear in no bucket at all, so their minutes are
            // absent from counted, not-counted and could-not-place totals.
            if (g.RemoteDesktopNeutral)
                continue;

            if (g.NeverCounts)
            {
                notCounted += g.Minutes;
                continue;
            }

            var contradicted = Cache.IsContradicted(date, g.Identity);
            foreach (var kv in g.HardMinutes)
            {
                if (g.Ambiguous)
                    cannotPlace += kv.Value;
                else
                    counted.Add(new SlotCountedActivity($"{g.GroupIndex}:rule", kv.Key, true, kv.Value));
            }

            foreach (var kv in g.SoftMinutes)
            {
                // A contradicted cache entry voids only the AI-derived minutes; rule-placed hard
                // minutes above stay counted because they never depended on that answer.
                if (g.Ambiguous || contradicted)
                    cannotPlace += kv.Value;
                else
                    counted.Add(new SlotCountedActivity($"{g.GroupIndex}:ai", kv.Key, false, kv.Value));
            }

            var unresolved = g.UnresolvedMinutes;
            // A group whose time is already fully placed contributes nothing further, but an
            // ambiguous one still reports its candidate projects so the reviewer sees them.
            if (unresolved <= 0)
            {
                if (g.Ambiguous)
                    ambiguousCandidates.AddRange(g.AmbiguousCandidates);
                continue;
            }

            // Unresolved time in a non-discriminating group cannot be attributed from its
            // evidence, so it is reported as not counted rather than as unplaceable.
            if (g.NonDiscriminating)
            {
                notCounted += unresolved;
                continue;
            }

            if (g.Ambiguous)
            {
                cannotPlace += unresolved;
                ambiguousCandidates.AddRange(g.AmbiguousCandidates);
                continue;
            }

            var entry = EntryOf(date, g);
            g.ResolvedProject = entry?.Project != null && entry.State is AiActivityState.Verified
                or AiActivityState.Proposed or AiActivityState.CannotTell ? entry.Project : null;
            // Only what the model could actually see may be counted. Entries written
            // before this change carry the old broad gate, so AiEligible filters them too.
            var eligible = entry?.Project != null && g.AiEligible;
            // The mode widens what counts as grounds: Verified takes Verified alone, the
            // default mode adds Proposed, and Proposals also admits a CannotTell answer that
            // carries a project.
            var grounds = eligible && (
                entry!.State == AiActivityState.Verified
                || (mode != BucketMode.Verified && entry.State == AiActivityState.Proposed)
                || (mode == BucketMode.Proposals && entry.State == AiActivityState.CannotTell));
            if (grounds)
                counted.Add(new SlotCountedActivity($"{g.GroupIndex}:cand", entry!.Project!, false, unresolved));
            else
            {
                cannotPlace += unresolved;
                if (entry?.State == AiActivityState.Ambiguous)
                    ambiguousCandidates.AddRange(g.AmbiguousCandidates);
            }
        }

        return new SlotBuckets
        {
            SlotMinutes = st.Slot.SlotMinutes,
            IdleMinutes = st.Slot.IdleMinutes,
            NotCountedMinutes = notCounted,
            CouldNotPlaceMinutes = cannotPlace,
            Closed = st.Closed,
            Counted = counted,
            AmbiguousCandidates = ambiguousCandidates.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            AiGreenTrial = GreenTrial ?? SlotColourPolicy.AiGreenTrial,
        };
    }

    /// <summary>Re-checks cached answers against this slot's evidence. An answer whose
    /// quotes are not found here is rejected, and the group gets a slot-specific identity.</summary>
    private void CheckCachedAnswers(string date, SlotState st, Evaluation eval)
    {
        foreach (var g in st.Groups)
        {
            // A group is re-checked at most once per slot, and groups asked in this run are judged
            // by the fresh decision instead of the cache.
            if (st.CacheChecked.Contains(g) || st.AskedGroups.Contains(g))
                continue;
            if (g.SiblingSuggestion != null || g.Identity.Length == 0 || !g.EvidenceBuilt || !g.AiEligible)
                continue;
            if (!Cache.TryGet(date, g.Identity, out var entry) || entry.Project == null
                || entry.State is not (AiActivityState.Verified or AiActivityState.Proposed or AiActivityState.CannotTell))
                continue;

            st.CacheChecked.Add(g);
            // A verifier quote is optional; when present it must also be found in this group's
            // evidence for the cached answer to stand.
            if (QuotesAreGrounded(g, entry.Quotes) && (string.IsNullOrWhiteSpace(entry.VerifierQuote)
                || QuoteIn(g.DominantEvidence + "\n" + g.Evidence, entry.VerifierQuote)))
            {
                eval.CacheHitsAccepted++;
                continue;
            }

            eval.CacheHitsRejectedQuote++;
            st.CacheRejected.Add(g);
            Logger.Warn($"[AiAllocate] {CacheRejectedReason}: {g.Tag} / \"{g.Signal}\" in slot {st.Key}");
            // Same activities, different slot: a different block may discriminate,
            // so the old answer must not discard their evidence.
            g.Identity += SlotIdentityMarker + st.Key;
        }
    }

    private void ApplyGroupDecision(
        string date, SlotState st, Decision d,
        IReadOnlyDictionary<string, string> byName, Evaluation eval)
    {
        // A group index outside the slot's range is ignored, so a malformed reply cannot touch
        // another group.
        if (d.Group < 0 || d.Group >= st.Groups.Count)
            return;
        var item = st.Groups[d.Group];
        if (!st.AskedGroups.Contains(item))
            return; // it never left this machine

        // The model writes the description even when it declines the project. The
        // project's grounding rule must never erase a quoted account of the work.
        var descriptionOk = DescriptionBasisIsGrounded(item, d.DescriptionBasis, d.description);
        var description = descriptionOk ? CleanDescription(d.description) : "";
        // A description containing words not found in the evidence is replaced by one built from
        // the evidence, not dropped.
        if (description.Length > 0 && !DescriptionUsesOnlyEvidenceWords(item, description))
            description = BuildFallbackDescription(item);
        if (description.Length > 0)
        {
            st.GroupDescriptions[item] = description;
            st.GroupDescriptionBasis[item] = d.DescriptionBasis;
        }

        var quotes = new List<string>();
        if (d.ProjectQuotes != null)
            quotes.AddRange(d.ProjectQuotes.Where(q => !string.IsNullOrWhiteSpace(q)).Select(q => q.Trim()));
        // The older single-basis field is still honoured and placed first, so it leads the quote
        // list; a literal "none" means no quote.
        var legacyBasis = string.IsNullOrWhiteSpace(d.ProjectBasis) ? d.basis : d.ProjectBasis;
        if (!string.IsNullOrWhiteSpace(legacyBasis) && !legacyBasis.Trim().Equals("none", StringComparison.OrdinalIgnoreCase))
            quotes.Insert(0, legacyBasis.Trim());
        // Duplicate quotes differing only in case collapse to one, keeping the first occurrence.
        quotes = quotes.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        var chosen = d.project?.Trim();
        var entry = new AiCacheEntry { Quotes = quotes, Reason = d.ProjectReason, Description = description };
        if (string.IsNullOrWhiteSpace(chosen) || chosen.Equals("none", StringComparison.OrdinalIgnoreCase))
            entry.State = AiActivityState.None;
        else if (chosen.Equals("ambiguous", StringComparison.OrdinalIgnoreCase))
        {
            entry.State = AiActivityState.Ambiguous;
            item.Ambiguous = true;
            if (item.AmbiguousCandidates.Count == 0)
                item.AmbiguousCandidates.AddRange(NamedProjects(item.DominantEvidence));
        }
        else if (!byName.TryGetValue(chosen, out var canonical))
        {
            entry.State = AiActivityState.None;
            entry.Reason = "The returned project was not in the active exact-name list.";
        }
        else
        {
            entry.Project = canonical;
            // First-party readings are ground the same way group evidence is: a
            // roster signal is a discriminating quote, an open document's own
            // name never is. Anything else is refused, whatever the model wrote.
            var grounded = QuotesAreGrounded(item, quotes);
            st.GroupQuoteFound[item] = grounded;
            var contradicted = OpenDocumentContradicts(item, canonical);
            if (!grounded || contradicted)
            {
                entry.State = AiActivityState.Rejected;
                AiCacheEntry? suggestion = null;
                // A sibling suggestion is only tried when the quote failed to ground; an
                // open-document contradiction rules it out entirely.
                if (!grounded && !contradicted
                    && TrySiblingSuggestion(st, item, canonical, quotes, entry.Reason, description, out suggestion))
                {
                    item.SiblingSuggestion = suggestion;
                    eval.SiblingSuggestions++;
                    Logger.Info($"[AiAllocate] {SiblingQuoteReason}: {item.Tag} / \"{item.Signal}\" -> {canonical} in slot {st.Key}");
                }
                else
                {
                    Logger.Warn($"[AiAllocate] rejected ungrounded decision for {item.Tag} / \"{item.Signal}\" -> {canonical}");
                    // Only refusals without a suggestion mark the slot as having rejections.
                    st.AnyRejected = true;
                }
            }
            else
                entry.State = AiActivityState.Proposed;
        }

        // Stored under the group identity unchanged: the evidence did not move.
        // Later slots see it through the evidence-matching lookup.
        Cache.Set(date, item.Identity, entry);
    }

    /// <summary>
    /// SIBLING_QUOTE_SUGGESTION: the reading is right but its quote is from a
    /// sibling activity on the same project that the slot's rules placed itself,
    /// while this activity's own quote does not discriminate. The sibling's quote
    /// is the discriminating one. Returns the SUGGESTION, never a decision: it is
    /// cached as CannotTell carrying the project, so the reviewer sees a question
    /// rather than a decision. Reused for a refusal already in the cache.
    /// </summary>
    private bool TrySiblingSuggestion(
        SlotState st, ReviewItem group, string project, IReadOnlyList<string> quotes,
        string? aiReason, string? description, out AiCacheEntry? suggestion)
    {
        suggestion = null;
        if (quotes.Count == 0)
            return false;

        var groupEvidence = group.DominantEvidence + "\n" + group.Evidence;
        ReviewItem? donor = null;
        foreach (var quote in quotes)
        {
            // Any non-discriminating quote ends the attempt; one weak quote is enough to refuse
            // the suggestion.
            if (!ContainsDiscriminatingEvidence(quote))
                return false;
            // A quote found in this group's own evidence is accepted as-is; only quotes missing
            // here need a donor.
            if (QuoteIn(groupEvidence, quote))
                continue; // not a miss: the quote is this activity's own
            var match = st.Groups.FirstOrDefault(s =>
                !ReferenceEquals(s, group) && PlacedByRuleOn(s, project)
                && QuoteIn(s.DominantEvidence + "\n" + s.Evidence, quote));
            // Every missing quote must be found in some rule-placed sibling on the same project,
            // otherwise no suggestion is made.
            if (match == null)
                return false;
            donor ??= match;
        }
        // When every quote was the group's own, there is no donor and nothing to suggest, since
        // the failure was not a sibling miss.
        if (donor == null)
            return false;

        suggestion = new AiCacheEntry
        {
            Project = project,
            State = AiActivityState.CannotTell,
            Quotes = quotes.ToList(),
            Reason = (string.IsNullOrWhiteSpace(aiReason) ? "" : aiReason.Trim() + " ")
                     + $"{SiblingQuoteReason}: the quote is in \"{ShortTitle(donor.Signal)}\", placed on {project} by a rule "
                     + "in the same slot. Please confirm.",
            Description = description,
        };
        return true;
    }

    /// <summary>
    /// A sibling counts as rule-placed only with more than Eps hard minutes on exactly that project
    /// and no never-counts or ambiguous flag.
    /// </summary>
    private static bool PlacedByRuleOn(ReviewItem sibling, string project)
        => !sibling.NeverCounts && !sibling.Ambiguous
           && sibling.HardMinutes.GetValueOrDefault(project) > Eps;

    /// <summary>
    /// Revives a sibling suggestion from a refusal that is already in the cache,
    /// when its quote sits in a same-project rule group of the same slot.
    /// </summary>
    private void ReviveSiblingSuggestions(string date, SlotState st, Evaluation eval)
    {
        foreach (var g in st.Groups)
        {
            if (g.SiblingSuggestion != null || st.AskedGroups.Contains(g))
                continue;
            if (g.Identity.Length == 0 || !g.EvidenceBuilt || !g.AiEligible)
                continue;
            if (!Cache.TryGet(date, g.Identity, out var entry)
                || entry.State != AiActivityState.Rejected || entry.Project == null || entry.Quotes.Count == 0
                || QuotesAreGrounded(g, entry.Quotes) || OpenDocumentContradicts(g, entry.Project))
                continue;
            if (!TrySiblingSuggestion(st, g, entry.Project, entry.Quotes, entry.Reason, entry.Description, out var suggestion) || suggestion == null)
                continue;

            g.SiblingSuggestion = suggestion;
            eval.SiblingSuggestions++;
            Logger.Info($"[AiAllocate] {SiblingQuoteReason}: {g.Tag} / \"{g.Signal}\" -> {entry.Project} in slot {st.Key} (cached refusal re-read)");
        }
    }

    /// <summary>
    /// CHAT_CARRIED_FORWARD: places an AI-chat group on the project the same
    /// activity was given earlier the same day, by an assignment or in an earlier
    /// verified slot. Only when the slot would not already be green and nothing
    /// in the slot names another project. The answer is recorded as CannotTell
    /// with the project, so the user still confirms it; nothing is saved.
    /// </summary>
    private void ApplyChatCarryForward(
        string date, SlotState st, List<SlotState> slots,
        IReadOnlyList<ActivityRecord> dayActivities,
        IReadOnlyDictionary<string, string> byName, Evaluation eval)
    {
        if (st.Slot.BlockStart is not { } slotStart)
            return;

        // Only chat groups with unresolved, attributable time and no existing suggestion can be
        // carried forward.
        var candidates = st.Groups.Where(g =>
            IsAiChatGroup(g) && g.EvidenceBuilt && g.AiEligible && !g.Ambiguous
            && !g.NeverCounts && !g.NonDiscriminating && g.SiblingSuggestion == null
            && g.UnresolvedMinutes > 0 && g.ActivityIds.Count > 0
            && !Cache.IsContradicted(date, g.Identity)).ToList();
        if (candidates.Count == 0)
            return;

        // Only when the slot would not already be green. A chat
        // carry-forward must not be the thing that decides a providable slot.
        var bucket = BuildBuckets(date, st, BucketMode.Proposals);
        var policy = SlotColourPolicy.Evaluate(bucket);
        // The green check runs before any carry is added, so a carry never turns a slot green on
        // its own.
        if (policy.WouldBeGreen)
            return;

        string? soleCarry = null;
        foreach (var g in candidates)
        {
            if (EarlierChatDecision(date, g, slotStart, slots, dayActivities) is not {assetProject: { } assignedProject, decidedAt: { } decidedAt})
                continue;
            if (!byName.TryGetValue(assignedProject.Trim(), out var project))
                continue;

            // Nothing in this slot may speak against it, and two distinct
            // carries on one slot are the same guess counted twice.
            var slotEvidence = g.DominantEvidence + "\n" + g.Evidence;
            if (Cache.TryGet(date, g.Identity, out var own)
                && (own.State is not (AiActivityState.CannotTell or AiActivityState.None or AiActivityState.Rejected)
                    || own.Project != null && !SameProject(own.Project, project)))
                continue;
            if (NamedProjects(slotEvidence).Any(named => !SameProject(named, project)))
                continue;
            if (OpenDocumentContradicts(g, project))
                continue;
            // Any project already totalled in the slot other than the carried one counts as
            // speaking against it.
            if (policy.Totals.Any(kv => !SameProject(kv.Key, project)))
                continue;
            if (bucket.AmbiguousCandidates.Any(named => !SameProject(named, project)))
                continue;
            // The first carry fixes the slot's project; later candidates are carried only onto the
            // same project.
            if (soleCarry != null && !SameProject(soleCarry, project))
                continue;

            g.SiblingSuggestion = new AiCacheEntry
            {
                Project = project,
                State = AiActivityState.CannotTell,
                Quotes = new List<string>(),
                Reason = $"{ChatCarriedReason}: placed on {project} at {decidedAt:HH:mm} the same day, and nothing in this "
                         + "slot points elsewhere. Please confirm.",
                Description = null,
            };
            g.CarriedForward = true;
            soleCarry = project;
            eval.ChatCarriedForward++;
            Logger.Info($"[AiAllocate] {ChatCarriedReason}: {g.Tag} / \"{g.Signal}\" -> {project} in slot {st.Key} (from {decidedAt:HH:mm})");
        }
    }

    /// <summary>
    /// AI_CLAUDE_PROJECT_CARRIED: when most of the slot's unresolved time sits with
    /// one group project, the groups of that project are placed on the project
    /// chosen from the day's history, as a suggestion to confirm. Only when the
    /// slot would not already be green and nothing in it names another project.
    /// </summary>
    private void ApplyClaudeProjectCarry(
        string date, SlotState st, IReadOnlyList<ClaudeProjectCarry.HistorySlot> history,
        IReadOnlyDictionary<string, string> byName, Evaluation eval)
    {
        if (st.Slot.BlockStart is not { } slotStart)
            return;

        // Remote-desktop-neutral, never-counts and non-discriminating groups are outside the scope
        // used for the majority test.
        var scope = st.Groups.Where(g => !g.RemoteDesktopNeutral && !g.NeverCounts && !g.NonDiscriminating).ToList();
        // Ambiguous groups count with their full minutes, since none of their time is resolved
        // toward a single project.
        var scopeMinutes = scope.Sum(g => g.Ambiguous ? g.Minutes : g.UnresolvedMinutes);
        if (scopeMinutes <= Eps)
            return;

        var dominant = scope
            .Where(g => !g.Ambiguous && ClaudeProjectOf(g) != null)
            .GroupBy(g => ClaudeProjectOf(g)!, StringComparer.OrdinalIgnoreCase)
            .Select(x => (project: x.Key, minutes: x.Sum(g => g.UnresolvedMinutes)))
            .OrderByDescending(x => x.minutes)
            .FirstOrDefault();
        // The carry needs a strict majority: with 60 unresolved minutes in scope, a project
        // holding 30 is refused and one holding 31 goes on.
        if (dominant.project == null || dominant.minutes <= 0.5 * scopeMinutes)
            return;

        var decision = ClaudeProjectCarry.Decide(dominant.project, history, slotStart, byName);
        if (decision.Project == null)
            return;

        var carried = decision.Project;
        // This check comes after the history decision but before any change, so a chat
        // carry-forward on this slot always wins.
        if (st.Groups.Any(g => g.CarriedForward))
            return; // a chat-day carry already applied; don't stack them
        var candidates = new List<ReviewItem>();
        foreach (var g in scope)
        {
            if (!string.Equals(ClaudeProjectOf(g), dominant.project, StringComparison.OrdinalIgnoreCase)
                || !g.EvidenceBuilt || !g.AiEligible || g.Ambiguous || g.SiblingSuggestion != null
                || g.UnresolvedMinutes <= 0 || g.ActivityIds.Count == 0 || Cache.IsContradicted(date, g.Identity))
                continue;
            if (Cache.TryGet(date, g.Identity, out var own)
                && (own.State is not (AiActivityState.CannotTell or AiActivityState.None or AiActivityState.Rejected)
                    || own.Project != null && !SameProject(own.Project, carried)))
                continue;
            var groupEvidence = g.DominantEvidence + "\n" + g.Evidence;
            if (NamedProjects(groupEvidence).Any(n => !SameProject(n, carried))
                || OpenDocumentContradicts(g, carried))
                continue;
            candidates.Add(g);
        }
        if (candidates.Count == 0)
            return;

        var bucket = BuildBuckets(date, st, BucketMode.Proposals);
        var policy = SlotColourPolicy.Evaluate(bucket);
        if (policy.WouldBeGreen)
            return;

        // Computed alongside the checks below but does not affect whether the carry is applied.
        var adding = candidates.Sum(g => g.UnresolvedMinutes);
        if (policy.Totals.Any(kv => !SameProject(kv.Key, carried))
            || bucket.AmbiguousCandidates.Any(n => !SameProject(n, carried)))
            return;

        foreach (var g in candidates)
        {
            g.SiblingSuggestion = new AiCacheEntry
            {
                Project = carried,
                State = AiActivityState.CannotTell,
                Quotes = new List<string>(),
                Reason = "AI_CLAUDE_PROJECT_CARRIED: " + decision.Why + ", and nothing in this slot points elsewhere. Please confirm.",
                Description = null,
            };
            g.CarriedForward = true;
            g.ClaudeProjectCarried = dominant.project;
            eval.ClaudeProjectCarried++;
            Logger.Info($"[AiAllocate] AI_CLAUDE_PROJECT_CARRIED: {g.Tag} / \"{g.Signal}\" -> {carried} in slot {st.Key} ({decision.Why})");
        }
    }

    /// <summary>Most recent same-day decision for this evidence before the slot starts, from the
    /// day's activities or an earlier verified slot. A user-cleared activity yields no project.</summary>
    private (string? assetProject, DateTime decidedAt)? EarlierChatDecision(
        string date, ReviewItem g, DateTime slotStart, List<SlotState> slots,
        IReadOnlyList<ActivityRecord> dayActivities)
    {
        var markerAt = g.Identity.IndexOf(SlotIdentityMarker, StringComparison.Ordinal);
        // The slot-specific suffix is stripped so the lookup matches the activity across slots,
        // including after a cached answer was rejected here.
        var activityKey = markerAt >= 0 ? g.Identity.Substring(0, markerAt) : g.Identity;
        if (activityKey.Length == 0)
            return null;

        (string? assetProject, DateTime decidedAt)? best = null;
        foreach (var a in dayActivities ?? Array.Empty<ActivityRecord>())
        {
            if (a.IsIdle || a.Timestamp >= slotStart)
                continue;
            // Records with an empty date are treated as belonging to the requested day.
            if (!string.IsNullOrEmpty(a.Date) && !string.Equals(a.Date, date, StringComparison.Ordinal))
                continue;
            var locked = TimeBlockPolicy.IsUserClearedActivityConfidence(a.Confidence);
            var manualAssignment = !string.IsNullOrWhiteSpace(a.ProjectName)
                && (string.Equals(a.Confidence, "AI", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(a.Confidence, "Manual", StringComparison.OrdinalIgnoreCase));
            if (!locked && !manualAssignment)
                continue;
            // Only a strictly later record replaces the current best, so the latest same-day
            // decision wins.
            if (best is { } earlier && a.Timestamp <= earlier.decidedAt)
                continue;
            if (!string.Equals(ActivityIdentity(a), activityKey, StringComparison.OrdinalIgnoreCase))
                continue;
            // A user-cleared activity still becomes the latest decision but with no project, which
            // stops an older assignment from being carried.
            best = (locked ? null : a.ProjectName!.Trim(), a.Timestamp);
        }

        foreach (var st in slots)
        {
            if (st.Slot.BlockStart is not { } start || start >= slotStart)
                continue;
            // A verified slot replaces the activity decision only if it ends after it; its end
            // time becomes the decision time.
            if (st.Slot.BlockEnd is not { } end || best is { } current && end <= current.decidedAt)
                continue;
            foreach (var other in st.Groups)
            {
                var otherMarker = other.Identity.IndexOf(SlotIdentityMarker, StringComparison.Ordinal);
                var otherKey = otherMarker >= 0 ? other.Identity.Substring(0, otherMarker) : other.Identity;
                if (!string.Equals(otherKey, activityKey, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!VerifiedInOwnSlot(date, other) || EntryOf(date, other)?.Project is not { } project)
                    continue;
                best = (project, end);
                break;
            }
        }
        return best;
    }

    private AiBlockOutcome DescriptionOnlyOutcome(ReviewItem item, Decision decision)
    {
        var basisOk = DescriptionBasisIsGrounded(item, decision.DescriptionBasis, decision.description);
        var cleaned = basisOk ? CleanDescription(decision.description) : "";
        if (cleaned.Length > 0 && !DescriptionUsesOnlyEvidenceWords(item, cleaned))
            cleaned = BuildFallbackDescription(item);
        // The description counts as supported only if something usable remains after cleaning or
        // the fallback.
        basisOk = cleaned.Length > 0;
        return BuildOutcome(item, AiBlockOutcomeKind.None, null, cleaned, !basisOk,
            string.IsNullOrWhiteSpace(decision.ProjectBasis) ? decision.basis : decision.ProjectBasis,
            decision.DescriptionBasis, false, basisOk,
            basisOk ? "Description evidence was accepted; project changes are disabled for this review." : "Description evidence did not support a usable description.");
    }

    /// <summary>
    /// Every quote must be discriminating and a verbatim part of the group's
    /// evidence, and at least one must come from its dominant evidence.
    /// </summary>
    internal static bool QuotesAreGrounded(ReviewItem group, IReadOnlyList<string> quotes)
    {
        // An empty quote list never grounds, so a placement always needs at least one quote.
        if (quotes.Count == 0)
            return false;
        var dominant = group.DominantEvidence ?? "";
        var field = dominant + "\n" + group.Evidence;
        var discriminating = false;
        foreach (var q in quotes)
        {
            if (!ContainsDiscriminatingEvidence(q))
                return false;
            if (!QuoteIn(field, q))
                return false;
            // A quote that appears only in the secondary evidence passes the presence check but
            // cannot by itself make the set grounded.
            if (QuoteIn(dominant, q))
                discriminating = true;
        }
        return discriminating;
    }

    private static bool SameProject(string? a, string? b)
        => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
}
