using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Syderio.Services.DesktopUpdate;

/// <summary>
/// The outcome of running a desktop update installer through the acceptance gates.
/// </summary>
public sealed record InstallerVerdict(
    bool Accepted,
    InstallerRejection Rejection,
    string Detail,
    Version? Version,
    string? SignerThumbprint)
{
    public static InstallerVerdict Reject(
        InstallerRejection why,
        string detail,
        Version? version = null,
        string? signer = null) =>
        new(false, why, detail, version, signer);
}

/// <summary>
/// Decides whether a downloaded Syderio desktop installer may be opened, and hands back the
/// reasons it is given to tell the user about when it will not.
///
/// The gates, in order, are size first — so a runaway file is refused before anything tries to load
/// it — then the Windows trust chain, then the signing certificate against the pin list, and last
/// the version, which must be legible and strictly newer than what is installed.
/// </summary>
public static class InstallerVerifier
{
    /// <summary>The smallest acceptable installer. Anything smaller is truncated or not an installer at all.</summary>
    public const long MinimumBytes = 1000000L;

    /// <summary>The largest acceptable installer. Beyond this it is assumed to be a runaway or hostile file.</summary>
    public const long MaximumBytes = 500000000L;

    /// <summary>The untrusted-root status a signature self-chained to its own key returns, which is still a usable signature.</summary>
    public const uint CertUntrustedRoot = 0x800B0109;

