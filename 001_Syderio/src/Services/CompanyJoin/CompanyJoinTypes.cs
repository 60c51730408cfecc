using System;
using System.Collections.Generic;

namespace Syderio.Services.CompanyJoin;

/// <summary>
/// Результат claim_company_domain RPC (шаг 1-2 router'а).
/// </summary>
public sealed record ClaimDomainResult(
    bool Ok,
    string? Reason,
    string? Domain = null,
    bool Already = false);

/// <summary>
/// Информация о компании для шага 6 (owner, public flag).
/// </summary>
public sealed record CompanyDomainInfo(
    bool Ok,
    string? Reason,
    string? OwnerDomain,
    bool IsPublic,
    IReadOnlyList<string> ClaimedDomains);

/// <summary>
/// Строка tenant_join_requests.
/// </summary>
public sealed record TenantJoinRequest(
    Guid Id,
    string RequesterName,
    string RequesterEmail,
    string Route,
    string Status,
    DateTimeOffset? CreatedAt,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset? DecidedAt);

/// <summary>
/// Result of listing join requests: Ok and Reason report the call outcome, and Requests carries the
/// TenantJoinRequest rows returned with it.
/// </summary>
public sealed record TenantJoinRequestsResult(
    bool Ok,
    string? Reason,
    IReadOnlyList<TenantJoinRequest> Requests);

/// <summary>
/// Outcome of deciding on a join request; Status is a plain string, matching the string-typed
/// Status of TenantJoinRequest.
/// </summary>
public sealed record DecideResult(bool Ok, string? Reason, string? Status = null);
