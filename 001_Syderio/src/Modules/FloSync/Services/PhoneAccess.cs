using System.Globalization;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// What a person's phone can see, worked out from the same access list as the computers.
/// Pure: no file, clock, or screen here.
/// </summary>
public static class PhoneAccess
{
    /// <summary>How recent a signed reading must be for the phone to count as online.</summary>
    public static readonly TimeSpan OnlineFor = TimeSpan.FromMinutes(3);

    /// <summary>How far ahead of this computer's clock a signed reading may claim to be.</summary>
    private static readonly TimeSpan ClockSlack = TimeSpan.FromMinutes(5);

    /// <summary>How long the phone's transfer stays lit after its last report.</summary>
    public static readonly TimeSpan TransferLitFor = TimeSpan.FromSeconds(90);

    /// <summary>The folders one person's phones resolve to. They sign in as a person, not a computer,
    /// so the page asks for the person's whole share: what each of their computers may see, put together.</summary>
    public static IReadOnlyList<string> Scope(AccessRead read, IEnumerable<string> personPcIds, IReadOnlyList<FloSyncFolder> company)
    {
        var computers = FloSyncFolders.CompanyFolders(company);
        // Ids are normalized, and anything that is not a device is dropped. Duplicates are removed
        // so each computer is applied once.
        var pcs = (personPcIds ?? Array.Empty<string>()).Select(FloSyncAccess.NormalizeDevice)
            .Where(AccessTargets.IsDevice).Distinct(StringComparer.Ordinal).ToList();
        // A person with no computers resolves to nothing, not to every company folder.
        if (pcs.Count == 0)
        {
            return Array.Empty<string>();
        }

        var all = new List<string>();
        foreach (var pc in pcs)
        {
            // Each computer is resolved alone with a predicate that is always false. Their results
            // are then pooled, so the share is the union of what each computer may see.
            var (gives, directories) = AccessApply.Split(AccessApply.RootsOf(read, pc, computers, _ => false), computers);
            all.AddRange(gives.Select(w => w.RelativePath));
            all.AddRange(directories);
        }

        // Paths are canonicalized and then reduced with Minimal, so overlapping grants from
        // several computers collapse into one list.
        return FloSyncAccess.Minimal(all.Select(FloSyncAccess.CanonPath));
    }

    public static IReadOnlyList<string> ScopeOf(PhoneListRead read, string phoneId)
    {
        var phone = read.Find(phoneId);
        return phone is null
            ? Array.Empty<string>()
            : Scope(read.Access, read.PcsOf(phone.UserId), read.Company);
    }

    /// <summary>What the grid may show: the whole share, or, when its own phone is set, the part of it the rule gives on.</summary>
    public static IReadOnlyList<string> Browsable(AccessRead read, string phoneId, IReadOnlyList<string> scope, IReadOnlyList<FloSyncFolder> company) =>
        Browsable(read, phoneId, scope, company, true);

    /// <summary>What the grid may show. While the person has computers, the phone's own grant never
    /// reaches beyond the share.</summary>
    /// <param name="personHasComputers">false when the person's phone exists but their own computers
    /// are gone. Then the rule, not the share, decides.</param>
    public static IReadOnlyList<string> Browsable(
        AccessRead read, string phoneId, IReadOnlyList<string> scope, IReadOnlyList<FloSyncFolder> company,
        bool personHasComputers)
    {
        // Without an entry of its own, the phone sees the share. With one, that entry decides,
        // capped by the share while the person still has computers.
        var phoneTarget = AccessTargets.ForPhone(phoneId);
        // An invalid phone id counts the same as a phone without an entry.
        if (phoneTarget is null || !AccessApply.HasEntry(read, phoneTarget))
        {
            // When the person's computers are gone and the phone has no entry, nothing is
            // browsable. The share would be empty anyway.
            return personHasComputers ? scope : Array.Empty<string>();
        }

        var top = FloSyncFolders.CompanyFolders(company);
        var (gives, directories) = AccessApply.Split(read.List.Roots(phoneTarget), top);
        var said = gives.Select(w => w.RelativePath).Concat(directories).ToList();
        // With computers, the phone's grant is intersected with the share, so it can never widen
        // it. Without computers, the grant stands alone, only made minimal.
        return personHasComputers
            ? FloSyncAccess.Intersect(said, scope)
            : FloSyncAccess.Minimal(said.Select(FloSyncAccess.CanonPath));
    }

    /// <summary>Does this person still have a computer in the list?</summary>
    public static bool HasComputers(PhoneListRead read, FloSyncPhone phone) =>
        read.PcsOf(phone.UserId).Any(p => AccessTargets.IsDevice(FloSyncAccess.NormalizeDevice(p)));

