namespace Syderio.Services.CompanyJoin;

/// <summary>
/// Решение экрана partner_company_join_waiting.
/// </summary>
public sealed record WaitingEvaluation(WaitingState State, string? CompanyName);
