/*
 * Tidies sync-conflict copies of installer files in one folder. A copy whose regular installer
 * exists and is at least as new is moved into .stversions and stamped with nowUtc. A copy that is
 * newer, or has no regular file beside it, stays where it is and is counted as kept. A second pass
 * deletes set-aside copies last written more than 30 days before nowUtc. Errors on one file are
 * caught so the others are still handled, and a missing folder gives a zero result.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Syderio.Modules.FloSync.Services;

public static class SyderioInstallerClashCleanup
{
    public static readonly TimeSpan KeepFor = TimeSpan.FromDays(30);

    public const string VersionsFolderName = ".stversions";

    public static readonly IReadOnlyList<string> Stems = new[] { "Syderio-Setup", "FloDrive-Server-Setup", "RestoreFloDrive" };

    /// <summary>
    /// Matches a known stem, the conflict marker, an 8-digit and a 6-digit block, a 7-character tag
    /// and an optional extension: "Syderio-Setup.sync-conflict-11112222-333444-ABC1234.exe" maps to
    /// "Syderio-Setup.exe".
    /// </summary>
    private static readonly Regex Clash = new Regex(
        "^(?<stem>Syderio-Setup|FloDrive-Server-Setup|RestoreFloDrive)" +
        @"\.sync-conflict-\d{8}-\d{6}-[A-Z0-9]{7}(?<ext>\.[^.\\]+)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public sealed record Result(int Moved, int Kept, int Removed);

    public static string? NormalNameOf(string? fileName)
    {
        var m = Clash.Match(fileName ?? "");
        return m.Success ? m.Groups["stem"].Value + m.Groups["ext"].Value : null;
    }

    public static Result Run(string? installerFolder, DateTime nowUtc, Action<string>? log = null)
    {
        int moved = 0, kept = 0, removed = 0;
        try
        {
            if (!Directory.Exists(installerFolder)) return new Result(0, 0, 0);
            var versionsDir = Path.Combine(installerFolder!, VersionsFolderName);

            // The listing is copied with ToList before any file is moved out of the folder.
            foreach (var clash in Directory.EnumerateFiles(installerFolder!, "*.sync-conflict-*", SearchOption.TopDirectoryOnly).ToList())
            {
                try
                {
                    var clashName = Path.GetFileName(clash);
                    var normalName = NormalNameOf(clashName);
                    if (normalName == null) continue;

                    var normal = Path.Combine(installerFolder!, normalName);
                    // An equal write time counts as not newer, so the copy is put aside.
                    if (!File.Exists(normal) || File.GetLastWriteTimeUtc(clash) > File.GetLastWriteTimeUtc(normal))
                    {
                        kept++;
                        continue;
                    }

                    Directory.CreateDirectory(versionsDir);
                    var dest = Path.Combine(versionsDir, clashName);
                    int n = 2;
                    // A name already taken in .stversions gets " (2)", then " (3)" and so on
                    // before the extension, so no earlier copy is overwritten.
                    while (File.Exists(dest))
                    {
                        dest = Path.Combine(versionsDir, Path.GetFileNameWithoutExtension(clashName) +
                                                         " (" + n + ")" + Path.GetExtension(clashName));
                        n++;
                    }
                    File.Move(clash, dest, overwrite: false);
                    // Stamping nowUtc starts the 30-day keep period when the copy is moved, not
                    // from the copy's own earlier write time.
                    try { File.SetLastWriteTimeUtc(dest, nowUtc); } catch { }
                    moved++;
                    log?.Invoke("[FloSync] an old clash copy of an installer was put aside for 30 days: " + clashName +
                                " (the installer " + normalName + " is there and newer or the same).");
                }
                catch (Exception ex)
                {
                    // A failed move counts as kept and is logged; the copy is still in place and
                    // is tried again on the next run.
                    kept++;
                    log?.Invoke("[FloSync] the clash copy " + Path.GetFileName(clash) + " could not be put aside (tried again later): " + ex.Message);
                }
            }

            if (Directory.Exists(versionsDir))
            {
                foreach (var clash in Directory.EnumerateFiles(versionsDir, "*.sync-conflict-*", SearchOption.TopDirectoryOnly).ToList())
                {
                    try
                    {
                        var clashName = Path.GetFileName(clash);
                        // Strips a numbering suffix added when moving, so "...-ABC1234 (2).exe"
                        // becomes "...-ABC1234.exe" and is still recognised; files with other
                        // names are left alone.
                        var core = System.Text.RegularExpressions.Regex.Replace(clashName, @" \(\d+\)(?=\.[^.]+$|$)", "");
                        if (NormalNameOf(core) == null) continue;
                        if (nowUtc - File.GetLastWriteTimeUtc(clash) <= KeepFor) continue;
                        File.Delete(clash);
                        removed++;
                    }
                    catch { }
                }
            }
        }
        catch { }
        return new Result(moved, kept, removed);
    }
}
