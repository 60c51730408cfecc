using Syderio.Models;
using Syderio.Services;

namespace Syderio.Modules.EmailArchive.Services;

/// <summary>
/// Which kind of email-backup link needs the person's attention.
/// </summary>
public enum BrokenEmailLinkKind
{
    /// <summary>The link points at an Outlook folder that is no longer there - it was renamed or moved in Outlook.</summary>
    OutlookFolderMissing,
    /// <summary>The folder is in Outlook, but not under any folder the person chose to back up.</summary>
    NotInBackedUpLocation,
    /// <summary>The project the link belongs to is gone.</summary>
    NotLinkedToProject,
    /// <summary>The folder on this PC that was saved for the project can no longer be found.</summary>
    DiskFolderMissing,
    /// <summary>
    /// The link points into an Outlook mailbox that is not in Outlook on this PC, so it cannot be backed up from here.
    /// </summary>
    OtherPersonsMailbox,
}

/// <summary>One email-backup link that needs attention, with what the person can do about it.</summary>
public sealed record BrokenEmailLink(
    FolderMapping Mapping,
    BrokenEmailLinkKind Kind,
    string Reason,
    string? ProjectName,
    string? SuggestedOutlookPath);

/// <summary>
/// Health checks on the link between a project and its Outlook email archive - kept apart from the Outlook
/// calls so they can be tested without Outlook.
/// </summary>
internal static class EmailLinkHealth
{
    /// <summary>
    /// The links that are broken on this PC: a link to a project that is gone, a project folder on this PC
    /// that cannot be found, a link into a mailbox that is not this PC's own, or an Outlook folder that is
    /// no longer there.
    /// </summary>
    /// <param name="projectFor">The project a link belongs to, or null if it has none.</param>
    /// <param name="isUserProject">True for a project whose links are reported even when they point into another mailbox.</param>
    internal static IReadOnlyList<BrokenEmailLink> FindBrokenLinks(
        IReadOnlyList<FolderMapping> mappings,
        Func<string, bool> diskExists,
        IReadOnlyCollection<string>? outlookFolders,
        IReadOnlyCollection<string> ownStores,
        Func<FolderMapping, string?> projectFor,
        Func<string, bool> isUserProject)
    {
        var results = new List<BrokenEmailLink>();

        // An orphaned link whose Outlook folder cannot be found on this PC is a leftover, not a broken link.
        Func<FolderMapping, bool> stubWhoseFolderIsNotHere = m => m.IsOrphan
            && (outlookFolders != null
                ? IsUnderListedTop(m.OutlookPath, outlookFolders) && !IsFolderListed(m.OutlookPath, outlookFolders)
                : !m.IsResolved);

        // With no Outlook folder list, the saved IsResolved flag decides. With a list, a path
        // under a listed top pair must itself be listed, and any other path falls back to the
        // flag.
        Func<FolderMapping, bool> resolvedOnThisPc = m => outlookFolders == null
            ? m.IsResolved
            : IsFolderListed(m.OutlookPath, outlookFolders)
                || (!IsUnderListedTop(m.OutlookPath, outlookFolders) && m.IsResolved);

        Func<FolderMapping, bool> diskFolderExists = m => !string.IsNullOrWhiteSpace(m.DiskPath) && diskExists(m.DiskPath!);

        Func<FolderMapping, bool> isWorking = m => !m.IsOrphan && diskFolderExists(m) && resolvedOnThisPc(m);

        // An empty own-store list counts every link as in the person's own mailbox, so no link is
        // ever sorted as another person's.
        Func<FolderMapping, bool> inOwnStore = m => ownStores.Count == 0
            || ownStores.Contains(OutlookArchiver.StoreOf(m.OutlookPath), StringComparer.OrdinalIgnoreCase);

        // A link into another person's mailbox is only worth reporting when it belongs to one of this person's own projects.
        Func<FolderMapping, bool> worthReporting = m =>
        {
            if (inOwnStore(m) || !UsesAddressedMailbox(m)) return true;
            if (m.IsOrphan) return false;
            var owner = projectFor(m);
            return owner != null && isUserProject(owner);
        };

        // Ignored rows, rows without an Outlook path and orphan leftovers never reach the
        // grouping, so they are never reported.
        var rows = mappings.Where(m => !m.IsIgnored && !string.IsNullOrWhiteSpace(m.OutlookPath)
            && !stubWhoseFolderIsNotHere(m)).ToList();
        // Rows group by disk folder, with slashes and trailing backslashes evened out and case
        // ignored, so "C:/P/A/" and "c:\P\A" fall in one group. Rows with no disk folder group by
        // their Outlook path instead.
        var groups = rows.GroupBy(m => string.IsNullOrWhiteSpace(m.DiskPath)
            ? "outlook:" + m.OutlookPath : NormDisk(m.DiskPath), StringComparer.OrdinalIgnoreCase);
        foreach (var group in groups)
        {
            // A project can hold several rows for the same folder. If any of them works on this PC, the
            // project is not broken.
            if (group.Any(isWorking)) continue;

            // One row speaks for a broken group: own-mailbox rows first, then linked before
            // orphaned, then by path. Null means every row was another person's mailbox and not
            // worth reporting, so the group is skipped.
            var representative = group.Where(worthReporting)
                .OrderByDescending(inOwnStore)
                .ThenBy(m => m.IsOrphan)
                .ThenBy(m => m.OutlookPath,
                    StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
            if (representative == null) continue;

            var project = projectFor(representative);
            string? suggestion = null;
            BrokenEmailLinkKind kind;
            string reason;
            // The checks run from project, to disk folder, to mailbox, to Outlook folder, and the
            // first failing one names the problem. A missing Outlook folder is only reported once
            // the others pass.
            if (representative.IsOrphan)
            {
                kind = BrokenEmailLinkKind.NotLinkedToProject;
                reason = "This Outlook folder is not linked to a project any more, so nothing in it is backed up.";
            }
            else if (!diskFolderExists(representative))
            {
                kind = BrokenEmailLinkKind.DiskFolderMissing;
                reason = string.IsNullOrWhiteSpace(representative.DiskPath)
                    ? "No project folder is set for this link."
                    : "The project folder for this link cannot be found on this PC (" + representative.DiskPath + ").";
            }
            else if (!inOwnStore(representative) && UsesAddressedMailbox(representative))
            {
                kind = BrokenEmailLinkKind.OtherPersonsMailbox;
                reason = "This link uses the mailbox " + OutlookArchiver.StoreOf(representative.OutlookPath) +
                    ", which is not in Outlook on this PC. Link the folder in your own mailbox instead.";
            }
            else
            {
                kind = BrokenEmailLinkKind.OutlookFolderMissing;
                // A suggestion needs the folder list; without it the reason carries no guess.
                suggestion = outlookFolders == null ? null : SuggestOutlookFolder(representative.OutlookPath, outlookFolders);
                reason = "This Outlook folder was not found in Outlook on this PC." +
                    (suggestion != null ? " Did you mean " + suggestion + "?" : "");
            }

            results.Add(new BrokenEmailLink(representative, kind, reason, project, suggestion));
        }

        // Sorted by project name, falling back to the Outlook folder name for links without a
        // project.
        return results.OrderBy(b => b.ProjectName ?? b.Mapping.OutlookName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Mailboxes in Outlook that no working link to a project uses, so nothing in them is backed up.
    /// </summary>
    internal static IReadOnlyList<string> MailboxesNotBackedUp(
        IReadOnlyCollection<string> outlookFolders,
        IReadOnlyList<FolderMapping> mappings,
        Func<string, bool> diskExists)
    {
        // Only a live, not ignored, project link with its disk folder present and its Outlook
        // folder listed counts as backing up a store.
        var linkedStores = mappings.Where(m => !m.IsIgnored && !m.IsOrphan && !string.IsNullOrWhiteSpace(m.DiskPath)
                && diskExists(m.DiskPath!) && IsFolderListed(m.OutlookPath, outlookFolders))
            .Select(m => OutlookArchiver.StoreOf(m.OutlookPath))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Folders whose store name is empty are dropped, so they never show up as a mailbox.
        return outlookFolders.Select(OutlookArchiver.StoreOf)
            .Where(s => s.Length > 0 && !linkedStores.Contains(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    internal static bool IsFolderListed(string? outlookPath, IReadOnlyCollection<string> outlookFolders)
    {
        string path = NormOutlook(outlookPath);
        if (path.Length == 0) return false;
        foreach (string folder in outlookFolders)
        {
            string n = NormOutlook(folder);
            if (string.Equals(n, path, StringComparison.OrdinalIgnoreCase)) return true;
            // A path also counts as listed when a listed folder lies beneath it, as only leaf
            // folders may be listed.
            if (n.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>True if a path's own top two folders are one that is listed.</summary>
    internal static bool IsUnderListedTop(string? outlookPath, IReadOnlyCollection<string> outlookFolders)
    {
        var parts = NormOutlook(outlookPath).TrimStart('\\')
            .Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) return false;
        // Rebuilds the path's top two parts with a leading double backslash. A path with fewer
        // than two parts is never under a listed top.
        return IsFolderListed("\\\\" + parts[0] + "\\" + parts[1], outlookFolders);
    }

    /// <summary>
    /// The one listed folder that <paramref name="missingPath"/> most plausibly became - a rename or a move.
    /// Null unless exactly one folder is closest and close enough.
    /// </summary>
    internal static string? SuggestOutlookFolder(string? missingPath, IReadOnlyCollection<string> outlookFolders)
    {
        string wanted = NormOutlook(missingPath);
        if (wanted.Length == 0) return null;

        string wantedLeaf = Leaf(wanted);
        // The allowed edit distance is two fifths of the path length but at least 3; a
        // 40-character path allows 16 edits.
        int budget = Math.Max(3, wanted.Length * 2 / 5);
        int best = int.MaxValue;
        var candidates = new List<string>();

        foreach (string folder in outlookFolders.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string n = NormOutlook(folder);
            if (n.Length == 0 || string.Equals(n, wanted, StringComparison.OrdinalIgnoreCase)) continue;

            int d = Levenshtein(wanted.ToLowerInvariant(), n.ToLowerInvariant());
            // A folder with a different leaf name only qualifies within 3 edits, so a moved folder
            // must keep its name and a renamed one must stay close.
            if (!string.Equals(Leaf(n), wantedLeaf, StringComparison.OrdinalIgnoreCase) && d > 3) continue;
            if (d > budget) continue;

            if (d < best) { best = d; candidates.Clear(); candidates.Add(folder); }
            else if (d == best) candidates.Add(folder);
        }

        // A tie for the best distance gives no suggestion rather than a guess.
        return candidates.Count == 1 ? candidates[0] : null;
    }

    private static int Levenshtein(string a, string b)
    {
        var prev = new int[b.Length + 1];
        var curr = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) prev[j] = j;

        for (int i = 1; i <= a.Length; i++)
        {
            curr[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                // Two rolling rows keep memory at the length of b; after the swap prev holds the
                // last row finished.
                curr[j] = Math.Min(Math.Min(curr[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
            }
            (prev, curr) = (curr, prev);
        }
        return prev[b.Length];
    }

    private static string Leaf(string path)
    {
        int i = path.LastIndexOf('\\');
        return i >= 0 ? path[(i + 1)..] : path;
    }

    private static string NormOutlook(string? p) => (p ?? "").Replace('/', '\\').Trim().TrimEnd('\\');
    private static string NormDisk(string p) => p.Replace('/', '\\').Trim().TrimEnd('\\');

    /// <summary>
    /// True if the Outlook store this link points into is named for an email address - a person's mailbox.
    /// </summary>
    internal static bool UsesAddressedMailbox(FolderMapping m)
        => OutlookArchiver.StoreOf(m.OutlookPath).Contains('@');
}
