using System.IO;

namespace Syderio.Modules.FloSync.Services;

/// <summary>The read-only row of one link, for the list to bind.</summary>
public sealed record PersonalLinkView(
    string Id,
    CloudProvider Provider,
    string Name,
    string LocalPath,
    string Status,
    bool Problem,
    bool Syncing,
    DateTime? LastSyncUtc)
{
    /// <summary>Where it lives in your cloud, for display and for Undo.</summary>
    public string CloudPath => "FloSync/" + Name;

    /// <summary>The provider's plain name, for the row and the readout.</summary>
    public string ProviderName => CloudProviderInfo.DisplayName(Provider);
}

/// <summary>
/// The rules for one folder on this PC, pure so they are tested without a process, a
/// drive, or a Begin page. Built from <see cref="CompanyDrive.Current"/>'s root when the
/// rules are created, so it follows the drive being set up rather than assuming D:\.
/// Injectable seams let the folder probes be stubbed.
/// </summary>
public sealed class PersonalRules
{
    /// <summary>Your company folders. A personal folder is never one of them.</summary>
    public string CompanyRoot { get; init; } = CompanyDrive.Current.DesktopRoot + "\\";

    /// <summary>
    /// Windows itself, programs, and the application data folders of this PC and of your
    /// profile. A folder inside one of these is not a cloud folder worth syncing, and it is
    /// where deleting one hurts the most.
    /// </summary>
    public IReadOnlyList<string> ProtectedFolders { get; init; } = DefaultProtected();

    /// <summary>
    /// The user profile itself, refused on equality and not as an ancestor: everything
    /// inside it that is not protected is your own and allowed, but the profile folder as a
    /// whole must never be chosen.
    /// </summary>
    public IReadOnlyList<string> ProtectedExact { get; init; } = DefaultProtectedExact();

    /// <summary>Does this folder exist? Production: the disk.</summary>
    public Func<string, bool> DirectoryExists { get; init; } = Directory.Exists;

    /// <summary>
    /// Is this folder a reparse point (a junction like Documents or Desktop redirected
    /// into OneDrive)? Production: the disk. Defaults to treating an unreadable path as a
    /// reparse point, the safe answer: refusing a folder you could have chosen is
    /// recoverable, deleting one you did not choose is not.
    /// </summary>
    public Func<string, bool> IsReparsePoint { get; init; } = DefaultIsReparse;

    /// <summary>
    /// Any failure reading the attributes (missing, denied, too long) counts as a reparse point, so
    /// the folder is refused rather than risked.
    /// </summary>
    static bool DefaultIsReparse(string path)
    {
        try { return new DirectoryInfo(path).Attributes.HasFlag(FileAttributes.ReparsePoint); }
        catch { return true; }
    }

    /// <summary>
    /// A folder Windows cannot resolve comes back as empty; treating it as null keeps an empty path
    /// out of the lists, where it would normalise to nothing and match nothing.
    /// </summary>
    static string? Special(Environment.SpecialFolder f)
    {
        try { var p = Environment.GetFolderPath(f); return string.IsNullOrWhiteSpace(p) ? null : p; }
        catch { return null; }
    }

