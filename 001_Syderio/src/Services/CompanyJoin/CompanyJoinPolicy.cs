namespace Syderio.Services.CompanyJoin;

/// <summary>
/// The pure decisions of the hand-over flow: which screen to show, how
/// to read the outcomes, and what a request's status means. No I/O, no
/// Supabase: every decision takes the already-fetched read model and
/// returns a decision, so the policy is testable directly.
/// </summary>
public static class CompanyJoinPolicy
{
    /// <summary>
    /// What to show after claiming invites. "no_invite",
    /// "tenant_not_active" and "no_profile" are the benign outcomes:
    /// fall through to the next step. Anything unrecognised is a Skip,
    /// never a Stuck.
    /// </summary>
    public static ClaimStep AfterClaim(ClaimInvitesResult claim) => claim switch
    {
        { Joined: true } => ClaimStep.Joined,
        { Reason: "already_in_company" } => ClaimStep.CompanyAlready,
        { Reason: "in_other_company" } => ClaimStep.Stuck,
        { Reason: "email_not_confirmed" } => ClaimStep.ConfirmEmail,
        { Reason: "no_invite" or "tenant_not_active" or "no_profile" } => ClaimStep.Continue,
        _ => ClaimStep.Skip,
    };

    /// <summary>
    /// What to show after the domain lookup: a found company leads to the
    /// join prompt, the state cases are explained, and every other
    /// outcome (including a failure) is an answer: ask the admin.
    /// </summary>
    public static FindStep AfterFind(DomainCompanyResult find) => find switch
    {
        { Found: true } => new FindStep(false, NoCompanyScreenState.JoinPrompt),
        { Reason: "already_in_company" } => new FindStep(true, NoCompanyScreenState.AskAdmin),
        { Reason: "in_other_company" } => new FindStep(false, NoCompanyScreenState.Stuck),
        { Reason: "email_not_confirmed" } => new FindStep(false, NoCompanyScreenState.ConfirmEmail),
        _ => new FindStep(false, NoCompanyScreenState.AskAdmin),
    };

