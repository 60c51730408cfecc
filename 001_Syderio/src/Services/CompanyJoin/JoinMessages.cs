namespace Syderio.Services.CompanyJoin
{
    /// <summary>
    /// Turns a reason word from the join functions (<see cref="JoinReason"/>) into the sentence a
    /// screen shows. The technical words read the same everywhere; the rest are worded for what
    /// the person was doing (<see cref="JoinContext"/>).
    /// </summary>
    public static class JoinMessages
    {
        public const string Technical =
            "SydeRio could not reach the company service. Check your connection and try again.";

        public static string Describe(string? reason, JoinContext context)
        {
            reason ??= JoinReason.Unexpected;
            if (JoinReason.IsTechnical(reason))
                return Technical;
            return reason switch
            {
                JoinReason.NotAllowed or JoinReason.NotOwner => context switch
                {
                    JoinContext.Invite => "Only the company's owner or a manager can invite people.",
                    JoinContext.Decision => "Only the company's owner or a manager can answer join requests.",
                    JoinContext.Domain => "Only the company's owner can change who may ask to join.",
                    _ => "Your account may not do this.",
                },
                JoinReason.BadRequest => "That request was not complete. Please try again.",
                JoinReason.TooManyEmails => "That is too many addresses at once. Send them in smaller groups.",
                JoinReason.EmailNotConfirmed => "Confirm your email address first: open the link we sent you, then try again.",
                JoinReason.AlreadyInCompany => "Your account is already part of a company.",
                JoinReason.CompanyNameMissing => "Please type the name of your company.",
                JoinReason.SignupBusy => "SydeRio is busy setting up accounts. Wait a minute and try again.",
                JoinReason.BadProduct => "This copy of SydeRio cannot create that kind of company.",
                JoinReason.InOtherCompany => "Your account belongs to another company. Ask its owner to remove you first.",
                JoinReason.NoProfile => "Your account is not set up yet. Sign out and sign in again.",
                JoinReason.TenantNotActive => "That company is not active on SydeRio at the moment.",
                JoinReason.NoInvite => "There is no open invitation for your email address.",
                JoinReason.NoCompany or JoinReason.NoCompanyForDomain =>
                    "No company on SydeRio uses your email domain. Ask your company's admin, or create your own company.",
                JoinReason.RecentlyDeclined => "Your last request was declined. Wait a day before asking again.",
                JoinReason.DailyLimit => "You have sent enough requests for today. Try again tomorrow.",
                JoinReason.InvalidEmail or JoinReason.BadEmail => "That does not look like an email address.",
                JoinReason.OwnEmail => "That is your own email address. Type the address of your company's admin.",
                JoinReason.NotPending => "That request has already been answered.",
                JoinReason.NotFound => context == JoinContext.Invite
                    ? "That invitation no longer exists."
                    : "That request no longer exists.",
                JoinReason.PublicDomain => "A public email domain cannot be used for a company.",
                JoinReason.DomainTaken => "That email domain is already used by another company.",
                JoinReason.TooManyDomains => "Your company has claimed as many email domains as it can.",
                JoinReason.NoOwner or JoinReason.OwnerProfileNotInCompany =>
                    "The company's owner could not be confirmed.",
                _ => Technical,
            };
        }
    }
}
