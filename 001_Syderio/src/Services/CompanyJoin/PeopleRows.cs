using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Syderio.Services.CompanyJoin
{
    /// <summary>One invitation as the People page shows it.</summary>
    public sealed record InviteRow(Guid Id, string Email, string StateText, string InvitedBy, string ExpiresText, bool CanRevoke);

    /// <summary>One join request as the People page shows it.</summary>
    public sealed record RequestRow(Guid Id, string Name, string Email, string HowText, string DateText, string StatusText, bool IsPending);

    /// <summary>
    /// Turns the records the owner's account can already READ into the lines the People
    /// page draws. Pure so the order, the words, and what can be withdrawn are proved
    /// without a database.
    /// </summary>
    public static class PeopleRows
    {
        /// <summary>
        /// Invitations in the order given. Words are the ones in <see cref="JoinText"/>.
        /// </summary>
        public static IReadOnlyList<InviteRow> Invites(TenantInvitesResult result)
        {
            var rows = new List<InviteRow>();
            foreach (TenantInvite invite in result.Invites)
            {
                // Only pending invitations can be withdrawn, and only they show an expiry date.
                bool canRevoke = string.Equals(invite.State, "pending", StringComparison.OrdinalIgnoreCase);
                rows.Add(new InviteRow(
                    invite.Id,
                    invite.Email,
                    JoinText.StateLabel(invite.State.ToLowerInvariant()),
                    string.IsNullOrWhiteSpace(invite.InvitedByName) ? "" : invite.InvitedByName,
                    canRevoke ? Date(invite.ExpiresAt) : "",
                    canRevoke));
            }
            return rows;
        }

        /// <summary>Waiting requests first in the order asked, then the decided ones, newest first.</summary>
        public static IReadOnlyList<RequestRow> Requests(TenantJoinRequestsResult result)
        {
            IOrderedEnumerable<TenantJoinRequest> pending = result.Requests
                .Where(r => IsPending(r))
                .OrderBy(r => r.CreatedAt ?? DateTimeOffset.MaxValue);
            IOrderedEnumerable<TenantJoinRequest> decided = result.Requests
                .Where(r => !IsPending(r))
                .OrderByDescending(r => r.DecidedAt ?? r.CreatedAt ?? DateTimeOffset.MinValue);
            return pending.Concat(decided).Select(r => new RequestRow(
                    r.Id,
                    string.IsNullOrWhiteSpace(r.RequesterName) ? r.RequesterEmail : r.RequesterName,
                    r.RequesterEmail,
                    JoinText.RouteLabel(r.Route),
                    Date(r.CreatedAt),
                    JoinText.StateLabel(r.Status.ToLowerInvariant()),
                    IsPending(r)))
                .ToList();
        }

        /// <summary>
        /// Shown in the viewer's local time and culture, for example "3 Mar 2025"; a missing date
        /// shows as empty.
        /// </summary>
        private static string Date(DateTimeOffset? when) => when is { } d ? d.ToLocalTime().ToString("d MMM yyyy", CultureInfo.CurrentCulture) : "";

        internal static bool IsPending(TenantJoinRequest r) => string.Equals(r.Status, "pending", StringComparison.OrdinalIgnoreCase);
    }
}
