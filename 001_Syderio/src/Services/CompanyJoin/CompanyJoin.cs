/*
 * Immutable records that carry the results of company-join operations, each pairing an outcome
 * flag with an optional reason and optional details such as tenant, company or inviter name.
 */
using System;
using System.Collections.Generic;

namespace Syderio.Services.CompanyJoin
{
    /// <summary>
    /// Trailing members default to null, so a failed claim needs only Joined and Reason.
    /// </summary>
    public sealed record ClaimInvitesResult(bool Joined, string? Reason, Guid? TenantId = null,
                                            string? CompanyName = null, string? InvitedByName = null);

    public sealed record MyInvite(Guid InviteId, string CompanyName,
                                  string? InvitedByName, DateTimeOffset? ExpiresAt);

    public sealed record DomainCompanyResult(bool Found, string? CompanyName, string? Reason = null);

    /// <summary>
    /// Already defaults to false; RequestId and CompanyName default to null.
    /// </summary>
    public sealed record JoinRequestSent(bool Ok, string? Reason, Guid? RequestId = null,
                                         string? CompanyName = null, bool Already = false);

    public sealed record MyJoinRequest(Guid Id, string Route, string Status,
                                       DateTimeOffset? CreatedAt, DateTimeOffset? ExpiresAt,
                                       DateTimeOffset? DecidedAt, string? AdminEmail,
                                       string? CompanyName);

    /// <summary>
    /// Requests has no default, so every construction supplies it, even when Ok is false.
    /// </summary>
    public sealed record MyJoinRequestsResult(bool Ok, string? Reason, IReadOnlyList<MyJoinRequest> Requests);
}
