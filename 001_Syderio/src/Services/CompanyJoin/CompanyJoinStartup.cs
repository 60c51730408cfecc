using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Services.OwnerSetup;
using Syderio.Views.OwnerSetup;

namespace Syderio.Services.CompanyJoin;

// ═══════════════════════════════════════════════════════════════════════════
//  The company-join start-up step.
//
//  RunAfterSignInAsync runs once the user is signed into Supabase. With no
//  company known it runs the no-company flow (join or create a company);
//  once a company is known it starts the join-request watcher, refreshes the
//  cached company logo and, for the company's owner, the owner membership
//  check and the first setup screens.
//
//  Nothing here can throw into the start: each call is wrapped and logged.
// ═══════════════════════════════════════════════════════════════════════════

/// <summary>
/// The visible join flow's point in the start-up order and its wiring.
/// </summary>
internal static class CompanyJoinStartup
{
    // ── The started-flow latch ───────────────────────────────────────────
    // The no-company flow runs at most once per process: only the first
    // caller to pass the latch runs it, any later call does nothing. The
    // latch is never released in this process.
    private static int _flowStarted; // Interlocked 0/1, process lifetime

    // ── The start-up company reload ───────────────────────────────────────
    // MainWindow's reload of the company data, captured by
    // RunAfterSignInAsync and run again by ReloadCompanyAsync.
    private static System.Func<Task>? _reloadAll;

    /// <summary>
    /// Whether the last no-company flow ended with this device left without
    /// a company.
    /// </summary>
    private static bool _leftWithoutCompany;

    /// <summary>
    /// The running join watcher, shared by the People window and the
    /// start-up step.
    /// </summary>
    internal static JoinRequestWatcher? Watcher { get; private set; }

    /// <summary>Raised once, with the watcher, when the first one is published.</summary>
    internal static event System.Action<JoinRequestWatcher>? WatcherStarted;

    /// <summary>
    /// Publishes the single process watcher. Every user of the watcher
    /// publishes through here instead of assigning Watcher directly.
    /// Returns false, and does nothing, when a watcher is already published.
    /// </summary>
    internal static bool PublishWatcher(JoinRequestWatcher watcher)
    {
        // This check-then-set is not atomic. It only prevents a second watcher when every caller
        // publishes from the same thread.
        if (Watcher != null) return false;
        Watcher = watcher;
        // Watcher is assigned before the event is raised, so a listener that reads Watcher sees
        // the new one. A listener that throws is logged and does not undo the publish.
        try { WatcherStarted?.Invoke(watcher); }
        catch (System.Exception ex) { Logger.Info($"[CompanyJoin] A watcher listener failed ({ex.GetType().Name})."); }
        return true;
    }

    // Clears the published watcher; for tests only.
    internal static void ResetWatcherForTests() => Watcher = null;

    /// <summary>True once this device is known to have no company.</summary>
    internal static bool LeftWithoutCompany => _leftWithoutCompany;

    /// <summary>Raised when that state changes, so MainWindow can show its note.</summary>
    internal static event System.Action? NoCompanyNoteChanged;

    // ═════════════════════════════════════════════════════════════════════
    //  Called by MainWindow after a successful sign-in.
    // ═════════════════════════════════════════════════════════════════════

