using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>What a share link may share: one file, or a whole folder.</summary>
public static class ShareKinds
{
    /// <summary>One file.</summary>
    public const string File = "file";

    /// <summary>A file or folder inside a shared base folder.</summary>
    public const string Folder = "folder";

    /// <summary>True for a kind this version understands.</summary>
    public static bool IsValid(string kind) => kind is File or Folder;
}

/// <summary>
/// The company-wide share settings, one <c>share_settings</c> row on the cloud.
///
/// <para>These are guard rails set by company users; the service enforces them on every create,
/// extend and revoke, and the install's own settings can only make something stricter, never
/// looser (the install may not allow an upload a company turned off). <see cref="RowExists"/> is
/// <c>false</c> until somebody saves, which is the whole point: sharing works out of the box on
/// <see cref="Defaults"/> with no setup.</para>
/// </summary>
public sealed record ShareSettings
{
    /// <summary>The seed default for <see cref="DefaultExpiryDays"/>.</summary>
    public const int DefaultExpiryDaysDefault = 30;

    /// <summary>The seed default for <see cref="MaxFileBytes"/>: 2 GiB.</summary>
    public const long DefaultMaxFileBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>The seed default for <see cref="MaxLinkBytes"/>: 20 GiB.</summary>
    public const long DefaultMaxLinkBytes = 20L * 1024 * 1024 * 1024;

    /// <summary>The seed default for <see cref="PerLinkMbit"/>.</summary>
    public const int DefaultPerLinkMbit = 20;

    /// <summary>The seed default for <see cref="TotalMbit"/>.</summary>
    public const int DefaultTotalMbit = 50;

    /// <summary>The seed default for <see cref="BlockedExtensions"/>.</summary>
    public static readonly IReadOnlyList<string> DefaultBlockedExtensions = new[]
    {
        "exe", "dll", "com", "scr", "pif", "bat", "cmd", "ps1", "psm1",
        "vbs", "vbe", "js", "jse", "wsf", "wsh", "hta", "msi", "msp", "mst",
        "lnk", "url", "iso", "img", "vhd", "vhdx", "jar", "reg", "chm", "cpl",
        "inf", "application", "appx", "msix", "gadget", "sct", "xll"
    };

    /// <summary>
    /// The defaults as a value of their own, for sharing with no cloud (a seat with no account)
    /// and for the desktop's first load before the cloud answers.
    /// </summary>
    public static ShareSettings Defaults { get; } = new();

    /// <summary>Whether sharing is on company-wide at all.</summary>
    public bool SharingEnabled { get; init; } = true;

    /// <summary>
    /// Who may share: <c>managers</c> (managers and the company owner) or <c>everyone</c>.
    /// </summary>
    public string WhoMayShare { get; init; } = "managers";

    /// <summary>The expiry a new link offers, in days.</summary>
    public int DefaultExpiryDays { get; init; } = DefaultExpiryDaysDefault;

    /// <summary>The longest a link may run, counted from when it is created or extended.</summary>
    public int? MaxExpiryDays { get; init; }

    /// <summary>Whether a creator may choose a link that never ends.</summary>
    public bool AllowNoExpiry { get; init; } = true;

    /// <summary>Whether a new link starts password-protected.</summary>
    public bool PasswordRequired { get; init; }

    /// <summary>Whether a new link starts allowing the other person to upload.</summary>
    public bool UploadsDefault { get; init; } = true;

    /// <summary>The largest size of one uploaded file, in bytes.</summary>
    public long MaxFileBytes { get; init; } = DefaultMaxFileBytes;

    /// <summary>The largest total a link may ever receive, in bytes.</summary>
    public long MaxLinkBytes { get; init; } = DefaultMaxLinkBytes;

    /// <summary>The request rate of one link, in megabits per second; 0 is unthrottled.</summary>
    public int PerLinkMbit { get; init; } = DefaultPerLinkMbit;

    /// <summary>The request rate of the whole server, in megabits per second; 0 is unthrottled.</summary>
    public int TotalMbit { get; init; } = DefaultTotalMbit;

    /// <summary>The file extensions a link may never share (lower case).</summary>
    public IReadOnlyList<string> BlockedExtensions { get; init; } = DefaultBlockedExtensions;

    /// <summary>
    /// The host name the server builds links from, with any port, with no <c>https://</c>.
    /// Empty means the install picks: its own <c>share_public_host</c>, then the deployment
    /// default. A company may pin its own address here (for example a host behind a reverse
    /// proxy), which is the reliable way to get a clean host out without editing the server's
    /// service.
    /// </summary>
    public string PublicHost { get; init; } = "";

    /// <summary>Paths that may never be put in a link at all.</summary>
    public IReadOnlyList<string> NeverSharePaths { get; init; } = Array.Empty<string>();

    /// <summary>False when the row is still the defaults this app seeds for itself.</summary>
    public bool RowExists { get; init; }

    /// <summary>True when a link with no end date is offered by policy.</summary>
    public bool OffersNoEndDate => AllowNoExpiry && MaxExpiryDays is null;

    /// <summary>True when everyone in the company may share, not only the managers.</summary>
    public bool EveryoneMayShare => string.Equals(WhoMayShare, "everyone", StringComparison.Ordinal);

    /// <summary>A new link's default expiry, in days, never past <see cref="MaxExpiryDays"/>.</summary>
    public int NewLinkDays()
    {
        // A stored value of 0 or less falls back to the seed of 30 days.
        var days = DefaultExpiryDays > 0 ? DefaultExpiryDays : DefaultExpiryDaysDefault;
        // A MaxExpiryDays of 0 or less is ignored as a cap. With a default of 30 and a max of 7, a
        // new link gets 7 days; with a max of 0, it gets 30.
        if (MaxExpiryDays is { } max && max > 0 && days > max) days = max;

        // The result is never below one day.
        return Math.Max(1, days);
    }

    /// <summary>True when the two settings say the same thing (for the form's dirty check).</summary>
    public bool SameValuesAs(ShareSettings? other)
    {
        // RowExists is left out on purpose: a saved row that holds the default values compares
        // equal to Defaults, so the form is not dirty. Both lists must match in order, compared
        // without regard to case, so reordering them counts as a change. A null PublicHost is
        // treated as empty.
        return other is not null
            && SharingEnabled == other.SharingEnabled
            && WhoMayShare == other.WhoMayShare
            && DefaultExpiryDays == other.DefaultExpiryDays
            && MaxExpiryDays == other.MaxExpiryDays
            && AllowNoExpiry == other.AllowNoExpiry
            && PasswordRequired == other.PasswordRequired
            && UploadsDefault == other.UploadsDefault
            && MaxFileBytes == other.MaxFileBytes
            && MaxLinkBytes == other.MaxLinkBytes
            && PerLinkMbit == other.PerLinkMbit
            && TotalMbit == other.TotalMbit
            && BlockedExtensions.SequenceEqual(other.BlockedExtensions, StringComparer.OrdinalIgnoreCase)
            && NeverSharePaths.SequenceEqual(other.NeverSharePaths, StringComparer.OrdinalIgnoreCase)
            && string.Equals(PublicHost ?? "", other.PublicHost ?? "", StringComparison.OrdinalIgnoreCase);
    }
}
