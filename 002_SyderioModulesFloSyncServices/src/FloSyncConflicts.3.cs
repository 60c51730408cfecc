using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Syderio.Modules.FloSync.Services;

public sealed record FloSyncConflictName(string BaseName, string Ext, DateTime Time, string ShortId)
{
    public string OriginalFileName => BaseName + Ext;
}

public sealed record FloSyncConflictCopy(string RelPath, string ClearName, string OriginalName, string Key, string FolderId = "", string FolderName = "");

public static partial class FloSyncConflicts
{
    /// <summary>
    /// Matches the sync engine's raw conflict name: base, date (8 digits), time (6 digits), a
    /// 7-character id from A-Z and 2-7, then an optional extension with no dot inside it.
    /// </summary>
    private static readonly Regex Raw = new(
        @"^(?<base>.+)\.sync-conflict-(?<d>\d{8})-(?<t>\d{6})-(?<id>[A-Z2-7]{7})(?<ext>\.[^.]*)?$",
        RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches names produced by BuildClearName, including an optional " (n)" suffix added by
    /// MakeUnique, so renamed copies are still recognised and not renamed again.
    /// </summary>
    private static readonly Regex Clear = new(
        @"^(?<base>.+) \(conflict copy, main file has edit from (?<who>.+), (?<stamp>\d{1,2} [A-Za-z]{3} \d{2}\.\d{2})\)(?: \(\d+\))?(?<ext>\.[^.]*)?$",
        RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant);

    public const string ClearMarker = " (conflict copy, main file has edit from ";
    public const string FallbackWho = "another PC";

    public static FloSyncConflictName? TryParse(string fileName)
    {
        if (string.IsNullOrEmpty(fileName)) return null;
        var m = Raw.Match(fileName);
        if (!m.Success) return null;
        // The regex only checks digit counts, so an impossible date such as month 13 is rejected
        // here and the name is treated as not a conflict copy.
        if (!DateTime.TryParseExact(m.Groups["d"].Value + m.Groups["t"].Value, "yyyyMMddHHmmss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)) return null;
        return new FloSyncConflictName(m.Groups["base"].Value,
            m.Groups["ext"].Success ? m.Groups["ext"].Value : "", time, m.Groups["id"].Value);
    }

    public static bool IsClearName(string fileName)
        => !string.IsNullOrEmpty(fileName) && Clear.IsMatch(fileName);

    /// <summary>
    /// Minute precision only, e.g. 2024-03-05 14:07:09 gives "5 Mar 14.07"; KeyOf relies on this
    /// same text to pair raw and clear names.
    /// </summary>
    private static string Stamp(DateTime t)
        => t.ToString("d MMM HH'.'mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Replaces invalid and control characters with spaces, collapses whitespace, drops trailing
    /// dots, then cuts to maxLength; the result can be empty.
    /// </summary>
    public static string SanitizePart(string s, int maxLength = 40)
    {
        var bad = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(s.Length);
        foreach (var c in s) sb.Append(Array.IndexOf(bad, c) >= 0 || c < ' ' ? ' ' : c);
        var t = Regex.Replace(sb.ToString(), @"\s+", " ").Trim().TrimEnd('.');
        if (t.Length > maxLength) t = t[..maxLength].TrimEnd();
        return t;
    }

    public static string WhoFor(string shortId, IEnumerable<FloSyncDeviceView>? devices)
    {
        if (devices is not null && shortId.Length > 0)
        {
            foreach (var d in devices)
            {
                if (string.IsNullOrWhiteSpace(d.Name) || string.IsNullOrEmpty(d.DeviceId)) continue;
                // The short id is a prefix of the full device id, so the first named device whose
                // id starts with it wins.
                if (!d.DeviceId.StartsWith(shortId, StringComparison.OrdinalIgnoreCase)) continue;
                var who = SanitizePart(d.Name);
                if (who.Length > 0) return who;
            }
        }
        return FallbackWho;
    }

    public static string BuildClearName(FloSyncConflictName c, IEnumerable<FloSyncDeviceView>? devices)
    {
        var who = WhoFor(c.ShortId, devices);
        // An extension holding invalid file name characters is dropped rather than sanitised.
        var ext = c.Ext.Length > 0 && c.Ext.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 ? c.Ext : "";
        var baseName = SanitizePart(c.BaseName, 150);
        // Keeps a non-empty base when sanitising removes everything.
        if (baseName.Length == 0) baseName = "File";
        return baseName + ClearMarker + who + ", " + Stamp(c.Time) + ")" + ext;
    }

    /// <summary>
    /// Tries " (2)" up to " (999)" before the extension, then falls back to a random six-character
    /// suffix, which is not itself checked against exists.
    /// </summary>
    public static string MakeUnique(string name, Func<string, bool> exists)
    {
        if (!exists(name)) return name;
        var ext = ExtensionOf(name);
        var baseName = name[..(name.Length - ext.Length)];
        for (var i = 2; i < 1000; i++)
        {
            var candidate = baseName + " (" + i + ")" + ext;
            if (!exists(candidate)) return candidate;
        }
        return baseName + " (" + Guid.NewGuid().ToString("N")[..6] + ")" + ext;
    }

    /// <summary>
    /// For clear names the regex extension is used, because Path.GetExtension would also work on
    /// names whose base contains dots.
    /// </summary>
    private static string ExtensionOf(string name)
        => Clear.Match(name) is { Success: true } m
            ? (m.Groups["ext"].Success ? m.Groups["ext"].Value : "")
            : Path.GetExtension(name);

    public static bool IsOwnCopy(string ownDeviceId, string shortId)
        => !string.IsNullOrEmpty(ownDeviceId) && shortId.Length > 0
           && ownDeviceId.StartsWith(shortId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Gives the raw copy and its renamed clear copy the same lowercase key
    /// "dir\original.ext|stamp", so one conflict is listed once whichever name is on disk.
    /// </summary>
    public static string? KeyOf(string relPath)
    {
        if (string.IsNullOrEmpty(relPath)) return null;
        var rel = relPath.Replace('/', '\\').TrimEnd('\\');
        var cut = rel.LastIndexOf('\\');
        var dir = cut >= 0 ? rel[..(cut + 1)] : "";
        var file = cut >= 0 ? rel[(cut + 1)..] : rel;

        if (TryParse(file) is { } c)
            return (dir + c.OriginalFileName + "|" + Stamp(c.Time)).ToLowerInvariant();

        if (Clear.Match(file) is { Success: true } m)
            return (dir + m.Groups["base"].Value + (m.Groups["ext"].Success ? m.Groups["ext"].Value : "")
                    + "|" + m.Groups["stamp"].Value).ToLowerInvariant();

        return null;
    }

    public static string? OriginalNameOf(string relPath)
    {
        if (string.IsNullOrEmpty(relPath)) return null;
        var file = Path.GetFileName(relPath.Replace('/', '\\').TrimEnd('\\'));
        if (TryParse(file) is { } c) return c.OriginalFileName;
        if (Clear.Match(file) is not { Success: true } m) return null;
        return m.Groups["base"].Value + (m.Groups["ext"].Success ? m.Groups["ext"].Value : "");
    }

    public static string? ClearNameOf(string relPath, IEnumerable<FloSyncDeviceView>? devices)
    {
        if (string.IsNullOrEmpty(relPath)) return null;
        var file = Path.GetFileName(relPath.Replace('/', '\\').TrimEnd('\\'));
        if (TryParse(file) is { } raw) return BuildClearName(raw, devices);
        if (IsClearName(file)) return file;
        return null;
    }
}