    internal static async Task RunAfterSignInAsync(App app, System.Func<Task> reloadAll)
    {
        try
        {
            SupabaseClient? supabase = app.Supabase;
            SyderioDatabase? db = app.Database;
            if (supabase is null || db is null || !supabase.IsSignedIn) return;
            _reloadAll = reloadAll;
            var store = new DatabaseJoinStore(db);
            var client = new CompanyJoinService(supabase, null);
            var notifier = JoinNotifyClient.ForApp();

            // ── The no-company flow ──────────────────────────────────────
            if (app.CurrentTenantId is null)
            {
                // Farm-only stays on its own path.
                if (app.IsFarmOnly || app.FarmMembership is not null) return;
                // Exchange returns the old value, so only the first caller sees 0. The pre-window
                // path shares this latch, so whichever of the two paths runs first is the only one
                // that runs the flow in this process.
                if (System.Threading.Interlocked.Exchange(ref _flowStarted, 1) == 1)
                {
                    return; // the flow has already run in this start
                }
                // This is read before the flow runs because the flow can take a long time.
                // AfterFlow needs to know whether a window already existed when the flow began. If
                // it did, a reload is not enough and the program restarts.
                bool shellAlreadyBuilt = app.ShellIsBuilt;
                var outcome = await RunNoCompanyFlowAsync(app, supabase, client,
                    notifier, store, shellAlreadyBuilt);

                // Switch on what the flow says happened (AfterFlow): restart, or a
                // reload and carry on.
                var step = AfterFlow(outcome, shellAlreadyBuilt, restartAfter: false);
                if (step == AfterFlowStep.Restart) return; // RunNoCompanyFlowAsync restarts the program

                // This runs only for the ReloadAndGoOn case: the company is ready and no shell was
                // built. Any other outcome skips the reload.
                if (outcome == NoCompanyOutcome.CompanyReady)
                {
                    // The reads ran before the user picked a company: read
                    // again now, against the chosen company.
                    await reloadAll();
                    Logger.Info("[CompanyJoin] The company reads ran again after joining or creating a company. "
                        + $"Company known: {app.CurrentTenantId.HasValue}");
                }
            }

            // The watcher and the owner work start only once a company is
            // known.
            if (app.CurrentTenantId.HasValue)
            {
                // This is reached both after a successful flow and when a company was already
                // known at sign-in.
                StartForCompany(app, supabase, client, notifier, store);
            }
        }
        catch (System.Exception ex)
        {
            Logger.Warn($"[CompanyJoin] Start-up step failed ({ex.GetType().Name}). The start goes on.");
        }
    }

    /// <summary>
    /// The pre-window path: called after a successful sign-in but BEFORE the
    /// window is built, so the very first build reads the chosen company's
    /// data.
    /// </summary>
    internal static async Task<NoCompanyOutcome> RunBeforeFirstRunAsync(
        App app, SupabaseClient supabase, SyderioDatabase db)
    {
        try
        {
            if (!supabase.IsSignedIn) return NoCompanyOutcome.Skipped;
            if (System.Threading.Interlocked.Exchange(ref _flowStarted, 1) == 1)
            {
                return NoCompanyOutcome.Skipped; // the flow has already run in this start
            }
            var store = new DatabaseJoinStore(db);
            var client = new CompanyJoinService(supabase, null);
            return await RunNoCompanyFlowAsync(app, supabase, client,
                JoinNotifyClient.ForApp(), store, restartAfter: false);
        }
        catch (System.Exception ex)
        {
            Logger.Warn($"[CompanyJoin] The company screens before the first run failed ({ex.GetType().Name}).");
            return NoCompanyOutcome.Skipped;
        }
    }