    const int TrustSuccess = 0;
    const uint WtdUiNone = 2;
    const uint WtdRevokeNone = 0;
    const uint WtdChoiceFile = 1;
    const uint WtdStateActionIgnore = 0;
    const uint WtdRevocationCheckNone = 0x00000010;
    const uint WtdCacheOnlyUrlRetrieval = 0x00001000;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WintrustData
    {
        /// <summary>
        /// Fields must stay in this order and width; the native side reads the structure by layout,
        /// and StructSize tells it which fields are present.
        /// </summary>
        public uint StructSize;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr File;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WintrustFileInfo
    {
        public uint StructSize;
        public IntPtr FilePath;
        public IntPtr FileHandle;
        public IntPtr KnownSubject;
    }

    static readonly Guid WintrustActionGenericVerifyV2 =
        new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    static extern int WinVerifyTrust(IntPtr windowHandle, [In] ref Guid actionId, ref WintrustData trustData);

    /// <summary>Whether the file's length is inside the bounds the gate accepts.</summary>
    public static bool SizeInBounds(long length) =>
        length >= MinimumBytes && !(length > MaximumBytes);

    /// <summary>
    /// Whether a WinVerifyTrust status is one the gate tolerates: a clean verification, or a
    /// signature whose root is not installed rather than one that does not match.
    /// </summary>
    public static bool TrustStatusAcceptable(int winVerifyTrustStatus) =>
        winVerifyTrustStatus == TrustSuccess ||
        winVerifyTrustStatus == unchecked((int)CertUntrustedRoot);

    /// <summary>
    /// Whether a signer is one of the pinned certificates. Comparison ignores case and the spaces or
    /// dashes thumbprints are routinely formatted with, so a value copied from a chart matches the
    /// bytes read from the file.
    /// </summary>
    public static bool SignerIsPinned(
        string? thumbprint,
        string? certificateSha256,
        IReadOnlyList<PinnedSigner> pins)
    {
        // Both identifiers are normalised the same way as the pins, so a value written with
        // spaces, dashes or lower case still compares byte for byte under ordinal equality.
        var actual = Normalise(thumbprint);
        var actualSha = Normalise(certificateSha256);
        // An empty thumbprint or hash never matches, even against a pin whose own value normalises
        // to empty.
        if (actual.Length == 0 || actualSha.Length == 0) return false;

        foreach (var pin in pins)
        {
            // A pin counts only when thumbprint and certificate hash both match the same entry;
            // matching one field on one pin and the other on another is refused.
            if (string.Equals(actual, Normalise(pin.Thumbprint), StringComparison.Ordinal) &&
                string.Equals(actualSha, Normalise(pin.CertificateSha256), StringComparison.Ordinal))
                return true;
        }
        // An empty pin list therefore rejects every signer.
        return false;
    }

    /// <summary>
    /// Whether the candidate version is strictly newer than what is installed. Equal does not count:
    /// re-running the installed build is not an update, and saying it is would be how a downgrade
    /// gets smuggled in as one.
    /// </summary>
    public static bool IsStrictlyNewer(string? candidateVersion, string? installedVersion)
    {
        return UpdateVersionPolicy.TryParseNormalizedVersion(candidateVersion, out var candidate) &&
               UpdateVersionPolicy.TryParseNormalizedVersion(installedVersion, out var installed) &&
               candidate > installed;
    }

    /// <summary>The product version read out of the file.</summary>
    public static string? ReadProductVersion(string path)
    {
        try
        {
            // Any failure reading version resources, including a missing file, becomes null and is
            // then treated as an unreadable version.
            return FileVersionInfo.GetVersionInfo(path).ProductVersion;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Runs the full gate set against a downloaded installer.</summary>
    /// <param name="trustProbe">
    /// Checks the Windows trust chain and returns its status. Defaults to WinVerifyTrust; it is a
    /// seam so the policy around the answer can be exercised without signing a file.
    /// </param>
    public static InstallerVerdict Verify(
        string path,
        string installedVersion,
        IReadOnlyList<PinnedSigner> pins,
        Func<string, int>? trustProbe = null)
    {
        long length;
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
                return InstallerVerdict.Reject(InstallerRejection.Missing, "The installer is not there.");
            length = info.Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return InstallerVerdict.Reject(InstallerRejection.Missing, $"The installer could not be read: {ex.Message}");
        }

        // Size is checked before any signature or certificate work, so out-of-range files are
        // never loaded. Both bounds are inclusive: 1000000 and 500000000 bytes pass.
        if (!SizeInBounds(length))
        {
            return InstallerVerdict.Reject(
                InstallerRejection.SizeOutOfBounds,
                $"The installer size {length} bytes is outside the allowed range.");
        }

        // A supplied probe replaces the native call entirely, so tests decide the trust status.
        var probe = trustProbe ?? GetWinVerifyTrustStatus;
        var status = probe(path);
        // WinVerifyTrust returns HRESULTs, which are negative as an int; the cast lets the status
        // be compared and printed as the usual 8-digit hex form.
        var unsigned = unchecked((uint)status);
        // This status is split out before the tolerance check so an unsigned file gets its own
        // rejection rather than the generic signature failure.
        if (unsigned == 0x800B0100)
            return InstallerVerdict.Reject(InstallerRejection.NotSigned, "The installer is not signed.");
        // Any status other than success or the untrusted-root value fails here, so a tampered file
        // is refused before its certificate is read.
        if (!TrustStatusAcceptable(status))
        {
            return InstallerVerdict.Reject(
                InstallerRejection.SignatureInvalid,
                $"Windows rejected the installer signature (WinVerifyTrust 0x{unsigned:X8}).");
        }

        string thumbprint;
        string sha256;
        try
        {
            // Only the leaf certificate of the embedded signature is read; the chain was judged by
            // the trust probe above.
            using var leaf = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            thumbprint = leaf.Thumbprint ?? "";
            // ToHexString yields upper-case hex without separators, already in the normalised
            // form.
            sha256 = Convert.ToHexString(SHA256.HashData(leaf.RawData));
        }
        catch (Exception ex) when (ex is CryptographicException or InvalidOperationException or IOException)
        {
            // A certificate that cannot be read is reported as not signed, matching the
            // unsigned-file status above.
            return InstallerVerdict.Reject(InstallerRejection.NotSigned, $"The signing certificate could not be read: {ex.Message}");
        }

        if (!SignerIsPinned(thumbprint, sha256, pins))
        {
            return InstallerVerdict.Reject(
                InstallerRejection.SignerNotPinned,
                "The installer was not signed by a pinned Syderio release certificate.",
                signer: thumbprint);
        }

        var productVersion = ReadProductVersion(path);
        // The version is parsed separately first so an unreadable version gets its own rejection
        // instead of being reported as not newer.
        if (!UpdateVersionPolicy.TryParseNormalizedVersion(productVersion, out var version))
        {
            return InstallerVerdict.Reject(
                InstallerRejection.VersionUnreadable,
                "The installer has no readable ProductVersion.",
                signer: thumbprint);
        }

        // A missing or unparsable installed version also ends here as not newer, since
        // IsStrictlyNewer needs both sides to parse.
        if (!IsStrictlyNewer(productVersion, installedVersion))
        {
            return InstallerVerdict.Reject(
                InstallerRejection.NotNewer,
                $"The installer version {version} is not newer than the installed version {installedVersion}.",
                version,
                thumbprint);
        }

        return new InstallerVerdict(true, InstallerRejection.None, $"Accepted version {version}.", version, thumbprint);
    }

    static string Normalise(string? value) =>
        (value ?? "")
        .Replace(" ", "")
        .Replace("-", "")
        .Trim()
        .ToUpperInvariant();

    /// <summary>
    /// Asks Windows whether the file's embedded Authenticode signature verifies against the machine
    /// trust chain. This does not fetch revocation, so an offline desktop is not refused for failing
    /// to reach a revocation server; the chain and the tamper check are what is decided here.
    /// </summary>
    public static int GetWinVerifyTrustStatus(string path)
    {
        var filePath = IntPtr.Zero;
        var fileInfoPtr = IntPtr.Zero;
        try
        {
            // The path and struct live in unmanaged memory for the call; both are freed in the
            // finally block whether or not the call throws.
            filePath = Marshal.StringToCoTaskMemUni(path);
            var fileInfo = new WintrustFileInfo
            {
                StructSize = (uint)Marshal.SizeOf<WintrustFileInfo>(),
                FilePath = filePath,
            };
            fileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<WintrustFileInfo>());
            // false because the fresh allocation holds no earlier structure to release.
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

            var data = new WintrustData
            {
                StructSize = (uint)Marshal.SizeOf<WintrustData>(),
                UiChoice = WtdUiNone,
                RevocationChecks = WtdRevokeNone,
                UnionChoice = WtdChoiceFile,
                File = fileInfoPtr,
                StateAction = WtdStateActionIgnore,
                ProviderFlags = WtdRevocationCheckNone | WtdCacheOnlyUrlRetrieval,
            };

            var action = WintrustActionGenericVerifyV2;
            // No window handle is passed, and with UI set to none the check never prompts the
            // user.
            return WinVerifyTrust(IntPtr.Zero, ref action, ref data);
        }
        finally
        {
            if (fileInfoPtr != IntPtr.Zero) Marshal.FreeCoTaskMem(fileInfoPtr);
            if (filePath != IntPtr.Zero) Marshal.FreeCoTaskMem(filePath);
        }
    }
}
