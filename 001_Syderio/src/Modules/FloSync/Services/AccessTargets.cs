using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// <para>An &ldquo;access target&rdquo; is something a per-folder access rule can be addressed to: a <b>member
/// device</b>, a <b>cloud account</b> (``CLOUD:GOOGLEDRIVE`` …), OR a paired <b>phone</b> (``PHONE:<i>id</i>``).</para>
///
/// <para>Each cloud account is its own concrete target, so a folder can be shared with one cloud account
/// but kept off another.</para>
/// </summary>
public static class AccessTargets
{
    public const string CloudPrefix = "CLOUD:";
    /// <summary>
    /// These ids are already in normalised form, because IsCloud and ProviderOf compare the
    /// normalised input to them ordinally.
    /// </summary>
    public const string CloudGoogleDrive = "CLOUD:GOOGLEDRIVE";
    public const string CloudOneDrive = "CLOUD:ONEDRIVE";
    public const string CloudNas = "CLOUD:NAS";

    /// <summary>
    /// <b>A handheld companion</b> — a paired phone, addressed by its ``PHONE:<i>id</i>`` id.
    /// An INVALID phone id is a NON-MATCH.
    /// </summary>
    public const string PhonePrefix = "PHONE:";

    /// <summary>Normalize an id for matching; defers to <see cref="FloSyncAccess.NormalizeDevice"/>.</summary>
    public static string Normalize(string id)
        => FloSyncAccess.NormalizeDevice(id);

    /// <summary>True when <paramref name="id"/> is a CLOUD-account id, i.e. exactly one of
    /// <see cref="Clouds"/> once normalized.</summary>
    public static bool IsCloud(string id)
    {
        // The comparison is ordinal, so an entry in Clouds matches only if it is stored exactly as
        // Normalize would produce it.
        string n = Normalize(id);
        return Clouds.Any(c => string.Equals(c, n, System.StringComparison.Ordinal));
    }

    /// <summary>True when <paramref name="id"/> is a member-<b>device</b> id — defers to the host's own
    /// <see cref="FloSyncAccess.IsValidDevice"/> rule.</summary>
    public static bool IsDevice(string id) => FloSyncAccess.IsValidDevice(id);

    /// <summary>
    /// <b>True when <paramref name="phoneId"/> is exactly a phone device-id GUID</b> (``8-4-4-4-12`` hex)
    /// after trimming, in either case: no prefix, no inner spaces. A value carrying any of
    /// `` , ; | : `` or inner whitespace cannot match.
    /// </summary>
    public static bool IsValidPhoneId(string? phoneId)
        => PhoneIdPattern.IsMatch((phoneId ?? "").Trim().ToUpperInvariant());
    /// <summary>
    /// Input is upper-cased before matching, so only upper-case hex is listed. The anchors together
    /// with the earlier Trim reject any prefix, suffix or surrounding whitespace.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex PhoneIdPattern =
        new("^[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>All well-known cloud-account target ids.</summary>
    public static IReadOnlyList<string> Clouds { get; } = new[] { CloudGoogleDrive, CloudOneDrive, CloudNas };

    /// <summary>True when <paramref name="id"/> is a companion/phone target (``PHONE:`` + a vetted phone-id).</summary>
    public static bool IsPhone(string id)
    {
        // The prefix check is ordinal. It matches only when the normalised form keeps "PHONE:"
        // exactly as written, and the rest must still pass IsValidPhoneId.
        string n = Normalize(id);
        return n.StartsWith(PhonePrefix, System.StringComparison.Ordinal)
               && IsValidPhoneId(n[PhonePrefix.Length..]);
    }

    /// <summary>The paired-phone target id for a phone device-id (``PHONE:<i>phoneId</i>``, normalized), or
    /// <c>null</c> when <paramref name="phoneId"/> is not a vetted lower-/upper-case phone-id GUID.</summary>
    public static string? ForPhone(string? phoneId)
    {
        // Validation fails for null, empty or whitespace input, so the dereference below runs only
        // on a non-null value. The output mirrors what was matched, e.g. "
        // 0a1b2c3d-0000-0000-0000-00000000000f " becomes
        // "PHONE:0A1B2C3D-0000-0000-0000-00000000000F".
        if (!IsValidPhoneId(phoneId)) return null;
        return PhonePrefix + phoneId!.Trim().ToUpperInvariant();
    }

    /// <summary>Extract the phone device-id from a ``PHONE:`` target id, or <c>null</c> when it isn't one.</summary>
    public static string? PhoneIdOf(string id)
        => IsPhone(id) ? Normalize(id)[PhonePrefix.Length..] : null;

    /// <summary>True when <paramref name="id"/> is a device, a cloud account, OR a phone companion.</summary>
    public static bool IsValid(string id) => IsDevice(id) || IsCloud(id) || IsPhone(id);

    /// <summary>The well-known RULE target for a cloud provider (``CLOUD:<i>NAME</i>``, normalized ahead of time
    /// so <see cref="ProviderOf"/>'s exact-string comparison needs no further tolerance). Throws for any
    /// other provider value.</summary>
    public static string ForProvider(CloudProvider p) => p switch
    {
        CloudProvider.GoogleDrive => CloudGoogleDrive,
        CloudProvider.OneDrive => CloudOneDrive,
        CloudProvider.Nas => CloudNas,
        _ => throw new System.ArgumentOutOfRangeException(nameof(p)),
    };

    /// <summary>The provider a cloud target id names, or <c>null</c> for anything that isn't a known provider's
    /// exact well-known id.</summary>
    public static CloudProvider? ProviderOf(string id)
    {
        string n = Normalize(id);
        // Every enum value is visited, and ForProvider throws for any value it has no case for. A
        // provider added to the enum without a mapping makes this throw instead of returning null.
        foreach (CloudProvider p in System.Enum.GetValues(typeof(CloudProvider)))
            if (string.Equals(ForProvider(p), n, System.StringComparison.Ordinal)) return p;
        return null;
    }

    /// <summary>The human-readable cloud-provider name for a cloud target id, or <c>null</c> when it isn't a
    /// known provider's id. Display-only; see <see cref="ProviderOf"/>.</summary>
    public static string? CloudName(string id)
        => ProviderOf(id) is { } p ? CloudProviderInfo.DisplayName(p) : null;
}
