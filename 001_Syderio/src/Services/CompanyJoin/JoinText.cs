using System;
using System.Globalization;

namespace Syderio.Services.CompanyJoin
{
    /// <summary>
    /// The words of the join screens, the People page, the banner and the balloon, in one place
    /// so every surface says the same thing. Pure: a name in, a sentence out.
    /// </summary>
    public static class JoinText
    {
        /// <summary>A blank company name reads as "your company".</summary>
        private static string Company(string? company) =>
            string.IsNullOrWhiteSpace(company) ? "your company" : company.Trim();

        /// <summary>"Ann (ann@firm.com)", or just the address when there is no name.</summary>
        private static string Person(string? name, string? email) =>
            string.IsNullOrWhiteSpace(name) || string.Equals(name, email, StringComparison.OrdinalIgnoreCase)
                ? (email ?? "")
                : $"{name} ({email})";

        public static string CreateAccountTitleFor(ProductFace face) =>
            $"Create your {ProductPlanPolicy.ProductName(face)} account";

        public static string JoinTitle(string company) => $"Join {Company(company)}?";

        public static string JoinBody(string company) =>
            $"Your email address belongs to {Company(company)}, which already uses SydeRio. " +
            "Ask to join and an admin there will let you in.";

        public static string JoinedNotice(string? company, string? invitedBy) =>
            string.IsNullOrWhiteSpace(invitedBy)
                ? $"You are now part of {Company(company)}."
                : $"You are now part of {Company(company)}. {invitedBy.Trim()} invited you.";

        public static string WaitingTitle(string company) =>
            $"Waiting for {Company(company)}";

        public static string WaitingBodyDomain(string company) =>
            $"Request sent. An admin at {Company(company)} will see it. " +
            "We will carry on as soon as they accept you.";

        /// <summary>The waiting screen's status line, for example "Last checked at 14:05".</summary>
        public static string CheckedAt(DateTime when) =>
            "Last checked at " + when.ToString("HH:mm", CultureInfo.InvariantCulture);

        public static string SetupTitle(string company) => $"{Company(company)} is ready";

        public static string DomainOption(string domain, string company) =>
            $"Let anyone with an @{domain} address ask to join {Company(company)}.";

        public static string DomainSwitched(string domain, bool on) =>
            on
                ? $"People with an @{domain} address can ask to join."
                : $"People with an @{domain} address cannot ask to join yet.";

        public static string DomainTakenLine(string domain) =>
            $"@{domain} is already used by another company on SydeRio.";

        public static string RevokeQuestion(string email) =>
            $"Withdraw the invitation to {email}?";

        public static string AcceptQuestion(string name, string email, string company) =>
            $"Let {Person(name, email)} join {Company(company)}?";

        public static string DeclineQuestion(string name, string email) =>
            $"Decline the request from {Person(name, email)}?";

        /// <summary>The banner over the shell: how many requests wait.</summary>
        public static string BannerText(int pending, string? company) =>
            pending == 1
                ? $"1 person is asking to join {Company(company)}."
                : $"{pending} people are asking to join {Company(company)}.";

        /// <summary>The tray balloon for requests seen for the first time.</summary>
        public static string BalloonText(int newRequests, string? company) =>
            newRequests == 1
                ? $"Someone new is asking to join {Company(company)}. Open People to answer."
                : $"{newRequests} new people are asking to join {Company(company)}. Open People to answer.";

        /// <summary>How a join request came in.</summary>
        public static string RouteLabel(string route) => route switch
        {
            JoinRoute.Domain => "Company email",
            JoinRoute.AdminEmail => "Asked you by email",
            _ => route ?? "",
        };

        /// <summary>The state of an invitation or request, given in lower case.</summary>
        public static string StateLabel(string state) => state switch
        {
            JoinStatus.Pending => "Waiting",
            JoinStatus.Accepted => "Joined",
            JoinStatus.Declined => "Declined",
            JoinStatus.Cancelled => "Cancelled",
            JoinStatus.Expired => "Expired",
            "revoked" => "Withdrawn",
            _ => state ?? "",
        };
    }
}
