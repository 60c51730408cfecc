namespace Syderio.Services.CompanyJoin;

/// <summary>The screen for an account that is not part of any company. Immutable.</summary>
public sealed record NoCompanyScreen(
    NoCompanyScreenState State,
    string? CompanyName,
    string? PrefilledEmail,
    string? Info,
    string? Error);

/// <summary>The user's answer, either picking the named company or naming an administrator's email.</summary>
public sealed record NoCompanyAnswer(NoCompanyChoice Choice, string? AdminEmail = null);
