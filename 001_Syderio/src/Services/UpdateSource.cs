/*
 * Declares where updates are fetched from, how reading the manifest went, and the result of
 * checking an installer's signature.
 */
namespace Syderio.Services
{
    /// <summary>Where an update is fetched from.</summary>
    public enum UpdateSource { Folder, Bucket, Website }

    public enum ManifestReadOutcome { Read, NotAvailable, Unreachable, Invalid }

    public enum InstallerSignatureResult { Trusted, Missing, Unsigned, BadSignature, WrongSigner, Unreadable }
}