    /// <summary>
    /// Runs the no-company flow and records whether the device was left
    /// without a company. When a company became ready and
    /// <paramref name="restartAfter"/> is set, tells the user and restarts
    /// the program.
    /// </summary>
    private static async Task<NoCompanyOutcome> RunNoCompanyFlowAsync(
        App app, SupabaseClient supabase, ICompanyJoinClient client,
        IJoinNotifier notifier, IJoinLocalStore store, bool restartAfter)
    {
        var ui = new WpfCompanyJoinUi(app, supabase, client, notifier);
        var flow = new NoCompanyFlow(client, ui, notifier, store,
            suggestedName: () => SuggestedName(app));
        var outcome = await flow.RunAsync();
        Logger.Info($"[CompanyJoin] No-company flow ended: {outcome}.");
        // The no-company note follows the latest run. Any outcome other than LeftWithoutCompany
        // clears it.
        SetLeftWithoutCompany(outcome == NoCompanyOutcome.LeftWithoutCompany);

        // shellAlreadyBuilt is passed as false here, so this restart happens only when the caller
        // asked for it with restartAfter.
        if (AfterFlow(outcome, false, restartAfter) == AfterFlowStep.Restart)
        {
            System.Windows.MessageBox.Show(
                "You are in. SydeRio will now restart to connect your company.",
                "SydeRio",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            // RestartApp is a nullable hook. If it is unset, the message is still shown but
            // nothing restarts.
            Syderio.Modules.FloSync.Views.FloSyncViewHost.RestartApp?.Invoke();
        }
        return outcome;
    }

    /// <summary>
    /// What follows the no-company flow: nothing unless a company became
    /// ready; then a restart when a shell is already built or a restart was
    /// asked for, otherwise a reload and carry on.
    /// </summary>
    internal static AfterFlowStep AfterFlow(NoCompanyOutcome outcome, bool shellAlreadyBuilt, bool restartAfter)
    {
        if (outcome != NoCompanyOutcome.CompanyReady) return AfterFlowStep.Nothing;
        if (!(restartAfter || shellAlreadyBuilt)) return AfterFlowStep.ReloadAndGoOn;
        return AfterFlowStep.Restart;
    }

    /// <summary>
    /// The name suggested to the flow: the saved first and last name, or
    /// null when none is saved.
    /// </summary>
    private static string? SuggestedName(App app)
    {
        SyderioDatabase? db = app.Database;
        if (db is null) return null;
        string first = db.GetSetting("FirstName") ?? "";
        string last = db.GetSetting("Surname") ?? "";
        // With only a first name saved, the trailing space is trimmed off. With neither saved, the
        // empty result becomes null, so the flow gets no suggestion.
        string name = (first + " " + last).Trim();
        return name.Length == 0 ? null : name;
    }

    private static void SetLeftWithoutCompany(bool value)
    {
        // The event is raised only on a real change, so repeated runs with the same outcome do not
        // refresh MainWindow's note again.
        if (_leftWithoutCompany == value) return;
        _leftWithoutCompany = value;
        try { NoCompanyNoteChanged?.Invoke(); } catch { /* no listeners may throw here */ }
    }

    /// <summary>
    /// Runs the captured company reload again, when one was captured.
    /// </summary>
    internal static async Task ReloadCompanyAsync()
    {
        var run = _reloadAll;
        if (run != null) await run();
    }

    /// <summary>
    /// Opens the company-join screens again for a signed-in user. A company
    /// becoming ready restarts the program. Any outcome other than
    /// LeftWithoutCompany clears the no-company state.
    /// </summary>
    internal static async Task ReopenNoCompanyFlowAsync()
    {
        try
        {
            if (System.Windows.Application.Current is not App app) return;
            SupabaseClient? supabase = app.Supabase;
            SyderioDatabase? db = app.Database;
            if (supabase is null || db is null || !supabase.IsSignedIn) return;
            var store = new DatabaseJoinStore(db);
            var client = new CompanyJoinService(supabase, null);
            var outcome = await RunNoCompanyFlowAsync(app, supabase, client,
                JoinNotifyClient.ForApp(), store, restartAfter: true);
            if (outcome != NoCompanyOutcome.LeftWithoutCompany) SetLeftWithoutCompany(false);
        }
        catch (System.Exception ex)
        {
            Logger.Warn($"[CompanyJoin] Reopening the company screens failed ({ex.GetType().Name}).");
        }
    }

    /// <summary>
    /// The work that starts once a company is known: the join watcher, the
    /// logo cache and, for the owner, the membership check and first setup.
    /// </summary>
    private static void StartForCompany(App app, SupabaseClient supabase,
        ICompanyJoinClient client, IJoinNotifier notifier, IJoinLocalStore store)
    {
        // Only one watcher may exist per process: when one is already
        // running, it keeps watching.
        if (Watcher is null)
        {
            // The watcher starts before it is published. If another watcher was published in the
            // meantime, PublishWatcher returns false and this started watcher is never published.
            var watcher = new JoinRequestWatcher(client, store,
                companyName: () => app.CompanyName,
                balloon: (title, text) => app.Dispatcher.BeginInvoke(() =>
                    app.TrayIcon?.ShowBalloonTip(10000, title, text,
                        System.Windows.Forms.ToolTipIcon.Info)),
                () => supabase.IsSignedIn && app.CurrentTenantId.HasValue,
                null);
            watcher.Start();
            PublishWatcher(watcher);
        }

        // Refresh the cached company logo. No logo, or any failure, keeps the
        // default picture.
        if (app.CurrentTenantId is { } logoTenant)
        {
            // This call is not awaited. The logo refresh runs alongside start-up and its result is
            // not observed here.
            Syderio.Services.OwnerSetup.CompanyLogoCloud.RefreshCacheAsync(supabase, logoTenant);
        }

        // The two things a company's OWNER gets: the membership check and the
        // first-time set-up screens. Owner only
        // (CompanyJoinPolicy.OwnerWorkApplies).
        if (CompanyJoinPolicy.OwnerWorkApplies(app.IsTenantOwner, app.CurrentTenantId)
            && app.CurrentTenantId is { } ownerTenant)
        {
            // Both owner tasks are discarded. Each one catches and logs its own failures, so
            // nothing they throw reaches the start.
            _ = EnsureOwnerMembershipDailyAsync(client, store, ownerTenant);
            _ = ExistingOwnerSetupLaterAsync(app, supabase, client, notifier, store, ownerTenant);
        }
        // The Prilebex company: its owner never needs that work.
        else if (app.IsTenantOwner && TenantContext.IsPrilebexTenant(app.CurrentTenantId))
        {
            Logger.Info("[CompanyJoin] The Prilebex company: no owner membership repair and no first setup screen.");
        }
    }

    /// <summary>
    /// The per-tenant key for the membership check's one-ask-a-day stamp.
    /// </summary>
    internal static string EnsureOwnerDayKey(System.Guid tenantId) => "CompanyJoin.EnsureOwnerDay." + tenantId.ToString("N");

    /// <summary>
    /// The owner membership check, rationed to once a day. A successful call
    /// or a definite answer is stamped for today; a failed call is NOT
    /// stamped, so it is tried again at the next start. Failures are logged
    /// and do not stop anything.
    /// </summary>
    internal static async Task<bool> EnsureOwnerMembershipDailyAsync(
        ICompanyJoinClient client, IJoinLocalStore store, System.Guid tenantId, System.DateTime? now = null)
    {
        try
        {
            if (TenantContext.IsPrilebexTenant(tenantId)) return false;
            // The day stamp uses local time in a fixed culture, so the key's value compares the
            // same under any regional format. Passing now makes the day testable.
            string today = (now ?? System.DateTime.Now).ToString(
                "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            string key = EnsureOwnerDayKey(tenantId);
            if (!CompanyJoinPolicy.ShouldEnsureOwnerMembership(
                    isOwner: true, store.Get(key), today)) return false;
            var r = await client.EnsureMyOwnerMembershipAsync().ConfigureAwait(false);
            // A successful check is stamped, so a second start on the same day makes no call.
            if (r.Ok)
            {
                store.Set(key, today);
                Logger.Info("[CompanyJoin] Owner membership checked.");
                return true;
            }

            // A definite answer from the server is stamped too, so it is not
            // asked again today. A transport or sign-in problem stays
            // unstamped and gets another try the next time.
            if (JoinReason.IsDefiniteOwnerCheckAnswer(r.Reason))
            {
                store.Set(key, today);
                Logger.Info($"[CompanyJoin] Owner membership check was answered ({r.Reason}). "
                    + $"It is not asked again today.");
                return false;
            }

            // This covers a transport or sign-in failure. It is not stamped, so the next start
            // asks again even on the same day.
            Logger.Info($"[CompanyJoin] Owner membership check did not run ({r.Reason}).");
            return false;
        }
        catch (System.Exception ex)
        {
            Logger.Info($"[CompanyJoin] Owner membership check failed ({ex.GetType().Name}).");
            return false;
        }
    }

    private static async Task ExistingOwnerSetupLaterAsync(App app, SupabaseClient supabase,
        ICompanyJoinClient client, IJoinNotifier notifier, IJoinLocalStore store, System.Guid tenant)
    {
        try
        {
            // Ownership is checked again because this method runs detached from StartForCompany.
            if (!CompanyJoinPolicy.OwnerWorkApplies(app.IsTenantOwner, tenant)) return;

            // Once the first setup was seen, only the follow-up run applies.
            if (store.Get(NoCompanyFlow.OwnerSetupSeenKey(tenant)) == "1")
            {
                await ResumeOwnerSetupLaterAsync(app, supabase, client, notifier, store, tenant).ConfigureAwait(false);
                return;
            }
            // This wait keeps the setup screen away from the first window builds. Everything read
            // before it may be stale afterwards, so the check below reads the connection state
            // again.
            await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(15)).ConfigureAwait(false); // not against the start-up first builds

            // The connection may have changed during the wait above.
            bool later = supabase.IsSignedIn && app.CurrentTenantId == tenant && !app.IsFarmOnly;
            if (!later) return; // this connection is gone

            // null means no timesheet data was available, so the policy treats having projects as
            // unknown rather than as none.
            bool? hasProjects = app.TimesheetSync is { } sync
                ? sync.GetAllProjectsIncludingInactive().Count > 0
                : (bool?)null;
            var decision = await DecideExistingOwnerSetupAsync(
                client, new SupabaseMembersProbe(supabase), store, tenant, app.IsTenantOwner, hasProjects).ConfigureAwait(false);
            if (decision.Step is not FirstSetupStep.Show) return;

            // The local company name is preferred. The name reported by the invites call is the
            // fallback, then the generic text.
            string name = string.IsNullOrWhiteSpace(app.CompanyName) ? (decision.CompanyName ?? "your company") : app.CompanyName;
            var ui = new WpfCompanyJoinUi(app, supabase, client, notifier);
            await ui.RunOwnerFirstSetupAsync(new OwnerSetupRequest(tenant, name, PlanProduct.Unknown)).ConfigureAwait(false);
        }
        catch (System.Exception ex)
        {
            Logger.Info($"[CompanyJoin] Owner first setup check failed ({ex.GetType().Name}).");
        }
    }

    /// <summary>
    /// The first setup decision for an owner's existing company, with the
    /// company name the invites call reported.
    /// </summary>
    internal sealed record ExistingSetupDecision(FirstSetupStep Step, string? CompanyName);

    /// <summary>
    /// Decides whether the owner's existing company gets the first setup:
    /// reads the pending invites, the claimed join domains and the other
    /// members (a failed read is passed on as unknown) and lets
    /// CompanyJoinPolicy decide. Showing or marking the setup stamps it as
    /// seen.
    /// </summary>
    internal static async Task<ExistingSetupDecision> DecideExistingOwnerSetupAsync(
        ICompanyJoinClient client, ICompanyMembersProbe members, IJoinLocalStore store,
        System.Guid tenant, bool isOwner, bool? hasProjects = null)
    {
        bool isPrilebex = TenantContext.IsPrilebexTenant(tenant);
        string key = NoCompanyFlow.OwnerSetupSeenKey(tenant);
        bool seen = store.Get(key) == "1";

        // Check cheap first: an ordinary staff member's sign-in does none of
        // these reads.
        if (!isOwner || isPrilebex || seen)
            return new ExistingSetupDecision(FirstSetupStep.Wait, null);

        var invites = await client.ListTenantInvitesAsync().ConfigureAwait(false);
        var domain = await client.GetCompanyDomainAsync().ConfigureAwait(false);
        int? others = await members.CountOtherMembersAsync().ConfigureAwait(false);

        bool? hasInvites = invites.Ok ? invites.Invites.Count > 0 : (bool?)null;
        bool? hasDomains = domain.Ok ? domain.ClaimedDomains.Count > 0 : (bool?)null;
        // Each read that failed becomes null, not false, so the policy can tell "none" from
        // "unknown". With three failed reads all three inputs are null.
        bool? hasMembers = others is null ? (bool?)null : others.Value > 0;

        var step = CompanyJoinPolicy.DecideExistingOwnerSetup(
            isOwner, isPrilebex, seen, hasInvites, hasDomains, hasMembers, hasProjects);
        // The seen stamp is written before the screen is shown. A crash or a cancelled screen
        // after this point still counts as seen, and the first setup is not offered again for this
        // tenant.
        if (step is FirstSetupStep.Show or FirstSetupStep.MarkSeen) store.Set(key, "1");
        return new ExistingSetupDecision(step, invites.CompanyName);
    }

    /// <summary>
    /// The quiet follow-up run of the owner setup after the first setup was
    /// seen: unless the owner chose Later, offers the next step
    /// <see cref="DecideResume"/> picks.
    /// </summary>
    private static async Task ResumeOwnerSetupLaterAsync(
        App app, SupabaseClient supabase, ICompanyJoinClient client,
        IJoinNotifier notifier, IJoinLocalStore store, System.Guid tenant)
    {
        if (!app.IsTenantOwner || app.IsFarmOnly) return;
        var progress = new Syderio.Services.OwnerSetup.OwnerSetupProgress(store, tenant);
        // An owner who chose Later gets no quiet follow-up. Only RunOwnerSetupAgainAsync clears
        // that choice.
        if (progress.Later) return;
        await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(15)).ConfigureAwait(false); // not against the start-up first builds
        // The same check again after the wait, for the same reason: a sign-out or a company switch
        // during the delay cancels the follow-up run.
        if (!supabase.IsSignedIn || app.CurrentTenantId != tenant || app.IsFarmOnly) return;

        var plan = app.Product?.Plan ?? PlanProduct.Unknown;
        var next = DecideResume(plan, progress,
            dataFolderReady: app.TimesheetSync is not null,
            markOffered: out bool markOffered);
        if (next is null) return; // nothing to offer
        // The offer is recorded before the screen opens. The data-folder step is then never
        // offered a second time, even if this run is dismissed or fails.
        if (markOffered) progress.TimeStepsOffered = true; // the data-folder step is offered once

        string name = string.IsNullOrWhiteSpace(app.CompanyName) ? "your company" : app.CompanyName;
        var ui = new WpfCompanyJoinUi(app, supabase, client, notifier);
        await ui.RunOwnerSetupAsync(
            new OwnerSetupRequest(tenant, name, plan),
            continueFrom: next).ConfigureAwait(false);
    }

