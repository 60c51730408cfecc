using System.Security.Cryptography;
using System.Text;

namespace Syderio.Services.OwnerSetup;

/// <summary>
/// Ids built the same way on every device, from the things both devices
/// already agree on, so a re-run finds the row instead of writing a second
/// one. A random id would be different each run and stop the duplicate guard
/// ever matching.
/// </summary>
/// <remarks>
/// The tenant is included so two companies do not share a row.
/// </remarks>
public static class OwnerSetupIds
{
    /// <summary>The id for one first-time setup request on this tenant.</summary>
    /// <remarks>
    /// Folded and trimmed, so a re-run that changes case or adds a trailing
    /// space still finds the same row rather than making a second one.
    /// </remarks>
    public static Guid RequestId(Guid tenant, string name)
    {
        // The name is trimmed and lower-cased, so " Alpha" and "ALPHA" give the same id; the
        // tenant in the middle keeps two companies apart.
        var material = "first-setup|" + tenant.ToString("D") + "|" + name.Trim().ToLowerInvariant();
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        // Only the first 16 of the 32 hash bytes are kept, which is exactly what a Guid holds.
        var guidBytes = bytes.Take(16).ToArray();
        // RFC 4122 shape so it reads as a normal id anywhere it is shown.
        // Version 5 (name-based, so stable across re-runs) and variant 1.
        guidBytes[6] = (byte)((guidBytes[6] & 0x0F) | 0x50);
        // The top two bits of byte 8 become 10, marking the standard variant; byte 6 above has its
        // top four bits set to 5 for the version.
        guidBytes[8] = (byte)((guidBytes[8] & 0x3F) | 0x80);
        return new Guid(guidBytes);
    }
}
