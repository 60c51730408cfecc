using System;

namespace Syderio.Services.CompanyJoin;

/// <summary>The screen shown between "request sent" and the administrator's answer. Holds no client,
/// no identifiers beyond the one the request was saved under, and nothing persisted.</summary>
public sealed record WaitingScreen(Guid RequestId, string CompanyName, bool ByAdminEmail);

/// <summary>How the In-App left the waiting screen, and — once the answer is known — the signed-in
/// person's own state.</summary>
public sealed record WaitingAnswer(
    WaitingEnd End,
    WaitingEvaluation? Final = null);