    /// <summary>What the grid on a phone row shows: the share, or the phone's own entry when it has one.
    /// Where the person has no computers left, only the phone's own entry is shown.</summary>
    public static IReadOnlyList<string> BrowsableOf(PhoneListRead read, string phoneId)
    {
        var phone = read.Find(phoneId);
        if (phone is null) return Array.Empty<string>();
        // HasComputers is checked separately from Scope, so an empty share with no computers is
        // treated differently from an empty share while computers still exist.
        return Browsable(read.Access, phone.PhoneId, Scope(read.Access, read.PcsOf(phone.UserId), read.Company), read.Company, HasComputers(read, phone));
    }

    /// <summary>Where tick all sends a whole tree.</summary>
    public static IReadOnlyList<string> TickScopeOf(PhoneListRead read, string phoneId)
    {
        var phone = read.Find(phoneId);
        if (phone is null) return Array.Empty<string>();
        // Without computers, tick all sends each company folder instead of the share.
        if (!HasComputers(read, phone))
            return FloSyncAccess.Minimal(read.Company.Select(c => FloSyncAccess.CanonPath(c.RelativePath)));
        // With computers, tick all covers the same share that Scope gives the grid.
        return Scope(read.Access, read.PcsOf(phone.UserId), read.Company);
    }

    /// <summary>Whether a signed phone reading still counts as the phone being here.</summary>
    public static bool IsOnline(DateTime? lastSeenUtc, DateTime nowUtc) =>
        lastSeenUtc is DateTime seen && nowUtc - seen <= OnlineFor && seen - nowUtc <= ClockSlack;

    /// <summary>Whether a phone's transfer display should still be on.</summary>
    public static bool TransferLit(DateTime? lastTransferUtc, DateTime nowUtc) =>
        lastTransferUtc is DateTime sent && nowUtc - sent <= TransferLitFor && sent - nowUtc <= ClockSlack;

    /// <summary>
    /// Ids are trimmed and compared without case. An empty or blank caller id never matches, even
    /// when the phone's user id is also blank.
    /// </summary>
    public static bool CanEdit(bool isOwner, string phoneUserId, string myUserId)
    {
        // An owner edits any phone; a member only their own.
        if (isOwner) return true;
        return !string.IsNullOrWhiteSpace(myUserId)
            && string.Equals(phoneUserId?.Trim(), myUserId.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An owner edits any phone. A member edits only their own phone, and only while they still
    /// have a computer in the list.
    /// </summary>
    public static bool CanEditPhone(bool isOwner, string phoneUserId, string myUserId, bool personHasComputers) =>
        isOwner || (personHasComputers && CanEdit(false, phoneUserId, myUserId));

    /// <summary>
    /// A phone's page opens for any phone that is not removed, even once its person's computers are gone.
    /// </summary>
    public static bool CanOpen(FloSyncPhone phone) => phone is not null && !phone.Removed;

    /// <summary>The title a phone's page asks its browser for.</summary>
    public static string Title(string? personName) =>
        string.IsNullOrWhiteSpace(personName) ? "A phone" : $"{personName.Trim()}'s phone";

    /// <summary>The first name, for writing that has no room for two.</summary>
    public static string FirstName(string? personName)
    {
        // A null or blank name becomes "Phone". The name is cut at the first space, so "Ann Lee"
        // gives "Ann".
        var name = (personName ?? "").Trim();
        if (name.Length == 0) return "Phone";
        var i = name.IndexOf(' ');
        // A name starting with a space is impossible after Trim, so the check i <= 0 only catches
        // the case of no space at all.
        return i <= 0 ? name : name[..i];
    }

    /// <summary>What the kept-on-this-phone text says, including the nothing-kept case.</summary>
    public static string KeptText(int files, long bytes)
    {
        // Zero or negative file counts read as nothing kept, whatever the byte count.
        if (files <= 0) return "Kept on this phone: nothing";
        var mb = Math.Max(0L, bytes) / (1024.0 * 1024.0);
        // A small non-zero size shows as "0.1 MB" rather than "0.0 MB". Under 10 MB one decimal is
        // kept, so 1572864 bytes gives "1.5 MB", and above that sizes are rounded to whole MB. The
        // invariant culture keeps the dot as the decimal mark.
        var size = mb < 0.1 && bytes > 0 ? "0.1 MB" : mb.ToString(mb < 10 ? "0.0" : "0", CultureInfo.InvariantCulture) + " MB";
        return "Kept on this phone: " + (files == 1 ? "1 file" : files.ToString(CultureInfo.InvariantCulture) + " files") + ", " + size;
    }
}
