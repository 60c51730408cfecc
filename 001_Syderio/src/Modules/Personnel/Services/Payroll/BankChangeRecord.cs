/*
 * Immutable value record pairing a staff identity and name with a UTC approval timestamp.
 */
using System;

namespace Syderio.Modules.Personnel.Services.Payroll;

public sealed record BankChangeRecord(Guid StaffId, string Name, DateTime ApprovedAtUtc);
