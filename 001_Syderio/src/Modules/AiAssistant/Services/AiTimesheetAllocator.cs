using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Syderio.Services;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// The AI Timesheet Allocator: walks a day's slots in order and places the time the pipeline
/// left idle, deciding each slot's colour and project from the slot's own verified or proposed
/// AI evidence.
/// </summary>
public partial class AiTimesheetAllocator
{
	/// <summary>
	/// One slot's decision and its display line, after the acceptance rules. The line feeds the
	/// day's status; the outcome feeds the day's block statement. activityIds lists the slot's
	/// placements (its outcome's tally); empty when the slot did not allocate.
	/// </summary>
	(AiBlockOutcome Outcome, List<long> ActivityIds) BuildSlotOutcome(
		string date, SlotState st, Evaluation eval)
	{
		ReviewItem slot = st.Slot;

		// Verified-only evaluation of the slot's groups.
		var live = SlotColourPolicy.Evaluate(BuildBuckets(date, st, BucketMode.Verified));

		SlotPolicyResult final;
		SlotColourReason reason = SlotColourReason.RedNone;

		// A carried group is judged on the proposal evaluation and never turns the slot green.
		bool anyCarriedForward = st.Groups.Any(g => g.CarriedForward);
		if (anyCarriedForward)
		{
			var carried = SlotColourPolicy.Evaluate(
				BuildBuckets(date, st, BucketMode.Proposals));
			{
				reason = carried.Reason;
				// A carried group may only suggest, so a green or trial reason from the proposal
				// evaluation is lowered to AmberUnverified. That keeps a carried slot from
				// allocating.
				if (SlotColourReasonNames.IsGreen(reason) || reason == SlotColourReason.AmberTrialAi)
					reason = SlotColourReason.AmberUnverified;
			}
			final = carried;
		}
		else if (st.PreVerify != null && st.PreVerify.WouldBeGreen && st.VerifyTarget)
		{
			// The verified evaluation stands while it is green or names a winner; otherwise the
			// proposal evaluation is used.
			if (live.WouldBeGreen || live.Winner != null)
				final = live;
			else
				final = SlotColourPolicy.Evaluate(
					BuildBuckets(date, st, BucketMode.Proposals));
			reason = final.Reason;
			if (!live.WouldBeGreen && eval.VerifyFailed && st.VerifyAttempted)
			{
				// The verifier ran and failed here, so the slot cannot claim verification. With no
				// winner it shows as AmberLive, and with a winner it shows as AmberUnverified.
				reason = final.Winner == null
					? SlotColourReason.AmberLive
					: SlotColourReason.AmberUnverified;
			}
			else if (!live.WouldBeGreen && live.Winner == null && final.Winner != null)
			{
				// The verified evaluation found no project, so a proposal winner is never
				// reported as verified.
				reason = SlotColourReason.AmberUnverified;
			}
		}
		else if (st.Asked && st.PreVerify != null)
		{
			final = st.PreVerify;
			reason = final.Reason;
		} else if (!st.Asked && !live.WouldBeGreen && CachedAnswerOutcome(st.Slot.BlockStart)
		           && st.Groups.Any(g => g.AiProposedProject != null))
		{
			// A slot whose cached answer was overridden is judged on the proposal evaluation,
			// and never turns green.
			final = SlotColourPolicy.Evaluate(
				BuildBuckets(date, st, BucketMode.Proposals));
			reason = final.Reason;
			if (SlotColourReasonNames.IsGreen(reason) || reason == SlotColourReason.AmberTrialAi)
				reason = SlotColourReason.AmberUnverified;
		}
		else
		{
			final = live;
			reason = final.Reason;
		}

		// A round that ran but failed to resolve never places.
		if (st.Asked && eval.ResolveFailure != null
		             && !SlotColourReasonNames.IsGreen(reason) && reason != SlotColourReason.AmberLive)
			reason = final.Winner == null ? SlotColourReason.AmberLive : SlotColourReason.AmberUnverified;

		// The winner survives only when the reason is green or the chosen evaluation named one. On
		// a non-green reason it is a leader to confirm, not a placement.
		string? winner = SlotColourReasonNames.IsGreen(reason) || final.Winner != null ? final.Winner : null;
		string? heldBack = null;

		// An amber slot with a leader passes through the guess rule; a denial places nothing
		// and its reason is noted in the slot's line.
		bool guess = winner != null && !SlotColourReasonNames.IsGreen(reason)
			&& NewReviewRules(st.Slot.BlockStart)
			&& reason is not (SlotColourReason.AmberLive or SlotColourReason.AmberAmbiguous
				or SlotColourReason.RedNone);
		// AmberLive, AmberAmbiguous and RedNone skip the guess rule. Green slots skip it too,
		// since they need no guess.
		if (guess)
		{
			var amberGuess = AmberGuessRule.Decide(winner!, final.Totals,
				UnplacedReviewGroups(date, st, winner!), declinedByChat: false);
			if (amberGuess.Project == null)
			{
				// A denied guess turns the slot red and clears the winner. Nothing is placed, and
				// the held-back reason still reaches the slot's line.
				heldBack = amberGuess.Why;
				reason = SlotColourReason.RedNone;
				winner = null;
			}
		}

		var totals = final.Totals;
		// Rows and members are empty whenever there is no winner. The description, the lead group
		// and activityIds then all come out empty.
		var rows = winner != null
			? st.Groups.Where(WriteMember).OrderByDescending(g => g.Minutes).ToList()
			: new List<ReviewItem>();
		var members = winner != null
			? st.Groups.Where(WriteMember).ToList()
			: new List<ReviewItem>();
		// One activity can sit in several groups, so the ids are made distinct before they are
		// counted or written.
		var activityIds = members.SelectMany(g => g.ActivityIds).Distinct().ToList();
		var description = BuildSlotDescription(date, st, winner, rows,
			totals, (_, _) => 0, _ => "VERIFIED");
		bool hasDescription = description.Length > 0;

		AiBlockOutcomeKind map = AiBlockOutcomeKind.None;
		// The order of these checks matters. Allocated needs exactly GreenOk and at least one
		// activity. Suggested needs a non-green winner that is not AmberLive. Rejected and Failed
		// apply only to a red slot, and Rejected wins when both hold.
		if (reason == SlotColourReason.GreenOk && activityIds.Count > 0) map = AiBlockOutcomeKind.Allocated;
		else if (!SlotColourReasonNames.IsGreen(reason) && winner != null
			&& activityIds.Count > 0 && reason != SlotColourReason.AmberLive) map = AiBlockOutcomeKind.Suggested;
		else if (reason == SlotColourReason.RedNone && st.AnyRejected) map = AiBlockOutcomeKind.Rejected;
		else if (reason == SlotColourReason.RedNone && st.Asked && eval.ResolveFailure != null) map = AiBlockOutcomeKind.Failed;

		// Bookkeeping updates per slot: an allocated slot attributes every member to the
		// winner; a suggested slot attributes its members to the winner, verified members as
		// AI and the rest as Uncertain. Any other outcome places nothing.
		if (map == AiBlockOutcomeKind.Allocated)
		{
			eval.Updates.Add(new SlotUpdate(activityIds.Select(id => (id, winner!, "AI")).ToList()));
		}
		else if (map == AiBlockOutcomeKind.Suggested)
		{
			// Members are marked as AI only when a trial slot would have been GreenOk and the
			// review fixes apply to this block. Otherwise every member is marked Uncertain.
			var verifiedProposal = reason == SlotColourReason.AmberTrialAi
				&& final.WouldBeReason == SlotColourReason.GreenOk
				&& ReviewFixes(slot.BlockStart);
			var placements = new List<(long, string, string)>();
			foreach (var mem in members)
			{
				var stream = verifiedProposal && VerifiedInOwnSlot(date, mem) ? "AI" : "Uncertain";
				// Each activity is placed once. The first member that lists it fixes its stream,
				// so group order decides between AI and Uncertain for shared ids.
				foreach (var id in mem.ActivityIds.Distinct())
					if (!placements.Any(u => u.Item1 == id))
						placements.Add((id, winner!, stream));
			}
			eval.Updates.Add(new SlotUpdate(placements));
		}
		else
		{
			// Outcomes that place nothing return no ids, so the caller never attributes minutes
			// for them.
			activityIds = new List<long>();
		}

		// Split nudges: 10% of the slot's minutes separates a leader from its runner-up.
		var notEq = !SlotColourReasonNames.IsGreen(reason) && reason != SlotColourReason.RedNone;
		double slotMinutes = slot.SlotMinutes;
		// Preselection applies only to amber slots. With a runner-up, the gap must reach 10% of
		// the slot, for example 12 − 9 = 3 min against 0.1 × 30 = 3 min, and Eps absorbs rounding.
		// Without a runner-up, only a trial slot preselects.
		bool preselectLeader = notEq && (final.RunnerUp == null
			? reason == SlotColourReason.AmberTrialAi
			: final.WinnerMinutes - final.RunnerUpMinutes + Eps >= 0.1 * slotMinutes);
		// The confirm note stays empty for green and red slots, and it is stored as null further
		// down.
		var confirmNote = "";
		if (notEq)
		{
			var confirmed = totals.Keys.ToDictionary(key => key,
				key => SplitBlockPresentation.EvidenceFor(st, st.Groups, key),
				StringComparer.OrdinalIgnoreCase);
			var split = SplitBlockPresentation.TopTwo(totals, confirmed);
			confirmNote = split.Count > 0 ? SplitBlockPresentation.ConfirmNote(split) : "";
		}

		// A winner resting on a remote session host's work carries the reason that names it.
		var remoteNeighbour = winner != null
			&& rows.Any(g => g.RemoteSessionHost != null);
		var colourReason = RemoteSessionEvidencePolicy.ColourReason(reason, remoteNeighbour);
		var remoteHost = st.Groups.Select(g => g.RemoteSessionHost).FirstOrDefault(h => h != null);
		// Projects are listed largest first, for example "Alpha 12 min, Beta 9.5 min". It stays
		// empty when no totals exist, and the colon is then dropped.
		var totalsLine = String.Join(", ", totals
			.OrderByDescending(p => p.Value).Select(p => $"{p.Key} {p.Value:0.#} min"));
		var why = $"{colourReason}. Slot {slotMinutes:0.#} min"
			+ (totalsLine.Length > 0 ? ": " + totalsLine : "")
			+ $"; could not place {final.CouldNotPlaceMinutes:0.#}, not counted {final.NotCountedMinutes:0.#}, idle {final.IdleMinutes:0.#}."
			+ (heldBack != null ? $" Amber guess held back: {heldBack}." : "")
			+ (slot.RemoteSessionMinutes > Eps
				? $" {RemoteSessionEvidencePolicy.Describe(remoteHost, slot.RemoteSessionMinutes, slot.RemoteDesktopMinutes)}"
				: slot.RemoteDesktopMinutes > Eps
					? $" REMOTE_DESKTOP_NEUTRAL: Remote Desktop {slot.RemoteDesktopMinutes.ToString("0.#", CultureInfo.InvariantCulture)} min left out of the slot." : "")
			+ (st.CacheRejected.Count > 0 ? $" {CacheRejectedReason} for {st.CacheRejected.Count} cached answer(s) ({String.Join(", ", st.CacheRejected.Select(g => ShortTitle(g.Signal)))})," +
				$" then the fresh outcome: {colourReason}." : "")
			+ (st.Groups.Any(g => g.SiblingSuggestion != null && !g.CarriedForward)
				? $" SIBLING_QUOTE_SUGGESTION for {String.Join(", ", st.Groups.Where(g => g.SiblingSuggestion != null && !g.CarriedForward).Select(g => ShortTitle(g.Signal)))} (the quote is in a sibling activity placed by a rule on the same project, so the project is a suggestion to confirm, never green)."
				: "")
			+ (st.Groups.FirstOrDefault(g => g.CarriedForward && g.ClaudeProjectCarried != null) is { } claudeCarried
				? $" AI_CLAUDE_PROJECT_CARRIED for {String.Join(", ", st.Groups.Where(g => g.ClaudeProjectCarried != null).Select(g => ShortTitle(g.Signal)))} (Claude project {claudeCarried.ClaudeProjectCarried} was booked to {claudeCarried.SiblingSuggestion?.Project} in earlier slots"
				  + " and nothing in this slot points elsewhere, so the project is a suggestion to confirm, never green)."
				: "")
			+ (st.Groups.FirstOrDefault(g => g.CarriedForward && g.ClaudeProjectCarried == null) is { } chatCarried
				? $" {ChatCarriedReason} for {String.Join(", ", st.Groups.Where(g => g.CarriedForward && g.ClaudeProjectCarried == null).Select(g => ShortTitle(g.Signal)))} (the same chat was placed on "
				  + $"{chatCarried.SiblingSuggestion?.Project} earlier the same day and nothing in this slot"
				  + " points elsewhere, so the project is a suggestion to confirm, never green)."
				: "");

		// Review context: the block's lead group is the row with the greatest minutes whenever
		// a project won, and its cache entry carries the verifier's answer.
		var leadGroup = winner == null ? null
			: st.Groups.Where(WriteMember).OrderByDescending(g => g.Minutes).FirstOrDefault();
		// The lead group is the member with the most minutes, matching the first row of the
		// description. Its cache entry supplies the verifier fields. All of them are null when
		// there is no winner.
		var leadEntry = leadGroup == null ? null : EntryOf(date, leadGroup);
		List<AiGroupDetail> details = st.Groups.Select(g => new AiGroupDetail
		{
			DisplayName = ShortTitle(g.Signal) ?? "", Minutes = Math.Round(g.Minutes, 2),
			AiProject = g.AiProposedProject, HardMinutes = Math.Round(g.HardMinutes.Values.Sum(), 2),
			SoftMinutes = Math.Round(g.SoftMinutes.Values.Sum(), 2),
			HardEligible = g != null && g.HardEligible,
			SubThreshold = g != null && g.Minutes > Eps && g.Minutes + Eps < SlotColourPolicy.GapMinutes,
		}).ToList();
		// The outcome is flagged for review unless it allocated with a written description. A
		// winner is passed only for Suggested or Allocated outcomes.
		var review = BuildOutcome(slot, map, map is AiBlockOutcomeKind.Suggested or AiBlockOutcomeKind.Allocated ? winner : null,
			description, map != AiBlockOutcomeKind.Allocated || !hasDescription, leadEntry?.Quotes.FirstOrDefault(), null,
			map == AiBlockOutcomeKind.Allocated, hasDescription, why); review = review with
		{
			VerifierAgreed = leadEntry == null ? null : leadEntry.State == AiActivityState.Verified,
			VerifierQuote = leadEntry?.VerifierQuote,
			BasisNamesProject = leadEntry?.Project == null || leadGroup == null ? null
				: leadEntry.Quotes.Any(q => SlotColourPolicy.QuoteMatchesSlot(leadGroup.ActiveText(), q)),
			ProjectQuotes = leadEntry?.Quotes,
			ProjectReason = leadEntry?.Reason,
			ProjectTotals = totals.ToDictionary(
				p => p.Key, p => Math.Round(p.Value, 2), StringComparer.OrdinalIgnoreCase),
			NonIdleMinutes = Math.Round(slot.NonIdleMinutes, 2),
			Groups = details,
			ColourReason = colourReason,
			AiCalls = st.AiCalls,
			WinnerMinutes = Math.Round(final.WinnerMinutes, 2),
			WinnerHardMinutes = Math.Round(final.WinnerHardMinutes, 2),
			WinnerSoftMinutes = Math.Round(final.WinnerSoftMinutes, 2),
			RunnerUp = final.RunnerUp, RunnerUpMinutes = Math.Round(final.RunnerUpMinutes, 2),
			CouldNotPlaceMinutes = Math.Round(final.CouldNotPlaceMinutes, 2),
			NotCountedMinutes = Math.Round(final.NotCountedMinutes, 2),
			IdleMinutes = Math.Round(final.IdleMinutes, 2),
			ConfirmNote = confirmNote.Length > 0 ? confirmNote : null,
			WouldBeColour = SlotColourReasonNames.IsGreen(final.WouldBeReason) ? "GREEN"
				: final.WouldBeReason == SlotColourReason.RedNone ? "RED" : "AMBER",
			WouldBeReason = SlotColourReasonNames.Audit(final.WouldBeReason),
			PreselectLeader = preselectLeader,
		};
		return (review, activityIds);
	}

	/// <summary>
	/// Counts as verified in its own slot only when the entry is Verified, the verifier's quote
	/// appears in this group's own evidence text, and the group's quotes are grounded. A quote
	/// found only elsewhere does not count.
	/// </summary>
	bool VerifiedInOwnSlot(string date, ReviewItem group)
	{
		var entry = EntryOf(date, group);
		return entry != null && entry.State == AiActivityState.Verified
			&& !String.IsNullOrWhiteSpace(entry.VerifierQuote)
			&& QuoteIn(group.DominantEvidence + "\n" + group.Evidence, entry.VerifierQuote!)
			&& QuotesAreGrounded(group, entry.Quotes);
	}

	/// <summary>
	/// The slot's groups whose minutes are not settled on the winner: ambiguous groups that do
	/// not list the winner, contradicted groups' soft minutes, and unresolved minutes of groups
	/// without a settled AI project.
	/// </summary>
	List<AmberGroup> UnplacedReviewGroups(string date, SlotState st, string winner)
	{
		var unplacedGroups = new List<AmberGroup>();
		foreach (var group in st.Groups)
		{
			// Groups that never count or do not discriminate between projects add nothing to the
			// unplaced minutes.
			if (group.NeverCounts || group.NonDiscriminating)
				continue;
			// An ambiguous group that lists the winner among its candidates is treated as settled
			// on it and is skipped whole.
			if (group.Ambiguous && group.AmbiguousCandidates.Contains(winner, StringComparer.OrdinalIgnoreCase))
				continue;
			double unplaced = 0;
			// An ambiguous group contributes all its hard and soft minutes. A contradicted group
			// contributes only its soft minutes.
			if (group.Ambiguous)
				unplaced += group.HardMinutes.Values.Sum() + group.SoftMinutes.Values.Sum();
			else if (Cache.IsContradicted(date, group.Identity))
				unplaced += group.SoftMinutes.Values.Sum();
			var entry = EntryOf(date, group);
			// A group counts as settled only when it is unambiguous, AI-eligible, and its entry
			// has a project in the Proposed, Verified or Confirmed state. Unsettled groups also
			// add their unresolved minutes.
			bool settled = !group.Ambiguous && group.AiEligible && entry?.Project != null
				&& entry.State is AiActivityState.Proposed or AiActivityState.Verified or AiActivityState.Confirmed;
			if (!settled)
				unplaced += group.UnresolvedMinutes;
			// Groups whose unplaced total falls within Eps of zero are left out.
			if (unplaced > Eps)
				unplacedGroups.Add(new AmberGroup(group.Identity.Length > 0 ? group.Identity : group.Signal,
					unplaced, null, null));
		}
		return unplacedGroups;
	}

	internal static string ShortTitle(string signal)
	{
		// A null signal is treated as empty.
		var title = signal ?? "";
		var path = ProjectResolver.ExtractEmbeddedLocalPath(title);
		if (path != null)
		{
			// When the signal embeds a local path, only its last segment is kept. Trailing
			// separators are trimmed first, so "C:\work\site\" gives "site".
			var trimmed = path.TrimEnd('\\', '/');
			var cut = trimmed.LastIndexOfAny(new[] { '\\', '/' });
			title = cut < 0 ? trimmed : trimmed.Substring(cut + 1);
		}
		title = CollapseWhitespace(title);
		// Titles longer than 40 characters are cut to 39 and get an ellipsis, so the result is at
		// most 40 characters.
		if (title.Length > 40)
			return title.Substring(0, 39).TrimEnd() + "…";
		return title;
	}
}
