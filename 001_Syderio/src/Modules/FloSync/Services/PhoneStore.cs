
namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The phone lists as read from the cloud, with the access list and folders they were read with.
/// </summary>
/// <param name="DeviceOwners">each computer's device id, mapped to the person who owns it.</param>
/// <param name="Folders">the folders known to the access list.</param>
public sealed record PhoneListRead(
    PhoneReadStatus Status,
    bool FromCache,
    IReadOnlyList<FloSyncPhone> Phones,
    IReadOnlyDictionary<string, string> DeviceOwners,
    AccessRead Access,
    IReadOnlyList<FloSyncFolder> Folders,
    string Reason = "")
{
    /// <summary>
    /// Stands for a cloud that has no phone lists yet, with empty lists and a missing access list,
    /// so callers can read it without null checks.
    /// </summary>
    public static PhoneListRead NotSetUp { get; } = new(PhoneReadStatus.NotSetUp, false,
        Array.Empty<FloSyncPhone>(), new Dictionary<string, string>(StringComparer.Ordinal),
        AccessRead.Missing, Array.Empty<FloSyncFolder>(),
        "the cloud has no phone lists yet");

    /// <summary>
    /// Gives the same empty shape as NotSetUp, but marks the access list as unreadable and carries
    /// the given reason.
    /// </summary>
    public static PhoneListRead Unreadable(string reason) => new(PhoneReadStatus.Unreadable, false,
        Array.Empty<FloSyncPhone>(), new Dictionary<string, string>(StringComparer.Ordinal),
        AccessRead.Unreadable, Array.Empty<FloSyncFolder>(), reason);

    public bool Ok => Status == PhoneReadStatus.Ok;

    /// <summary>The company folders, which decide what a person's phone can see.</summary>
    public IReadOnlyList<FloSyncFolder> Company => FloSyncFolders.CompanyFolders(Folders);

    /// <summary>The computers owned by the given person, in ordinal order.</summary>
    public IReadOnlyList<string> PcsOf(string userId) => string.IsNullOrEmpty(userId)
        ? Array.Empty<string>()
        : DeviceOwners
            .Where(kv => string.Equals(kv.Value, userId, StringComparison.OrdinalIgnoreCase))
            .Select(kv => kv.Key).OrderBy(x => x, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Matches on the trimmed, upper-cased id, so " ab12 " finds the phone stored as "AB12". A null
    /// id becomes empty and matches nothing unless a phone has an empty id.
    /// </summary>
    public FloSyncPhone? Find(string phoneId)
    {
        var id = (phoneId ?? "").Trim().ToUpperInvariant();
        // The comparison is ordinal here because the input is already upper-cased, so stored ids
        // are expected in upper case.
        return Phones.FirstOrDefault(p => string.Equals(p.PhoneId, id, StringComparison.Ordinal));
    }
}

/// <summary>What writing a phones file said.</summary>
public sealed record PhoneWriteResult(bool Ok, string Message);
