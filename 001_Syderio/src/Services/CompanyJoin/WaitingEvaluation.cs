namespace Syderio.Services.CompanyJoin;

/// <summary>
/// Решение экрана partner_company_join_waiting (§9.2).
/// </summary>
public sealed record WaitingEvaluation(WaitingState State, string? CompanyName);