    /// <summary>
    /// What the quiet follow-up run offers, or null when it must not run at
    /// all. When the People step has been answered and the next step needs
    /// the data folder, that step is offered once only:
    /// <paramref name="markOffered"/> marks it. Otherwise the next step is
    /// offered only when some step of the plan is already done.
    /// </summary>
    internal static OwnerSetupStep? DecideResume(
        PlanProduct plan, Syderio.Services.OwnerSetup.OwnerSetupProgress progress,
        bool dataFolderReady, out bool markOffered)
    {
        markOffered = false;
        var next = Syderio.Services.OwnerSetup.OwnerSetupPlan.NextStep(plan, progress.StateOf, dataFolderReady).Step;
        if (next is not { } step) return null;

        // The once-only rule covers only steps that need the data folder, and only after the
        // People step is no longer pending. Any other next step instead needs some real step of
        // the plan to be done already.
        if (progress.StateOf(OwnerSetupStep.People) != StepState.Open
            && OwnerSetupPlan.NeedsDataFolder(step))
        {
            if (progress.TimeStepsOffered) return null; // offered once
            markOffered = true;
            return step;
        }
        // The Done marker is excluded from this check. A plan that is only "done" by that marker
        // does not count as started, so a fresh setup is not resumed quietly.
        bool someDone = Syderio.Services.OwnerSetup.OwnerSetupPlan.StepsFor(plan)
            .Any(s => s != Syderio.Services.OwnerSetup.OwnerSetupStep.Done
                   && progress.StateOf(s) == Syderio.Services.OwnerSetup.StepState.Done);
        return someDone ? step : null;
    }

