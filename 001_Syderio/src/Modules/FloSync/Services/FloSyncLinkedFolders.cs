namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Company folders linked in place: a computer keeps the folder where it already was instead of
/// on the drive, recorded in the folder's entry under the computer's id.
/// </summary>
public static class FloSyncLinkedFolders
{
    /// <summary>Where this computer keeps a folder: its linked place when it has one, else the drive.</summary>
    public static string PathFor(FloSyncSite site, FloSyncFolder entry, string? deviceId) =>
        entry.LocalPathFor(deviceId ?? "") ?? site.FolderPathFor(entry);

    /// <summary>The company folders linked in place on this computer.</summary>
    public static List<FloSyncFolder> LinkedOn(IEnumerable<FloSyncFolder>? entries, string? deviceId) =>
        string.IsNullOrWhiteSpace(deviceId)
            ? new List<FloSyncFolder>()
            : FloSyncFolders.CompanyFolders(entries).Where(f => f.LocalPathFor(deviceId) != null).ToList();

    /// <summary>
    /// A folder this computer may link, as one full path, or null with the reason: a folder on a
    /// drive of this computer, not a drive itself, and not a system or program folder.
    /// </summary>
    public static string? NormalizeLocalPath(string? path, out string why)
    {
        why = "";
        if (string.IsNullOrWhiteSpace(path)) { why = "Choose a folder."; return null; }
        var p = path.Trim().Replace('/', '\\');
        if (p.StartsWith(@"\\", StringComparison.Ordinal) || p.Length < 3 || p[1] != ':' || !char.IsAsciiLetter(p[0]) || p[2] != '\\')
        {
            why = "Choose a folder on a drive of this PC, not a network place.";
            return null;
        }
        if (p.Contains("..", StringComparison.Ordinal)) { why = "Choose the folder itself."; return null; }
        p = p.TrimEnd('\\');
        if (p.Length <= 2) { why = "Choose a folder, not a whole drive."; return null; }
        if (IsUnsafeLocation(p))
        {
            why = "That is a system or program folder, or a folder FloSync itself uses. Choose one of your own folders.";
            return null;
        }
        return char.ToUpperInvariant(p[0]) + p[1..];
    }

    /// <summary>
    /// True for a place that must never be linked: a drive itself, Windows and program folders,
    /// application data, the top of a user's profile, Syderio's own folder and the Flo drive.
    /// </summary>
    public static bool IsUnsafeLocation(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return true;
        string full;
        try { full = Path.GetFullPath(path.Trim()).TrimEnd('\\', '/'); }
        catch { return true; }
        if (full.Length <= 2 || full == Path.GetPathRoot(full)?.TrimEnd('\\', '/')) return true;

        bool Inside(string? root) =>
            !string.IsNullOrWhiteSpace(root)
            && (string.Equals(full, root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(root.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(root.TrimEnd('\\', '/') + "\\", StringComparison.OrdinalIgnoreCase));

        foreach (var special in new[]
        {
            Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonApplicationData,
            Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData,
        })
            if (Inside(Environment.GetFolderPath(special))) return true;
        if (Inside(AppContext.BaseDirectory) || Inside(CompanyDrive.Current.DesktopRoot + "\\")) return true;

        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return !string.IsNullOrWhiteSpace(profile)
            && string.Equals(full, profile.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
    }
}
