namespace Syderio.Services.DesktopUpdate;

/// <summary>
/// A certificate a downloaded desktop package may be signed with, named by its thumbprint and the
/// SHA-256 hash of the certificate.
/// </summary>
public sealed record PinnedSigner(string Thumbprint, string CertificateSha256);
