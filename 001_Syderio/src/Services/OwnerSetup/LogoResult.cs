namespace Syderio.Services.OwnerSetup;

/// <summary>
/// An imported logo as PNG bytes, or the reason it could not be read.
/// </summary>
public sealed record LogoResult(byte[]? Png, string? Error);
