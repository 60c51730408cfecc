using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Syderio.Services.DesktopUpdate;

namespace Syderio.Services;

/// <summary>
/// The Authenticode check on an installer fetched online, before it is started. The same gates as
/// the desktop updater: Windows must accept the signature and the signer must be one of the pinned
/// release certificates.
/// </summary>
public static class InstallerSignature
{
    /// <summary>
    /// A farm-only computer, and any installer from the website, must carry the signature; the
    /// bucket is read with the signed-in session and its manifest hash guards the launch.
    /// </summary>
    public static bool RequiredFor(bool farmOnly, UpdateSource from) =>
        farmOnly || from == UpdateSource.Website;

    public static InstallerSignatureResult Check(string path) =>
        Check(path, InstallerVerifier.GetWinVerifyTrustStatus);

    internal static InstallerSignatureResult Check(string path, Func<string, int> trustProbe)
    {
        if (!File.Exists(path)) return InstallerSignatureResult.Missing;
        int status;
        try { status = trustProbe(path); }
        catch { return InstallerSignatureResult.Unreadable; }
        if (unchecked((uint)status) == 0x800B0100) return InstallerSignatureResult.Unsigned;
        if (!InstallerVerifier.TrustStatusAcceptable(status)) return InstallerSignatureResult.BadSignature;
        try
        {
            using var leaf = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            string sha256 = Convert.ToHexString(SHA256.HashData(leaf.RawData));
            return InstallerVerifier.SignerIsPinned(leaf.Thumbprint, sha256, AppConstants.UpdatePinnedSigners)
                ? InstallerSignatureResult.Trusted
                : InstallerSignatureResult.WrongSigner;
        }
        catch (Exception ex) when (ex is CryptographicException or InvalidOperationException or IOException)
        {
            return InstallerSignatureResult.Unreadable;
        }
    }

    public static string Describe(InstallerSignatureResult result) => result switch
    {
        InstallerSignatureResult.Trusted => "the installer is signed by Syderio",
        InstallerSignatureResult.Missing => "the installer is not there",
        InstallerSignatureResult.Unsigned => "the installer is not signed",
        InstallerSignatureResult.BadSignature => "Windows rejected the installer signature",
        InstallerSignatureResult.WrongSigner => "the installer is not signed by a Syderio release certificate",
        _ => "the installer signature could not be read",
    };
}
