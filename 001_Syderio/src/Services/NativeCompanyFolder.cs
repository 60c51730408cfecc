using System;
using System.IO;
using Syderio.Modules.FloSync.Services;

namespace Syderio.Services;

// The native company folder. A company held in the system folder carries a marker
// and a per user Global area.
//
// The marker is the sign of the new form. Opening a folder that already carries it
// writes nothing.
internal static class NativeCompanyFolder
{
    /// <summary>The marker's place under the company folder.</summary>
    public const string MarkerRelative = @"Company\_areas\native.json";

    /// <summary>The per user Global area's place under the company folder.</summary>
    public const string GlobalRelative = @"Company\Global";

    public static string MarkerPath(string siteRoot) =>
        Path.Combine(SyderioSystemLayout.SystemRoot(siteRoot), MarkerRelative);

    public static string GlobalPath(string siteRoot) =>
        Path.Combine(SyderioSystemLayout.SystemRoot(siteRoot), GlobalRelative);

    /// <summary>True when this company carries the marker and the per user Global area.
    /// Never throws.</summary>
    public static bool IsNativeSite(string? siteRoot,
        Func<string, bool>? fileExists = null, Func<string, bool>? directoryExists = null)
    {
        // Any exception from the injected checks or path building is turned into false, keeping
        // the never-throws promise.
        try
        {
            if (string.IsNullOrWhiteSpace(siteRoot)) return false;
            fileExists ??= File.Exists;
            directoryExists ??= Directory.Exists;
            // Both must hold; a marker without the Global area, or the area without a marker,
            // counts as not native.
            return fileExists(MarkerPath(siteRoot)) && directoryExists(GlobalPath(siteRoot));
        }
        catch { return false; }
    }

    /// <summary>True when a data folder sits in the native layout: the company's home
    /// carries the marker and the per user Global area. Writes nothing.</summary>
    public static bool IsNativeDataFolder(string? dataFolder)
    {
        try
        {
            string? home = SyderioDataLocations.SiteRootOf(dataFolder);
            // A data folder with no resolvable home counts as not native.
            return home != null && IsNativeSite(home);
        }
        catch { return false; }
    }

    /// <summary>
    /// Writes the marker and the per user Global area for a company. Returns <c>null</c>
    /// when the company is in the layout, or the reason it could not be.
    /// </summary>
    public static string? Mark(string siteRoot)
    {
        try
        {
            string realRoot = SyderioSystemLayout.SystemRoot(siteRoot);
            if (!Directory.Exists(realRoot))
                return $"the system folder {realRoot} is not there";
            string markerPath = MarkerPath(siteRoot);
            // Refuse only when no marker exists yet: a company already marked stays accepted even
            // if the general folder later appears, so a second Mark call still succeeds.
            if (!File.Exists(markerPath) && Directory.Exists(SyderioSystemLayout.GeneralRoot(siteRoot)))
                return $"{SyderioSystemLayout.GeneralRoot(siteRoot)} exists on this drive, so this company did not start in the system folder";
            // CreateDirectory does nothing when the folder exists, so these steps repeat without
            // harm.
            Directory.CreateDirectory(GlobalPath(siteRoot));
            Directory.CreateDirectory(Path.GetDirectoryName(markerPath)!);
            // An existing marker is left untouched, so its markedUtc keeps the first marking time
            // and repeat calls write nothing.
            if (!File.Exists(markerPath))
            {
                string doc = $"{{\"native\":true,\"engine\":\"flosync\",\"markedUtc\":\"{DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture)}\"}}";
                // UTF8Encoding(false) writes no byte order mark, so the file starts directly with
                // the opening brace.
                File.WriteAllText(markerPath, doc, new System.Text.UTF8Encoding(false));
            }
            return null;
        }
        catch (Exception tx) { return tx.Message; }
    }
}
