using System.Collections.Generic;

namespace Syderio.Services.CompanyJoin
{
    /// <summary>
    /// The reason texts the server functions can send with HTTP 200, in their exact spelling: no capitals, no
    /// punctuation. Naming them here keeps the desktop aligned with the text agreed for support.
    /// </summary>
    public static class JoinReason
    {
        public const string NotSignedIn = "not_signed_in";
        public const string NotAllowed = "not_allowed";
        public const string NotOwner = "not_owner";
        public const string BadRequest = "bad_request";
        public const string TooManyEmails = "too_many_emails";
        public const string EmailNotConfirmed = "email_not_confirmed";
        public const string AlreadyInCompany = "already_in_company";
        public const string CompanyNameMissing = "company_name_missing";
        public const string SignupBusy = "signup_busy";
        public const string BadProduct = "bad_product";
        public const string InOtherCompany = "in_other_company";
        public const string NoProfile = "no_profile";
        public const string TenantNotActive = "tenant_not_active";
        public const string NoInvite = "no_invite";
        public const string NoCompany = "no_company";
        public const string NoCompanyForDomain = "no_company_for_domain";
        public const string RecentlyDeclined = "recently_declined";
        public const string DailyLimit = "daily_limit";
        public const string InvalidEmail = "invalid_email";
        public const string OwnEmail = "own_email";
        public const string NotPending = "not_pending";
        public const string NotFound = "not_found";
        public const string BadEmail = "bad_email";
        public const string PublicDomain = "public_domain";
        public const string DomainTaken = "domain_taken";
        public const string TooManyDomains = "too_many_domains";
        public const string NoOwner = "no_owner";
        public const string OwnerProfileNotInCompany = "owner_profile_not_in_company";
        /// <summary>
        /// The last three are set on the desktop side rather than sent by the server, and they
        /// belong to the technical group below.
        /// </summary>
        public const string Network = "network";
        public const string NotAvailable = "not_available";
        public const string Unexpected = "unexpected";

        /// <summary>Every answer including the local ones, for tests and support texts.</summary>
        public static readonly IReadOnlyList<string> All = new[]
        {
            NotSignedIn, NotAllowed, NotOwner, BadRequest, TooManyEmails, EmailNotConfirmed, AlreadyInCompany,
            CompanyNameMissing, SignupBusy, InOtherCompany, NoProfile, TenantNotActive, NoInvite, NoCompany,
            NoCompanyForDomain, RecentlyDeclined, DailyLimit, InvalidEmail, OwnEmail, NotPending, NotFound,
            BadEmail, PublicDomain, DomainTaken, TooManyDomains,
            BadProduct,
            NoOwner, OwnerProfileNotInCompany,
            Network, NotAvailable, Unexpected
        };

        /// <summary>
        /// Technical moments speak as their own text, the same on every screen: for them "check your connection
        /// and try again" is the true advice and none of the usual wording about waiting, sharing the name or the
        /// administrator. NotSignedIn is among them: she is signed in, but the server did not recognise it, so a
        /// fault is behind that, not her own wording.
        /// </summary>
        public static bool IsTechnical(string reason) =>
            reason == Network || reason == NotAvailable || reason == Unexpected || reason == NotSignedIn;

        /// <summary>
        /// The owner check says a definite "no" only when one of its two answers comes back; anything else means
        /// the question was not really answered.
        /// </summary>
        public static bool IsDefiniteOwnerCheckAnswer(string reason) =>
            reason == NoOwner || reason == OwnerProfileNotInCompany;
    }
}
