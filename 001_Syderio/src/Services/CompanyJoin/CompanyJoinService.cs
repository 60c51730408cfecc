/*
 * Declares immutable positional records that carry company-creation, invite and manager-check
 * outcomes, most pairing an Ok flag with an optional Reason string.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using Supabase;

namespace Syderio.Services.CompanyJoin
{
    /// <summary>
    /// TenantId, CompanyId and Created default to null and false, so a failed result can be built
    /// from Ok and Reason alone.
    /// </summary>
    public sealed record CreateCompanyResult(bool Ok, string? Reason, Guid? TenantId = null, Guid? CompanyId = null, bool Created = false);
    public sealed record SimpleResult(bool Ok, string? Reason);
    public sealed record ManagerResult(bool Known, bool IsManager);
    public sealed record InviteOutcome(string? Email, string Result, Guid? InviteId);
    public sealed record CreateInvitesResult(bool Ok, string? Reason, IReadOnlyList<InviteOutcome> Results);
    /// <summary>
    /// Every field except Id is nullable.
    /// </summary>
    public sealed record TenantInvite(Guid Id, string? Email, string? State, DateTimeOffset? CreatedAt, DateTimeOffset? ExpiresAt, string? InvitedByName);
    public sealed record TenantInvitesResult(bool Ok, string? Reason, string? CompanyName, string? InviterName, IReadOnlyList<TenantInvite> Invites);
}