    /// <summary>
    /// Runs the owner setup again from the Company screen, for the signed-in
    /// owner of the current company. Clears the setup's "Later" reminder
    /// first.
    /// </summary>
    internal static async Task RunOwnerSetupAgainAsync(Window? owner)
    {
        try
        {
            if (System.Windows.Application.Current is not App app) return;
            var supabase = app.Supabase;
            SyderioDatabase? db = app.Database;
            if (supabase is null || db is null || !supabase.IsSignedIn || !app.IsTenantOwner) return;
            if (app.CurrentTenantId is not { } tenant) return;

            // The user is looking at the set-up right now: the "Later"
            // reminder no longer applies.
            new OwnerSetupProgress(new DatabaseJoinStore(db), tenant).Later = false;
            string name = string.IsNullOrWhiteSpace(app.CompanyName) ? "your company" : app.CompanyName;
            var ui = new WpfCompanyJoinUi(app, supabase,
                new CompanyJoinService(supabase, null), JoinNotifyClient.ForApp());
            await ui.RunOwnerSetupAsync(
                new OwnerSetupRequest(tenant, name, app.Product?.Plan ?? PlanProduct.Unknown),
                continueFrom: OwnerSetupStep.Company,
                owner: owner);
        }
        catch (System.Exception ex)
        {
            Logger.Warn($"[CompanyJoin] Running the company setup again failed ({ex.GetType().Name}).");
        }
    }

