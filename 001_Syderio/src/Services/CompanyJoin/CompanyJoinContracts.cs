/*
 * Declares the contracts for joining or creating a company. These cover the choices and outcomes
 * of the no-company screen; the claim, waiting and first-setup steps; the string codes for join
 * routes and statuses; and the seams for cloud calls, screens, member counts, local storage and
 * notifications. The join flow sends server work through ICompanyJoinClient and puts every
 * question to a person through ICompanyJoinUi.
 */
using Supabase.Gotrue;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Supabase;
using Syderio.Modules.TimeTracker.Services;

namespace Syderio.Services.CompanyJoin
{
    /// <summary>
    /// Five answers from the no-company screen. Close is distinct from SignOut, and
    /// NoCompanyOutcome gives sign-out its own result.
    /// </summary>
    public enum NoCompanyChoice { AskToJoin, SendToAdmin, CreateOwn, SignOut, Close }
    /// <summary>
    /// Skipped is zero, so it is the default when no outcome has been set.
    /// </summary>
    public enum NoCompanyOutcome { Skipped, CompanyReady, LeftWithoutCompany, SignedOut }

    /// <summary>The screen inside the card.</summary>
    public enum NoCompanyScreenState { JoinPrompt, AskAdmin, Stuck, ConfirmEmail }

    /// <summary>
    /// Six results of a claim step, from Joined to Continue.
    /// </summary>
    public enum ClaimStep { Joined, CompanyAlready, Stuck, ConfirmEmail, Skip, Continue }

    /// <summary>
    /// Unlike JoinStatus, this enum has an Unknown member alongside one member for each of the five
    /// status codes.
    /// </summary>
    public enum WaitingState { Pending, Accepted, Declined, Expired, Cancelled, Unknown }
    /// <summary>
    /// Why a wait ended: the state changed, cancellation was requested, or the screen closed.
    /// </summary>
    public enum WaitingEnd { StateChanged, CancelRequested, Closed }

    /// <summary>
    /// Show, Wait and MarkSeen name the next move in the first-setup flow.
    /// </summary>
    public enum FirstSetupStep { Show, Wait, MarkSeen }

    /// <summary>
    /// Each sign-up failure reason gets its own member. Created is zero and so is the default.
    /// </summary>
    public enum SignUpOutcome { Created, AlreadyUsed, WeakPassword, BadEmail, TooManyEmails, Failed }

    /// <summary>How a join request was routed.</summary>
    public static class JoinRoute
    {
        /// <summary>
        /// These constants are compared as exact strings, so a route read back in a different case
        /// or spelling would not equal them.
        /// </summary>
        public const string Domain = "domain";
        public const string AdminEmail = "admin_email";
    }

    /// <summary>The stored states of a join request.</summary>
    public static class JoinStatus
    {
        /// <summary>
        /// The string == comparison is ordinal and case-sensitive, so "Pending" would not match
        /// Pending here.
        /// </summary>
        public const string Pending = "pending";
        public const string Accepted = "accepted";
        public const string Declined = "declined";
        public const string Cancelled = "cancelled";
        public const string Expired = "expired";
    }

    /// <summary>The cloud calls behind joining or creating a company.</summary>
    public interface ICompanyJoinClient
    {
        /// <summary>
        /// inviteId is optional and defaults to null; the implementation decides what a null means.
        /// </summary>
        Task<ClaimInvitesResult> ClaimMyInvitesAsync(Guid? inviteId = null);
        Task<IReadOnlyList<MyInvite>> ListMyInvitesAsync();
        Task<DomainCompanyResult> FindCompanyForMyDomainAsync();
        Task<JoinRequestSent> RequestJoinByDomainAsync();
        /// <summary>
        /// The two request methods line up by name with JoinRoute's domain and admin_email codes.
        /// </summary>
        Task<JoinRequestSent> RequestJoinByAdminEmailAsync(string adminEmail);
        Task<MyJoinRequestsResult> ListMyJoinRequestsAsync();
        /// <summary>
        /// requestId defaults to null, like inviteId above, so callers can leave it out.
        /// </summary>
        Task<SimpleResult> CancelMyJoinRequestAsync(Guid? requestId = null);
        Task<CreateCompanyResult> CreateCompanyAsync(string companyName, string fullName);
        Task<SimpleResult> EnsureMyOwnerMembershipAsync();
        Task<ManagerResult> AmICompanyManagerAsync();
        Task<CreateInvitesResult> CreateInvitesAsync(IReadOnlyList<string> emails);
        Task<SimpleResult> RevokeInviteAsync(Guid inviteId);
        Task<TenantInvitesResult> ListTenantInvitesAsync();
        Task<ClaimDomainResult> ClaimMyDomainAsync();
        Task<SimpleResult> ReleaseMyDomainAsync();
        Task<CompanyDomainInfo> GetCompanyDomainAsync();
        Task<TenantJoinRequestsResult> ListTenantJoinRequestsAsync();
        /// <summary>
        /// A single call both accepts and declines; the accept flag chooses which.
        /// </summary>
        Task<DecideResult> DecideJoinRequestAsync(Guid requestId, bool accept);
    }

    /// <summary>
    /// The screens the join flow asks its questions through, so the shell and the module
    /// answer the same way.
    /// </summary>
    public interface ICompanyJoinUi
    {
        Task<NoCompanyAnswer> ShowNoCompanyAsync(NoCompanyScreen screen);
        /// <summary>
        /// The screen receives a check delegate rather than a result, so it can call the delegate
        /// again to re-evaluate while it is open.
        /// </summary>
        Task<WaitingAnswer> ShowWaitingAsync(WaitingScreen screen, Func<Task<WaitingEvaluation>> check);
        Task<NewCompanyAnswer> AskNewCompanyAsync(NewCompanyScreen screen);
        Task ShowNoticeAsync(string title, string message);
        /// <summary>
        /// Returns a bool, so the flow can tell whether sign-out went ahead.
        /// </summary>
        Task<bool> SignOutAsync();
        Task RunOwnerFirstSetupAsync(OwnerSetupRequest request);
    }

    internal interface ICompanyMembersProbe
    {
        /// <summary>
        /// The count is nullable, which lets an implementation return null when it cannot count,
        /// separately from a real zero.
        /// </summary>
        Task<int?> CountOtherMembersAsync();
    }

    public interface IJoinLocalStore
    {
        /// <summary>
        /// A plain string key-value store; what Get returns for a missing key is left to the
        /// implementation.
        /// </summary>
        string Get(string key);
        void Set(string key, string value);
    }

    public interface IJoinNotifier
    {
        /// <summary>
        /// Both calls return a bool the caller can check; NotifyInvitesAsync covers several invites
        /// in one call.
        /// </summary>
        Task<bool> NotifyJoinRequestAsync(Guid requestId);
        Task<bool> NotifyInvitesAsync(IReadOnlyList<Guid> inviteIds);
    }
}
