namespace Syderio.Services;

/// <summary>
/// A read sign-in name and whether it is a South African mobile number (canonical
/// <c>+27XXXXXXXXX</c>) rather than an email.
/// </summary>
public readonly record struct SignInName(string Value, bool IsPhone);