    /// <summary>
    /// Opens the People window as a dialog, optionally on the join requests.
    /// </summary>
    internal static void OpenPeople(Window? owner, SupabaseClient supabase, bool onRequests)
    {
        try
        {
            if (System.Windows.Application.Current is not App app) return;
            var win = new Syderio.Modules.Personnel.Views.PeopleWindow(new CompanyJoinService(supabase, null),
                JoinNotifyClient.ForApp(), Watcher, app.CompanyName,
                app.IsTenantOwner, onRequests);
            if (owner != null) win.Owner = owner;
            win.ShowDialog();
        }
        catch (System.Exception ex)
        {
            Logger.Warn($"[CompanyJoin] Opening the People area failed ({ex.GetType().Name}).");
            System.Windows.MessageBox.Show("The People area could not be opened. Please try again.",
                "People", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
    }

    internal enum AfterFlowStep
    {
        Nothing,
        ReloadAndGoOn,
        Restart,
    }
}

/// <summary>
/// The membership probe: counts the other people with an active staff
/// record in the company. A read only; every failure gives null (unknown).
/// </summary>
internal sealed class SupabaseMembersProbe : ICompanyMembersProbe
{
    private static readonly System.TimeSpan CallTimeout = System.TimeSpan.FromSeconds(20);
    private readonly SupabaseClient _supabase;

    public SupabaseMembersProbe(SupabaseClient supabase)
    {
        // The probe needs a client. A null one is rejected here rather than on the first count.
        _supabase = supabase ?? throw new System.ArgumentNullException(nameof(supabase));
    }

    public async Task<int?> CountOtherMembersAsync()
    {
        try
        {
            string? me = _supabase.CurrentUser?.Id;
            if (!_supabase.IsSignedIn || string.IsNullOrWhiteSpace(me)) return null;
            // The token is refreshed first so that a stale session does not turn into a
            // non-success response that would count as unknown.
            await _supabase.EnsureFreshTokenAsync().ConfigureAwait(false);
            using var http = _supabase.CreateAuthenticatedHttp();
            http.Timeout = CallTimeout;
            using var resp = await http.GetAsync(
                "/rest/v1/staff?select=profile_id&profile_id=not.is.null&active=is.true&limit=50").ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                Logger.Info($"[CompanyJoin] The member count did not answer ({(int)resp.StatusCode}).");
                return null;
            }
            return CountOthers(await resp.Content.ReadAsStringAsync().ConfigureAwait(false), me);
        }
        catch (System.Exception ex)
        {
            Logger.Info($"[CompanyJoin] The member count failed ({ex.GetType().Name}).");
            return null;
        }
    }

    /// <summary>
    /// The count rule: DISTINCT profiles, never the signed-in person;
    /// several records of one person count once. null when the read did not
    /// give a usable answer, so a malformed row fails safe.
    /// </summary>
    internal static int? CountOthers(string? json, string? myUserId)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(json);
            // Anything but an array is unknown, not zero. A zero from a bad answer would read as
            // "no other members" and could wrongly offer the first setup.
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array) return null;
            var others = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (System.Text.Json.JsonElement row in doc.RootElement.EnumerateArray())
            {
                if (row.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
                if (row.TryGetProperty("profile_id", out System.Text.Json.JsonElement id)
                    && id.ValueKind == System.Text.Json.JsonValueKind.String
                    && (id.GetString() ?? "").Trim() is { Length: > 0 } pid
                    && !string.Equals(pid, (myUserId ?? "").Trim(), System.StringComparison.OrdinalIgnoreCase)) others.Add(pid);
            }
            return others.Count;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }
}
