namespace Syderio.Services;


using System.IO;
using Syderio.Services.DesktopUpdate;

/// <summary>
/// Detecting a stripped-down install that never received the Excel/PDF
/// libraries, and correcting the version it reports for that.
/// </summary>
public static class FloDriveEdition
{
    /// <summary>
    /// The libraries a stripped-down install leaves out: the Excel writer and
    /// the PDF reader.
    /// </summary>
    public static readonly IReadOnlyList<string> LeftOutLibraries = new[]
    {
        "ClosedXML.dll", "ClosedXML.Parser.dll", "ExcelNumberFormat.dll", "SixLabors.Fonts.dll", "RBush.dll",
        "DocumentFormat.OpenXml.dll", "DocumentFormat.OpenXml.Framework.dll",
        "UglyToad.PdfPig.dll", "UglyToad.PdfPig.Core.dll", "UglyToad.PdfPig.DocumentLayoutAnalysis.dll",
        "UglyToad.PdfPig.Fonts.dll", "UglyToad.PdfPig.Package.dll",
        "UglyToad.PdfPig.Tokenization.dll", "UglyToad.PdfPig.Tokens.dll",
    };

    /// <summary>
    /// Checked once per process on first use; files added or removed later are not seen until
    /// restart.
    /// </summary>
    private static readonly Lazy<bool> _runningComplete = new(() =>
        IsComplete(AppContext.BaseDirectory));

    /// <summary>
    /// Whether the install in <paramref name="appFolder"/> has every library
    /// in <see cref="LeftOutLibraries"/>. A missing folder, or a folder
    /// without Syderio.dll, is not judged and counts as complete.
    /// </summary>
    public static bool IsComplete(string? appFolder, Func<string, bool>? fileExists = null)
    {
        if (string.IsNullOrWhiteSpace(appFolder)) return true;
        // The directory check runs only against the real disk, so an injected fileExists is judged
        // on files alone.
        var byDisk = fileExists is null;
        fileExists ??= File.Exists;
        try
        {
            if (byDisk && !Directory.Exists(appFolder)) return true;
            // Without Syderio.dll the folder is not an install of this app, so it is not marked
            // incomplete.
            if (!fileExists(System.IO.Path.Combine(appFolder, "Syderio.dll"))) return true;
            foreach (var lib in LeftOutLibraries)
                if (!fileExists(System.IO.Path.Combine(appFolder, lib))) return false;
            return true;
        }
        catch { return true; }
    }

    /// <summary>
    /// Whether the running install is complete.
    /// </summary>
    public static bool RunningInstallIsComplete => _runningComplete.Value;

    /// <summary>
    /// The version to report for an install: the real one when complete,
    /// otherwise one step older, so an update to the same version still
    /// brings the missing libraries. A version that cannot be parsed, or that
    /// has nothing older, is returned as it is.
    /// </summary>
    public static string EffectiveInstalledVersion(string realVersion, bool complete)
    {
        if (complete) return realVersion;
        if (!UpdateVersionPolicy.TryParseNormalizedVersion(realVersion, out var v) || v is null)
            return realVersion;                            // Not ours to adjust - show what we know.
        var older = OneStepOlder(v);
        return older == v ? realVersion : older.ToString();
    }

    /// <summary>
    /// The version immediately before this one - revision down, then build,
    /// then minor, then major, a zero going to 65535.
    /// </summary>
    public static Version OneStepOlder(Version v)
    {
        // Missing components read as -1 in Version; clamping makes 1.2 behave as 1.2.0.0.
        var build = Math.Max(0, v.Major);
        var minor = Math.Max(0, v.Minor);
        var rev    = Math.Max(0, v.Build);
        var extra  = Math.Max(0, v.Revision);
        if (extra > 0)   return new Version(build, minor, rev, extra - 1);
        if (rev   > 0)   return new Version(build, minor, rev - 1, 65535);
        if (minor > 0)   return new Version(build, minor - 1, 65535, 65535);
        if (build > 0)   return new Version(build - 1, 65535, 65535, 65535);
        return new Version(0, 0, 0, 0);                    // The floor; nothing earlier exists.
    }

    /// <summary>
    /// The product version of the installed program, corrected for a
    /// stripped-down install.
    /// </summary>
    public static string ReadEffectiveInstalledVersion(string installedExePath)
    {
        var raw = InstallerVerifier.ReadProductVersion(installedExePath);
        string? folder = null;
        // A path GetDirectoryName rejects leaves folder null, which IsComplete treats as complete.
        try { folder = System.IO.Path.GetDirectoryName(installedExePath); } catch { }
        return EffectiveInstalledVersion(raw, IsComplete(folder));
    }
}
