/*
 * Runs the steps for a signed-in person with no known company. It first claims waiting
 * invitations, then checks for a company matching her email domain, then resumes an earlier
 * pending request or explains a recent refusal. After that it loops over the no-company screen
 * until she joins, creates a company, leaves or signs out. RunAsync drives the whole path and
 * hands off to WaitAsync for the waiting screen, CreateOwnCompanyAsync for a new company and
 * NotifyQuietlyAsync for the company notice. The local store holds "1" markers keyed per tenant or
 * per request, so one-time steps stay one-time across runs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Syderio.Helpers;

namespace Syderio.Services.CompanyJoin
{
    /// <summary>
    /// What the "name your company" window starts with: a suggested company, a suggested name and an error to show.
    /// </summary>
    public sealed record NewCompanyScreen(string SuggestedCompany, string SuggestedName, string Error);

    /// <summary>
    /// What one round in the "name your company" window gave back.
    /// </summary>
    public sealed record NewCompanyAnswer(bool Create, string CompanyName = "", string FullName = "");

    /// <summary>
    /// The first setup step for the owner of a company that was just created.
    /// </summary>
    public sealed record OwnerSetupRequest(Guid? TenantId, string CompanyName, PlanProduct Plan = PlanProduct.Unknown);

    /// <summary>
    /// The steps taken when a person's login works but no company is known, kept apart from the windows so the
    /// flow can be followed and tested.
    /// </summary>
    public sealed class NoCompanyFlow
    {
        private readonly ICompanyJoinClient _client;
        private readonly ICompanyJoinUi _ui;
        private readonly IJoinNotifier _notifier;
        private readonly IJoinLocalStore _store;
        /// <summary>
        /// Supplies the full name that prefills the new company window; it may return null.
        /// </summary>
        private readonly Func<string> _suggestedName;

        public NoCompanyFlow(ICompanyJoinClient client, ICompanyJoinUi ui, IJoinNotifier notifier, IJoinLocalStore store, Func<string> suggestedName = null)
        {
            _client = client;
            _ui = ui;
            _notifier = notifier;
            _store = store;
            // Without a supplier the suggestion is null, which CreateOwnCompanyAsync turns into an
            // empty name.
            _suggestedName = suggestedName ?? (() => null);
        }

        /// <summary>Marks that the first owner setup has been offered for one tenant.</summary>
        public static string OwnerSetupSeenKey(Guid tenantId) => "CompanyJoin.OwnerSetupSeen." + tenantId.ToString("N");

        /// <summary>Marks that a declined request has been explained once.</summary>
        public static string DeclinedToldKey(Guid requestId) => "CompanyJoin.DeclinedTold." + requestId.ToString("N");

        /// <summary>
        /// Claims any invitation already waiting; if there is none, goes on until she is part of a company, leaves or
        /// signs out, with a waiting screen after each request.
        /// </summary>
        public async Task<NoCompanyOutcome> RunAsync()
        {
            // The claim comes first because a waiting invitation ends the flow before any domain
            // lookup or screen is shown.
            ClaimInvitesResult claim = await _client.ClaimMyInvitesAsync().ConfigureAwait(false);
            string info = null;
            // When set, every later round shows this state as it is and skips the domain lookup;
            // info is a message shown on the next screen only.
            NoCompanyScreenState? forced = null;

            // Stuck and ConfirmEmail pin the screen and skip the lookups below, while Continue
            // goes on with no screen state forced.
            switch (CompanyJoinPolicy.AfterClaim(claim))
            {
                case ClaimStep.Joined:
                    await _ui.ShowNoticeAsync("Welcome", JoinText.JoinedNotice(claim.CompanyName, claim.InvitedByName)).ConfigureAwait(false);
                    return NoCompanyOutcome.CompanyReady;
                case ClaimStep.CompanyAlready:
                    return NoCompanyOutcome.CompanyReady;
                case ClaimStep.Skip:
                    Logger.Info($"[CompanyJoin] No-company flow skipped ({claim.Reason ?? "no answer"}).");
                    return NoCompanyOutcome.Skipped;
                case ClaimStep.Stuck:
                    forced = NoCompanyScreenState.Stuck;
                    break;
                case ClaimStep.ConfirmEmail:
                    forced = NoCompanyScreenState.ConfirmEmail;
                    break;
                case ClaimStep.Continue:
                    // Of the Continue answers, only TenantNotActive carries a message onto the
                    // first screen.
                    if (claim.Reason == JoinReason.TenantNotActive) info = JoinMessages.Describe(JoinReason.TenantNotActive, JoinContext.General);
                    break;
            }

            if (!forced.HasValue)
            {
                // The domain lookup can also show that she already belongs to a company, which
                // ends the flow at once.
                FindStep find = CompanyJoinPolicy.AfterFind(await _client.FindCompanyForMyDomainAsync().ConfigureAwait(false));
                if (find.CompanyAlready) return NoCompanyOutcome.CompanyReady;
                if (find.State == NoCompanyScreenState.Stuck || find.State == NoCompanyScreenState.ConfirmEmail)
                    forced = find.State;
            }

            // A request from before wins over every suggestion made now: it belongs to a company and may be answered.
            if (!forced.HasValue)
            {
                MyJoinRequestsResult mine = await _client.ListMyJoinRequestsAsync().ConfigureAwait(false);
                MyJoinRequest pending = CompanyJoinPolicy.FindPending(mine);
                if (pending != null)
                {
                    // A request sent by admin email is marked by the route "admin_email", so the
                    // waiting screen can tell the two kinds apart.
                    WaitStep wait = await WaitAsync(pending.Id, pending.CompanyName, pending.Route == "admin_email").ConfigureAwait(false);
                    // A set Outcome ends the flow; otherwise the request has ended and its text
                    // becomes the first screen's message.
                    if (wait.Outcome != null) return wait.Outcome.Value;
                    info = wait.Info;
                }
                else if (mine.Ok)
                {
                    // This is reached only when the listing worked. It takes the most recently
                    // decided refusal, using the creation time when there is no decision time;
                    // entries with neither sort last.
                    MyJoinRequest refused = mine.Requests
                        .Where(r => string.Equals(r.Status, "declined", StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(r => r.DecidedAt ?? r.CreatedAt ?? DateTimeOffset.MinValue)
                        .FirstOrDefault();
                    // The per-request marker makes each refusal explained once, even across later
                    // runs, and it is stored before the message is shown.
                    if (refused != null && _store.Get(DeclinedToldKey(refused.Id)) != "1")
                    {
                        _store.Set(DeclinedToldKey(refused.Id), "1");
                        info = "Your request was not accepted. You can ask someone else or create your own company.";
                    }
                }
            }

            string error = null;
            string typedEmail = null;
            // Unless a state is forced, each round asks for the domain company again, so the
            // screen reflects the latest server answer.
            for (;;)
            {
                string company = null;
                NoCompanyScreenState state;
                if (forced.HasValue) state = forced.Value;
                else
                {
                    DomainCompanyResult found = await _client.FindCompanyForMyDomainAsync().ConfigureAwait(false);
                    FindStep again = CompanyJoinPolicy.AfterFind(found);
                    if (again.CompanyAlready) return NoCompanyOutcome.CompanyReady;
                    state = again.State;
                    company = found.CompanyName;
                }

                // The typed admin email is passed back, so after a failed attempt the field still
                // holds what she entered.
                NoCompanyAnswer answer = await _ui.ShowNoCompanyAsync(new NoCompanyScreen(state, company, typedEmail, info, error)).ConfigureAwait(false);
                // Info and error are cleared right after showing, so each appears for one round
                // only.
                info = null;
                error = null;
                switch (answer.Choice)
                {
                    case NoCompanyChoice.Close:
                        return NoCompanyOutcome.LeftWithoutCompany;
                    case NoCompanyChoice.SignOut:
                        // When sign-out returns false, the no-company screen is shown again.
                        if (await _ui.SignOutAsync().ConfigureAwait(false)) return NoCompanyOutcome.SignedOut;
                        break;
                    case NoCompanyChoice.CreateOwn:
                        // False means she left the name window, so she returns to this screen.
                        if (await CreateOwnCompanyAsync().ConfigureAwait(false)) return NoCompanyOutcome.CompanyReady;
                        break;
                    case NoCompanyChoice.AskToJoin:
                    case NoCompanyChoice.SendToAdmin:
                        // Both choices share one path and differ only in which client call sends
                        // the request.
                        bool byAdmin = answer.Choice == NoCompanyChoice.SendToAdmin;
                        typedEmail = answer.AdminEmail;
                        JoinRequestSent sent = byAdmin
                            ? await _client.RequestJoinByAdminEmailAsync((answer.AdminEmail ?? "").Trim()).ConfigureAwait(false)
                            : await _client.RequestJoinByDomainAsync().ConfigureAwait(false);
                        // Success needs both Ok and a request id; Ok without an id falls to the
                        // reason checks below.
                        if (sent.Ok && sent.RequestId is Guid requestId)
                        {
                            // This is deliberately not awaited, so the waiting screen appears
                            // without waiting for the notice; NotifyQuietlyAsync catches its own
                            // exceptions.
                            _ = NotifyQuietlyAsync(requestId);
                            // The company name from the server is preferred over the one found by
                            // domain.
                            WaitStep wait = await WaitAsync(requestId, sent.CompanyName ?? company, byAdmin).ConfigureAwait(false);
                            if (wait.Outcome != null) return wait.Outcome.Value;
                            info = wait.Info;
                        }
                        else if (sent.Reason == JoinReason.AlreadyInCompany)
                        {
                            return NoCompanyOutcome.CompanyReady;
                        }
                        else
                        {
                            error = JoinMessages.Describe(sent.Reason, JoinContext.Request);
                            // InOtherCompany pins the screen to Stuck for every later round,
                            // alongside this round's error.
                            if (sent.Reason == JoinReason.InOtherCompany) forced = NoCompanyScreenState.Stuck;
                        }
                        break;
                }
                company = null;
            }
        }

        /// <summary>
        /// Shows the waiting screen until the request is accepted, declined, expired, cancelled or the screen is closed.
        /// </summary>
        private async Task<WaitStep> WaitAsync(Guid requestId, string company, bool byAdminEmail)
        {
            // This repeats only after a failed cancel, when the waiting screen reopens for the
            // same request.
            for (;;)
            {
                // The screen gets CheckAsync as a callback, so it can ask for the request's
                // current state itself.
                WaitingAnswer leftScreen = await _ui.ShowWaitingAsync(
                    new WaitingScreen(requestId, company, byAdminEmail),
                    () => CheckAsync(requestId)).ConfigureAwait(false);

                if (leftScreen.End == WaitingEnd.CancelRequested)
                {
                    SimpleResult cancel = await _client.CancelMyJoinRequestAsync(requestId).ConfigureAwait(false);
                    // A successful cancel returns neither an outcome nor a message, so RunAsync
                    // shows the no-company screen plainly.
                    if (cancel.Ok) return new WaitStep(null, null);
                    await _ui.ShowNoticeAsync("Cancel request", JoinMessages.Describe(cancel.Reason, JoinContext.Request)).ConfigureAwait(false);
                    continue;
                }
                if (leftScreen.End == WaitingEnd.Closed) return new WaitStep(NoCompanyOutcome.LeftWithoutCompany, null);

                // A missing final evaluation counts as Unknown. Unknown, like any state not
                // handled below, reopens the waiting screen.
                WaitingEvaluation evaluation = leftScreen.Final ?? new WaitingEvaluation(WaitingState.Unknown, null);
                switch (evaluation.State)
                {
                    case WaitingState.Accepted:
                        await _ui.ShowNoticeAsync("Welcome", JoinText.JoinedNotice(evaluation.CompanyName ?? company, null)).ConfigureAwait(false);
                        return new WaitStep(NoCompanyOutcome.CompanyReady, null);
                    case WaitingState.Declined:
                        return new WaitStep(null, "Your request was not accepted. You can ask someone else or create your own company.");
                    case WaitingState.Expired:
                        return new WaitStep(null, "Your request has expired. You can send a new one.");
                    case WaitingState.Cancelled:
                        return new WaitStep(null, "Your request was cancelled. You can ask again or create your own company.");
                }
            }
        }

        /// <summary>
        /// Each check lists all of her requests and lets the policy judge the one with this id.
        /// </summary>
        private async Task<WaitingEvaluation> CheckAsync(Guid requestId) =>
            CompanyJoinPolicy.EvaluateWaiting(await _client.ListMyJoinRequestsAsync().ConfigureAwait(false), requestId);

        /// <summary>
        /// Asks for a company name until a company is created, then runs the owner's first setup. Declining the
        /// screen simply goes back.
        /// </summary>
        private async Task<bool> CreateOwnCompanyAsync()
        {
            string error = null;
            string company = "";
            string name = _suggestedName() ?? "";
            for (;;)
            {
                // The window reopens with the last typed company, name and error, so nothing she
                // entered is lost.
                NewCompanyAnswer typed = await _ui.AskNewCompanyAsync(new NewCompanyScreen(company, name, error)).ConfigureAwait(false);
                if (!typed.Create) return false;
                company = typed.CompanyName;
                name = typed.FullName;
                // A blank name is caught here without a server call; the error text comes from
                // CompanyNameMissing.
                if (string.IsNullOrWhiteSpace(company))
                {
                    error = JoinMessages.Describe(JoinReason.CompanyNameMissing, JoinContext.CreateCompany);
                    continue;
                }
                // The company name is sent trimmed and the full name exactly as typed.
                CreateCompanyResult made = await _client.CreateCompanyAsync(company.Trim(), name).ConfigureAwait(false);
                if (made.Ok)
                {
                    // The marker is stored before setup runs, so setup counts as offered even if
                    // it throws.
                    if (made.TenantId is Guid id) _store.Set(OwnerSetupSeenKey(id), "1");
                    // A setup failure is logged by exception type only, and the company still
                    // counts as created.
                    try { await _ui.RunOwnerFirstSetupAsync(new OwnerSetupRequest(made.TenantId, company.Trim())).ConfigureAwait(false); }
                    catch (Exception ex) { Logger.Warn($"[CompanyJoin] Owner first setup failed: {ex.GetType().Name}"); }
                    return true;
                }
                // The server's reason becomes the window's error and the loop asks again.
                error = JoinMessages.Describe(made.Reason, JoinContext.CreateCompany);
            }
        }

        /// <summary>
        /// Lets the company know there is a request. Nobody is told when it does not work out: the request is there
        /// and visible to the company, which is what matters.
        /// </summary>
        private async Task NotifyQuietlyAsync(Guid requestId)
        {
            try
            {
                // A false result and an exception are both only logged at info level and never
                // shown to her.
                if (!await _notifier.NotifyJoinRequestAsync(requestId).ConfigureAwait(false))
                    Logger.Info("[CompanyJoin] The join request mail could not be started (not shown to the person).");
            }
            catch (Exception ex)
            {
                Logger.Info($"[CompanyJoin] The join request mail failed ({ex.GetType().Name}).");
            }
        }

        /// <summary>
        /// A non-null Outcome makes RunAsync return it; a null one sends her back to the no-company
        /// screen with Info as its message.
        /// </summary>
        private sealed record WaitStep(NoCompanyOutcome? Outcome, string Info);
    }
}
