using Syderio.Models;
using Syderio.Services;

namespace Syderio.Modules.EmailArchive.Services;

/// <summary>
/// Pure rules for whether a saved email-backup link belongs to a live project - kept free of database
/// connections so the rules can be tested without one.
/// </summary>
internal static class EmailLinkMatching {
    /// <summary>
    /// The part of <paramref name="emailsDisk"/> from the project root folder's own name onwards, or null
    /// when <paramref name="emailsDisk"/> is not the project root or a folder under it.
    /// </summary>
    internal static string? ProjectTail(string emailsDisk, string projectRoot)
    {
        string email = Norm(emailsDisk);
        string root = Norm(projectRoot);
        if (email.Length == 0 || root.Length == 0) return null;

        if (!string.Equals(email, root, StringComparison.OrdinalIgnoreCase)
            && !email.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)) return null;

        // The tail starts at the root's own last folder name: root "D:\Jobs\Acme" and link
        // "D:\Jobs\Acme\Mail" give "Acme\Mail". A root with no backslash gives null.
        int cut = root.LastIndexOf('\\');
        if (cut < 0 || cut == root.Length - 1) return null;
        return email[(cut + 1)..];
    }

    /// <summary>
    /// The live project whose folder on disk is the link's folder, or the end of it. Returns null unless
    /// exactly one live project name matches, so a folder no project knows changes nothing.
    /// </summary>
    internal static string? FindAdoptionTarget(
        string rowDisk, IEnumerable<(string DiskFolder, string ProjectName)> liveProjects)
    {
        string disk = Norm(rowDisk);
        if (disk.Length == 0) return null;

        // Distinct NAMES, not rows: a live project can carry several rows on the same folder, and
        // the folder still names one project.
        var names = liveProjects
            .Where(p => !string.IsNullOrWhiteSpace(p.DiskFolder) && (
                string.Equals(disk, Norm(p.DiskFolder), StringComparison.OrdinalIgnoreCase) ||
                disk.EndsWith("\\" + Norm(p.DiskFolder), StringComparison.OrdinalIgnoreCase)))
            .Select(p => Norm(p.ProjectName))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return names.Count == 1 ? names[0] : null;
    }

    /// <summary>
    /// The same link path moved onto this PC's own mailbox, or null if there is nothing to suggest.
    /// <para>
    /// Only decided when the link's mailbox is not one of this PC's own and exactly one own mailbox
    /// shares its email domain.
    /// </para>
    /// </summary>
    internal static string? OwnMailboxAlias(string? linkPath, IReadOnlyCollection<string> ownStores)
    {
        if (string.IsNullOrWhiteSpace(linkPath) || ownStores.Count == 0) return null;

        string store = OutlookArchiver.StoreOf(linkPath);
        if (store.Length == 0) return null;

        // A link already in one of this PC's mailboxes needs no alias.
        if (ownStores.Any(s => string.Equals(s, store, StringComparison.OrdinalIgnoreCase))) return null;

        int at = store.LastIndexOf('@');
        // A store name without text on both sides of its last '@' has no domain to match.
        if (at <= 0 || at == store.Length - 1) return null;
        string domain = store[(at + 1)..];

        var mine = ownStores.Where(s => s.EndsWith("@" + domain, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // None or several own mailboxes in the same domain leave no single choice.
        if (mine.Count != 1) return null;

        // Cutting the store's length off the path leaves the in-mailbox tail, already with backslashes.
        string normalised = linkPath.Replace('/', '\\').TrimStart('\\');
        // This assumes the path, once leading backslashes are cut, starts with the store name. A
        // link to the mailbox root alone leaves an empty tail and gives null.
        string tail = normalised.Length > store.Length ? normalised[store.Length..] : "";
        if (tail.Trim('\\').Length == 0) return null;

        // Keeps the linked folder's place inside the mailbox and swaps only the mailbox name,
        // restoring the leading double backslash.
        return "\\\\" + mine[0] + tail;
    }

    private static string Norm(string? p) => (p ?? "").Replace('/', '\\').Trim().TrimEnd('\\');
}

/// <summary>What is saved on this PC for one project's email backup, and whether that still works.</summary>
public sealed record EmailProjectLinkStatus(
    string ProjectName,
    FolderMapping? Mapping,
    bool IsWorking,
    bool IsDiskMissing,
    bool RequiresAttention,
    string StatusLine)
{
    /// <summary>
    /// True only when the link is not working and its saved mapping belongs to a project but has no
    /// Outlook folder resolved for it yet.
    /// </summary>
    public bool NeedsOutlookFolder => !IsWorking && Mapping is { IsOrphan: false, IsResolved: false };
}