    /// <summary>
    /// Windows itself, programs, and the application data folders, as normalised full
    /// paths without repeats. The profile itself is a different list
    /// (<see cref="DefaultProtectedExact"/>), refused only when chosen as itself, so your
    /// own folders inside it stay choosable.
    /// </summary>
    public static IReadOnlyList<string> DefaultProtected()
    {
        var raw = new List<string?>
        {
            Special(Environment.SpecialFolder.Windows),
            Special(Environment.SpecialFolder.ProgramFiles),
            Special(Environment.SpecialFolder.ProgramFilesX86),
            Special(Environment.SpecialFolder.CommonApplicationData),
            Special(Environment.SpecialFolder.ApplicationData),
            Special(Environment.SpecialFolder.LocalApplicationData),
        };
        // Nulls are dropped before normalising, and repeats removed case-insensitively, since
        // ProgramFiles and ProgramFilesX86 can be the same folder on some systems.
        return raw.Where(p => p is not null).Select(p => Norm(p!)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The user profile itself: refused when chosen exactly, but deliberately not as an
    /// ancestor, so a folder inside it (a OneDrive folder) stays choosable. A folder chosen
    /// AS the profile would take in your own folders, Documents and Desktop included.
    /// </summary>
    public static IReadOnlyList<string> DefaultProtectedExact()
    {
        var raw = new List<string?> { Special(Environment.SpecialFolder.UserProfile) };
        return raw.Where(p => p is not null).Select(p => Norm(p!)).ToList();
    }

    /// <summary>A path normalised to a comparable full path with no trailing slash.</summary>
    public static string Norm(string path)
    {
        // A path GetFullPath rejects becomes empty, which every later check treats as unusable
        // rather than as a match.
        try
        {
            var full = Path.GetFullPath(path);
            var root = Path.GetPathRoot(full) ?? "";
            // A drive root keeps its slash: "C:\" stays "C:\", while "C:\Scans\" becomes
            // "C:\Scans".
            return full.Length > root.Length ? full.TrimEnd('\\', '/') : full;
        }
        catch { return ""; }
    }

    /// <summary>Is <paramref name="path"/> the same as <paramref name="parent"/>, or inside it?</summary>
    public static bool IsSameOrInside(string path, string parent)
    {
        // An empty path or parent, as Norm returns on failure, never counts as inside anything.
        if (path.Length == 0 || parent.Length == 0) return false;
        // Both sides end in one backslash, so "C:\Scans2" is not taken as inside "C:\Scans", while
        // "C:\Scans" matches itself.
        var p = path.TrimEnd('\\') + "\\";
        var a = parent.TrimEnd('\\') + "\\";
        return p.StartsWith(a, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks a chosen folder and returns null to accept it or a sentence explaining why
    /// not. <paramref name="ignoreId"/> exempts the link being repaired from the
    /// already-used checks, so "relocate" for a deleted folder can pick another folder
    /// without tripping on the path it is replacing. The corrected folder comes back
    /// through <paramref name="normalized"/>.
    /// </summary>
    public string? CheckFolder(string path, IEnumerable<PersonalLink> links,
                                out string normalized, string? ignoreId = null)
    {
        // Left empty on every refusal, so a caller cannot use a half-checked path.
        normalized = "";
        if (string.IsNullOrWhiteSpace(path)) return "Choose a folder on this PC.";

        var given = path.Trim();
        // UNC paths are refused before any probing, so no network share is touched by the
        // existence checks below.
        if (given.StartsWith("\\\\", StringComparison.Ordinal) || given.StartsWith("//", StringComparison.Ordinal))
            return "Choose a folder on this PC, not one on the network.";
        // Only drive-letter paths pass; "C:" alone and rooted-but-driveless "\Scans" fail here
        // because they are shorter than three or lack the colon.
        if (!Path.IsPathRooted(given) || given.Length < 3 || given[1] != ':')
            return "Choose a folder on this PC.";

        // Checks after this compare normalised paths, so trailing slashes and casing do not change
        // the outcome.
        var p = Norm(given);
        if (p.Length == 0) return "That folder cannot be used.";

        // A "." or ".." segment still present after normalising is refused outright.
        if (p.Split('\\').Any(s => s is ".." or "."))
            return "That folder cannot be used.";

        // A whole drive would take in every folder on it, protected ones included.
        var root = Path.GetPathRoot(p) ?? "";
        if (string.Equals(p, root, StringComparison.OrdinalIgnoreCase))
            return "Choose a folder, not a whole drive.";

        // The second test also refuses the company drive's root itself, which IsSameOrInside alone
        // would catch only through the added slash.
        if (IsSameOrInside(p, CompanyRoot.TrimEnd('\\') + "\\")
            || string.Equals(root, CompanyRoot, StringComparison.OrdinalIgnoreCase))
            return "Folders on " + CompanyRoot + " are company folders. Choose a folder outside "
                + CompanyRoot + " for your own storage.";

        // Protected folders block themselves and everything beneath them.
        foreach (var banned in ProtectedFolders)
            if (IsSameOrInside(p, banned))
                return "That folder belongs to Windows or to your programs and cannot be linked.";
        // The profile is blocked only when chosen exactly; folders inside it reach the disk
        // checks.
        foreach (var banned in ProtectedExact)
            if (string.Equals(p, banned, StringComparison.OrdinalIgnoreCase))
                return "Choose a folder inside your user folder, not the user folder itself.";

        // The disk is only probed after every string rule has passed.
        if (!DirectoryExists(p))
            return "That folder does not exist.";
        // Checked after existence, because a missing folder would otherwise read as a reparse
        // point and give the wrong reason.
        if (IsReparsePoint(p))
            return "That folder is a link to another place. Choose the real folder.";
        // A marker folder inside means this folder is already shared, even when no link here
        // records it.
        if (DirectoryExists(Path.Combine(p, ".stfolder")))
            return "That folder is already shared by FloSync.";

        foreach (var l in links)
        {
            // A null ignoreId matches no link, so every link is checked unless one is named.
            if (l.Id == ignoreId) continue;
            var existing = Norm(l.LocalPath);
            if (string.Equals(p, existing, StringComparison.OrdinalIgnoreCase))
                return "That folder is already linked to " + CloudProviderInfo.DisplayName(l.Provider)
                    + " as “" + l.Name + "”.";
            // Nesting either way is refused: the new folder inside a linked one, or a linked one
            // inside the new folder.
            if (IsSameOrInside(p, existing) || IsSameOrInside(existing, p))
                return "That folder overlaps “" + l.Name + "”, which is already linked to "
                    + CloudProviderInfo.DisplayName(l.Provider) + ".";
        }

        // Set only once every check has passed.
        normalized = p;
        return null;
    }

    /// <summary>
    /// Checks a name and returns it trimmed, or null with <paramref name="error"/> set.
    /// Validation is <see cref="FloSyncFolders.ValidateName"/>, shared with the work
    /// folders so both behave identically. The uniqueness check is per provider, read from
    /// <paramref name="links"/>, so a name taken under Google Drive is still free under
    /// OneDrive.
    /// </summary>
    public static string? CheckName(string input, CloudProvider provider,
                                     IEnumerable<PersonalLink> links,
                                     out string? error, string? ignoreId = null)
    {
        // A null means the name failed validation and error already holds the reason.
        var ok = FloSyncFolders.ValidateName(input, out error);
        if (ok is null) return null;

        foreach (var l in links)
        {
            // Names only clash within the same provider; the link being renamed is skipped.
            if (l.Id == ignoreId || l.Provider != provider) continue;
            if (string.Equals(l.Name, ok, StringComparison.OrdinalIgnoreCase))
            {
                error = "“" + ok + "” is already used in your " + CloudProviderInfo.DisplayName(provider) + ". Choose another name.";
                return null;
            }
        }

        // On success error is empty, not null, so callers can show it without a null check.
        error = "";
        return ok;
    }

    /// <summary>
    /// A name offered from a chosen folder, cleaned the same way a typed one is, or empty
    /// when the folder name does not survive cleaning.
    /// </summary>
    public static string SuggestName(string path)
    {
        // Trailing slashes are dropped first, otherwise GetFileName of "C:\Scans\" would give an
        // empty name.
        var last = (path ?? "").TrimEnd('\\', '/');
        // A drive root yields an empty file name, which ValidateName rejects, so the suggestion is
        // empty.
        return FloSyncFolders.ValidateName(Path.GetFileName(last), out _) ?? "";
    }

    /// <summary>A random id, short enough to read in an error and to store in settings.</summary>
    public static string NewId() => Guid.NewGuid().ToString("N")[..10];
}
