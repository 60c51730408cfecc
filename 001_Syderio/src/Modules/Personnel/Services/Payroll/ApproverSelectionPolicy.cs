/*
 * Value records for approver candidates and a chosen-approver decision carrying a warning.
 */
using System;

namespace Syderio.Modules.Personnel.Services.Payroll;

/// <summary>
/// Active defaults to true when omitted.
/// </summary>
public sealed record ApproverCandidate(Guid StaffId, string Name, string Email, bool IsOwner, bool HasSensitiveHr, bool Active = true);

public sealed record ApproverDecision(ApproverCandidate Approver, string Warning);