    /// <summary>
    /// The user's newest pending request, or null when there is none or
    /// the read failed. Case-insensitive on the status: the server writes
    /// it lowercase, and a mixed-case write landing in the column one day
    /// must not silently hide a request.
    /// </summary>
    public static MyJoinRequest? FindPending(MyJoinRequestsResult list)
    {
        // A failed read reports no pending request rather than throwing, so callers treat it the
        // same as an empty list.
        if (!list.Ok)
            return null;

        // A missing CreatedAt sorts as the oldest, so a dated pending request always wins over an
        // undated one; among undated ones the first in list order is kept.
        return list.Requests
            .Where(static r => string.Equals(r.Status, "pending", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(static r => r.CreatedAt ?? DateTimeOffset.MinValue)
            .FirstOrDefault();
    }

    /// <summary>
    /// Where a waiting request stands, from one read of the caller's own
    /// requests. Decided by id first: the hand-over waits on exactly one
    /// request, and another one may exist, whose outcome must not end
    /// this screen. If the requested id has vanished, fall back to any
    /// pending request.
    /// </summary>
    public static WaitingEvaluation EvaluateWaiting(MyJoinRequestsResult list, Guid requestId)
    {
        // A failed read is Unknown, not Cancelled, so one bad poll never ends the waiting screen.
        if (!list.Ok)
            return new WaitingEvaluation(WaitingState.Unknown, CompanyName: null);

        // Matched by id, not by status: a second request of the caller's may be accepted or
        // declined without this one changing.
        var mine = list.Requests.FirstOrDefault(r => r.Id == requestId);
        if (mine is null)
        {
            // The awaited request is gone from the list; any other pending request keeps the
            // screen waiting, and with none left it reads as cancelled.
            return FindPending(list) is not null
                ? new WaitingEvaluation(WaitingState.Pending, CompanyName: null)
                : new WaitingEvaluation(WaitingState.Cancelled, CompanyName: null);
        }

        // An unrecognised status yields Unknown with no company name, so the screen neither ends
        // nor shows a company for a value it cannot read.
        return mine.Status.ToLowerInvariant() switch
        {
            "pending" => new WaitingEvaluation(WaitingState.Pending, mine.CompanyName),
            "accepted" => new WaitingEvaluation(WaitingState.Accepted, mine.CompanyName),
            "declined" => new WaitingEvaluation(WaitingState.Declined, mine.CompanyName),
            "expired" => new WaitingEvaluation(WaitingState.Expired, mine.CompanyName),
            "cancelled" => new WaitingEvaluation(WaitingState.Cancelled, mine.CompanyName),
            _ => new WaitingEvaluation(WaitingState.Unknown, CompanyName: null),
        };
    }

    /// <summary>
    /// Whether the one-time "what comes next" screen applies, as a pure
    /// three-way decision: <see cref="FirstSetupStep.Show"/> (evidence
    /// says this is a company's first setup: nothing earlier),
    /// <see cref="FirstSetupStep.MarkSeen"/> (the answer is no, forever:
    /// set the forever flag so this is the last time anything is asked),
    /// or <see cref="FirstSetupStep.Wait"/> (not now: already seen, not
    /// an owner, or part of the evidence is missing). A company that
    /// already has projects is an "answer no" case, decided before the
    /// rest of the evidence is looked at.
    /// </summary>
    public static FirstSetupStep DecideFirstSetup(
        bool isOwner,
        bool justCreated,
        bool seenLocally,
        bool? hasInvites,
        bool? hasClaimedDomain,
        bool? hasProjects = null) =>
        // The owner check comes first: anyone else always waits.
        !isOwner
            ? FirstSetupStep.Wait
            // The moment of creation wins over everything below (seen
            // flag, projects flag, missing evidence).
            : justCreated
                ? FirstSetupStep.Show
                : seenLocally
                    ? FirstSetupStep.Wait
                    : hasProjects == true
                        ? FirstSetupStep.MarkSeen
                        : hasInvites is null || hasClaimedDomain is null
                            ? FirstSetupStep.Wait
                            : hasInvites == false && hasClaimedDomain == false
                                ? FirstSetupStep.Show
                                : FirstSetupStep.MarkSeen;

    /// <summary>
    /// The same screen for an owner whose company already existed, so
    /// they never pass the place the trigger lives. Two things differ
    /// from the creation case: the Prilebex company itself always waits,
    /// and "there are other members" is one more sign of a started
    /// company.
    /// </summary>
    public static FirstSetupStep DecideExistingOwnerSetup(
        bool isOwner,
        bool isPrilebexCompany,
        bool seenLocally,
        bool? hasInvites,
        bool? hasClaimedDomain,
        bool? hasOtherMembers,
        bool? hasProjects = null) =>
        // The owner and Prilebex checks come first: anyone else waits.
        !isOwner | isPrilebexCompany
            ? FirstSetupStep.Wait
            : seenLocally
                ? FirstSetupStep.Wait
                : hasProjects == true
                    ? FirstSetupStep.MarkSeen
                    : hasInvites is null || hasClaimedDomain is null || hasOtherMembers is null
                        ? FirstSetupStep.Wait
                        : hasInvites == false && hasClaimedDomain == false && hasOtherMembers == false
                            ? FirstSetupStep.Show
                            : FirstSetupStep.MarkSeen;

    /// <summary>
    /// Whether the owner's lifecycle work applies to the caller's tenant
    /// (<see cref="ShouldEnsureOwnerMembership"/>, the first-setup
    /// evidence and the screen): only for a known tenant other than
    /// Prilebex, and only while the caller is the owner.
    /// </summary>
    public static bool OwnerWorkApplies(bool isOwner, Guid? tenantId) =>
        isOwner
        && tenantId is { } t
        && t != Guid.Empty
        && !TenantContext.IsPrilebexTenant(t);

    /// <summary>
    /// Whether the repair should run at all: only for the tenant owner,
    /// and not again on a day that already had a success (the day string
    /// comes from the caller, who owns the clock and the time zone).
    /// </summary>
    public static bool ShouldEnsureOwnerMembership(bool isOwner, string? lastSuccessDay, string today) =>
        isOwner && !string.Equals(lastSuccessDay, today, StringComparison.Ordinal);

    /// <summary>
    /// What the corporate-domain mechanism should do on leave: nothing
    /// unless "Done" was clicked while a company domain was offered, and
    /// then only on the tick/claim transition that differs from the
    /// current database state.
    /// </summary>
    public static DomainAction DomainActionOnLeave(bool doneClicked, bool domainOffered, bool tickOn, bool alreadyClaimed)
    {
        // Without an explicit "Done" on an offered domain the tick is ignored, even if it differs
        // from the claimed state.
        if (!doneClicked || !domainOffered)
            return DomainAction.None;

        // Only a mismatch acts: ticked and unclaimed claims, unticked and claimed releases, and
        // the two matching pairs do nothing.
        return (tickOn, alreadyClaimed) switch
        {
            (true, false) => DomainAction.Claim,
            (false, true) => DomainAction.Release,
            _ => DomainAction.None,
        };
    }

    /// <summary>
    /// The leave button says "Done" once invites were sent, or while an
    /// offered domain's tick differs from its claimed state; otherwise it
    /// says "Skip".
    /// </summary>
    public static bool LeaveButtonSaysDone(bool domainOffered, bool tickOn, bool alreadyClaimed, bool invitesSent) =>
        invitesSent || (domainOffered && tickOn != alreadyClaimed);

    /// <summary>
    /// One watch step: given what the server currently has pending and
    /// what this process has already announced, produce the count, what
    /// to announce for the first time, and the new set of remembered ids.
    /// An announced id whose request gets resolved is forgotten, so a new
    /// request reusing that identity is announced again.
    /// </summary>
    public static JoinWatchDecision DecideWatch(
        IReadOnlyList<TenantJoinRequest> requests,
        IReadOnlySet<Guid> alreadyAnnounced)
    {
        // Distinct keeps a request listed twice from counting twice: two rows with one pending id
        // give a count of 1 and a single announcement.
        var pending = requests
            .Where(static r => string.Equals(r.Status, "pending", StringComparison.OrdinalIgnoreCase))
            .Select(static r => r.Id)
            .Distinct()
            .ToList();

        // An empty announced set announces every pending id; an unchanged list between polls
        // yields an empty list here.
        var newly = pending.Where(id => !alreadyAnnounced.Contains(id)).ToList();
        // Built only from what is pending now, so ids resolved since the last poll drop out of the
        // remembered set.
        var keep = new HashSet<Guid>(pending);

        return new JoinWatchDecision(pending.Count, newly, keep);
    }

    /// <summary>The banner is the manager's business and only shows work.</summary>
    public static bool ShowBanner(bool isManager, int pending) => isManager && pending > 0;

    /// <summary>
    /// What the corporate-domain mechanism should do on leave.
    /// </summary>
    public enum DomainAction
    {
        /// <summary>
        /// The default value, so an unset DomainAction means no change.
        /// </summary>
        None,
        /// <summary>
        /// Claim when the tick is on and the domain is not yet claimed.
        /// </summary>
        Claim,
        /// <summary>
        /// Release when the tick is off and the domain is currently claimed.
        /// </summary>
        Release,
    }
}
