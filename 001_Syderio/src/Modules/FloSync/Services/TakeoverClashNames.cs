namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Clash names: "<core> - <who> (<n>).<ext>" for files and "<name> - <who> (<n>)" for
/// folders, the counter left out for the first try. Pure string handling with the
/// 255-character full-path cap.
/// </summary>
public static class TakeoverClashNames
{
    public const string Separator = " - ";

    /// <summary>The longest extension the parser accepts as one; a longer trailer stays
    /// inside the core.</summary>
    public const int MaxExtensionLength = 9;

    /// <summary>Windows counts the whole path, not one leaf, so the clash name is cut to
    /// fit this length together with its parent path.</summary>
    public const int MaxFullPath = 255;

    public const string FallbackWho = "other PC";

    /// <summary>Split a file name into the clash `core` and the extension part - which
    /// must look like an extension: a dot that is neither first nor last, at most
    /// MaxExtensionLength characters, no whitespace or brackets or commas, and a core
    /// that is not blank and does not end in a space.</summary>
    public static (string Core, string Extension) Split(string fileName)
    {
        // A dot in the first position (".profile") or the last position ("name.") means there is
        // no extension, and the whole name becomes the core.
        int dot = fileName.LastIndexOf('.');
        if (dot <= 0 || dot == fileName.Length - 1) return (fileName, "");
        string ext = fileName[dot..];
        // Trailers that are too long or look like text are kept inside the core. Counting the dot,
        // the limit is 9 characters: ".document" is accepted, ".documents" is not, and ".v2
        // (copy)" is rejected for its space and brackets.
        if (ext.Length > MaxExtensionLength ||
            ext.Any(c => char.IsWhiteSpace(c) || c is '(' or ')' or ',' or '[' or ']')) return (fileName, "");
        string core = fileName[..dot];
        // A core that is nothing but end spaces carries no identity (proxies strip
        // them); the requester builds its core with an "x" keep ahead of the end
        // spaces, so a whitespace-only core must not be taken as the identity.
        if (core.TrimEnd().Length == 0 || core.EndsWith(' ')) return (fileName, "");
        return (core, ext);
    }

    /// <summary>Strip the PC name to characters safe in a file name; an empty PC name
    /// falls back to a placeholder.</summary>
    public static string Who(string displayName)
    {
        string clean = FloSyncConflicts.SanitizePart(displayName ?? "", 40);
        return clean.Length == 0 ? FallbackWho : clean;
    }

    /// <summary>Build "report - Eve-Home.exif", then "report - Eve-Home (2).exif" and so
    /// on while the name exists. The name is cut to fit the 255-char full path at the
    /// folder's own length.</summary>
    public static string Build(string fileName, string displayName, Func<string, bool> exists,
        int folderPathLength = 0)
    {
        string who = Who(displayName);
        var (core, ext) = Split(fileName);
        // A core already ending in this PC's tag loses it, so the tag is not doubled.
        string tag = Separator + who;
        // In Build the stem can end up empty when the core is exactly the tag. Fit then replaces
        // the empty stem with "file".
        string stem = core.EndsWith(tag, StringComparison.OrdinalIgnoreCase) ? core[..^tag.Length] : core;
        // Counters 1 to 999 are tried, with 1 written without a number. After that a random
        // 6-character hex suffix is used, and the exists callback does not check it.
        for (int n = 1; n < 1000; n++)
        {
            string suffix = n == 1 ? "" : " (" + n + ")";
            string name = Fit(stem, tag, suffix, ext, folderPathLength);
            if (!exists(name)) return name;
        }
        return Fit(stem, tag, " (" + Guid.NewGuid().ToString("N")[..6] + ")", ext, folderPathLength);
    }

    /// <summary>Build "Photos - Eve-Home", then "Photos - Eve-Home (2)" and so on while
    /// the name exists, cut to fit the 255-char full path at the parent's length.</summary>
    public static string BuildFolder(string folderName, string displayName, Func<string, bool> exists,
        int parentPathLength = 0)
    {
        string who = Who(displayName);
        string tag = Separator + who;
        // A name already ending in this PC's tag loses it, so the tag is not doubled.
        string baseName = folderName.EndsWith(tag, StringComparison.OrdinalIgnoreCase) && folderName.Length > tag.Length
            ? folderName[..^tag.Length]
            : folderName;
        for (int n = 1; n < 1000; n++)
        {
            string suffix = n == 1 ? "" : " (" + n + ")";
            string name = FitFolder(baseName, tag, suffix, parentPathLength);
            if (!exists(name)) return name;
        }
        return FitFolder(baseName, tag, " (" + Guid.NewGuid().ToString("N")[..6] + ")", parentPathLength);
    }

    private static string FitFolder(string core, string tag, string number, int parentPathLength)
    {
        // The room left for the core is 255 minus the parent path, tag and number. It never drops
        // below 8, so a very deep parent can still produce a full path longer than 255. For
        // example, parent 230 and tag " - Eve-Home" (11) with no number leaves 14 characters.
        int cap = MaxFullPath - parentPathLength - tag.Length - number.Length;
        if (cap < 8) cap = 8;
        // Spaces and dots at the end of a cut core are trimmed, because Windows does not keep them
        // at the end of a name segment.
        if (core.Length > cap) core = core[..cap].TrimEnd(' ', '.');
        if (core.Length == 0) core = "folder";
        return core + tag + number;
    }

    private static string Fit(string core, string tag, string number, string ext, int folderPathLength)
    {
        // Same arithmetic as FitFolder, with the extension also taken from the room. For example,
        // folder 200, tag 11, " (2)" 4 and ".exif" 5 leave 35 characters for the core.
        int cap = MaxFullPath - folderPathLength - tag.Length - number.Length - ext.Length;
        if (cap < 8) cap = 8;
        if (core.Length > cap) core = core[..cap].TrimEnd(' ', '.');
        if (core.Length == 0) core = "file";
        return core + tag + number + ext;
    }

    /// <summary>Recover the original name from a clash name, or null when it is not one.</summary>
    public static string? OriginalOfSyncthingCopy(string fileName)
        => FloSyncConflicts.TryParse(fileName)?.OriginalFileName;
}
