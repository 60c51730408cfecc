using System;
using System.Collections.Generic;
using System.IO;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Das neue Modell hat mehrere verwaltete Ordner je Standort.
/// Löschen, Reparatur und interne Ablagen müssen deshalb gegen den passenden
/// Ordner des Standorts geprüft werden, nicht mehr gegen einen festen Pfad.
/// </summary>
public static class FloSyncPathGuard
{
    /// <summary>
    /// Alter Einzelordner-Vertrag: Vergleich mit dem festen Ordnerpfad des Arbeitsplatzes.
    /// </summary>
    public static bool IsAllowedFolderPath(string path) =>
        string.Equals(FloSyncSite.Normalize(path),
            CompanyDrive.Current.DesktopFolderPath,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>Prüfung gegen den lokal gekoppelten Standort.</summary>
    public static bool IsAllowedFolderPath(string path, FloSyncSite site)
    {
        var selected = FloSyncSite.Normalize(path);
        // The site folder must both normalize and be a known folder path; otherwise nothing is
        // allowed.
        if (selected is null
            || FloSyncSite.Normalize(site.FolderPath) is not { } expected
            || !FloSyncSite.IsKnownFolderPath(site.FolderPath)) return false;

        return string.Equals(selected, expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Prüfung gegen den konsistenten Standortkatalog. Primärordner und
    /// Zusatzordner sind gleichwertige, aber getrennt verwaltete Ziele.
    /// </summary>
    public static bool IsAllowedFolderPath(
        string path,
        FloSyncSite site,
        IEnumerable<FloSyncFolder> folders)
    {
        var selected = FloSyncSite.Normalize(path);
        // An inconsistent site allows no folder, even one that matches.
        if (selected is null || !site.IsConsistent) return false;

        // Only folders that pass the validity filter count, so an empty or all-invalid list always
        // returns false.
        foreach (var folder in FloSyncFolders.Valid(folders))
        {
            // Each folder's expected path comes from the site, and folders without one are
            // skipped.
            var expected = FloSyncSite.Normalize(site.FolderPathFor(folder));
            if (expected is not null && string.Equals(selected, expected,
                StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Benutzbar nur, wenn die Bewertung gesund ist UND das Ziel im Katalog liegt.
    /// </summary>
    public static bool MayUseFolder(string path, bool healthy,
        FloSyncSite site, IEnumerable<FloSyncFolder> folders)
        => healthy && IsAllowedFolderPath(path, site, folders);

    /// <summary>
    /// Wie der Katalogvergleich; erkennt zusätzlich den lokalen Pfad eines
    /// Firmenordners auf diesem Gerät, sofern der Ort nicht als unsicher gilt.
    /// </summary>
    public static bool IsAllowedFolderPath(string path, FloSyncSite site,
        IEnumerable<FloSyncFolder> folders, string deviceId)
    {
        // A catalog match wins first; device-local paths are only a fallback for company folders.
        if (IsAllowedFolderPath(path, site, folders)) return true;

        var selected = FloSyncSite.Normalize(path);
        if (selected is null || !site.IsConsistent
            || string.IsNullOrWhiteSpace(deviceId)) return false;

        foreach (var folder in FloSyncFolders.CompanyFolders(folders))
        {
            var local = folder.LocalPathFor(deviceId);
            // Folders with no local path on this device are skipped rather than failing the whole
            // check.
            if (local is null) continue;
            var normalized = FloSyncSite.Normalize(local);
            if (normalized is not null
                && string.Equals(selected, normalized, StringComparison.OrdinalIgnoreCase)
                && !FloSyncLinkedFolders.IsUnsafeLocation(local))
                return true;
        }
        return false;
    }

    /// <summary>Gemeinsam benutzbar UND ablagefähig gemäß Ziel-Autorität.</summary>
    public static bool MayUseFolder(string path, bool healthy,
        FloSyncSite site, IEnumerable<FloSyncFolder> folders, string deviceId)
        => healthy && IsAllowedFolderPath(path, site, folders, deviceId);

    /// <summary>
    /// Sichere Neuerstellung: erst prüfen, dann Ordner anlegen.
    /// </summary>
    public static bool EnsureFolderExists(
        string path,
        bool healthy,
        FloSyncSite site,
        IEnumerable<FloSyncFolder> folders,
        Action<string>? create = null)
    {
        if (!MayUseFolder(path, healthy, site, folders)) return false;
        // Creation uses the trimmed input, not the normalized value that was compared.
        var normalized = path.Trim().TrimEnd('\\');
        (create ?? (p => Directory.CreateDirectory(p))).Invoke(normalized);
        return true;
    }

    /// <summary> Erlaubt ist NUR der Store des Standorts, 1:1.
    /// Andere Pfade sind absichtlich verboten. </summary>
    public static bool IsAllowedStorePath(string path, FloSyncSite site)
    {
        var selected = FloSyncSite.Normalize(path);
        var expected = FloSyncSite.Normalize(site.StoreFolderPath);
        if (selected is null || expected is null
            || site.Kind != FloSyncSiteKind.NetworkShare) return false;
        // Der Store des Standorts muss der Store des Arbeitsplatzes sein.
        if (!string.Equals(expected, CompanyDrive.Current.DesktopStorePath,
            StringComparison.OrdinalIgnoreCase)) return false;
        // Both checks are needed: the site store must be the workstation store, and the path must
        // be that same store.
        return string.Equals(selected, expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary> Der Papierkorbort ist nur der Papierkorbordner des Standorts,
    /// sofern er dem des Arbeitsplatzes (CompanyDrive.DesktopRecycleRoot) entspricht, 1:1. </summary>
    public static bool IsAllowedRecycleRoot(string path, FloSyncSite site)
    {
        var selected = FloSyncSite.Normalize(path);
        var expected = FloSyncSite.Normalize(site.RecycleFolder);
        if (selected is null || expected is null
            || site.Kind != FloSyncSiteKind.NetworkShare) return false;
        // Nur mit anerkanntem Basisordner, siehe IsAllowedStorePath.
        if (!string.Equals(expected, CompanyDrive.Current.DesktopRecycleRoot,
            StringComparison.OrdinalIgnoreCase)) return false;
        // Same two-step rule as the store: site recycle folder equals the workstation's, and the
        // path equals it.
        return string.Equals(selected, expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Nur der alte interne Stammordner des Arbeitsplatzes, und nur
    /// wenn der Store des Standorts anerkannt ist.</summary>
    public static bool IsAllowedInternalRoot(string path, FloSyncSite site)
    {
        var selected = FloSyncSite.Normalize(path);
        var expected = FloSyncSite.Normalize(site.StoreFolderPath);
        if (selected is null || expected is null
            || site.Kind != FloSyncSiteKind.NetworkShare) return false;
        // Nur mit anerkanntem Basisordner, siehe IsAllowedStorePath.
        if (!string.Equals(expected, CompanyDrive.Current.DesktopStorePath,
            StringComparison.OrdinalIgnoreCase)) return false;
        // The site store only gates this check; the path itself must equal the workstation's
        // legacy internal root, not the site store.
        return string.Equals(selected, CompanyDrive.Current.LegacyInternalRoot,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Benutzbar nur bei gesunder Bewertung und anerkanntem Store-Pfad.</summary>
    public static bool MayUseStore(string path, bool healthy, FloSyncSite site)
        => healthy && IsAllowedStorePath(path, site);

    /// <summary>Sicheres Anlegen: erst prüfen, dann Store-Ordner anlegen.</summary>
    public static bool EnsureStoreExists(string path, bool healthy,
        FloSyncSite site, Action<string>? create = null)
    {
        if (!MayUseStore(path, healthy, site)) return false;
        var normalized = path.Trim().TrimEnd('\\');
        (create ?? (p => Directory.CreateDirectory(p))).Invoke(normalized);
        return true;
    }

    /// <summary> Alter Einzelordner-Vertrag: gesunde Bewertung UND fester
    /// Ordnerpfad des Arbeitsplatzes. </summary>
    public static bool MayUseFolder(string path, bool qHealthy)
        => qHealthy && IsAllowedFolderPath(path);

    /// <summary>Prüfung gegen den lokal gekoppelten Standort, nur bei
    /// gesunder Bewertung.</summary>
    public static bool MayUseFolder(string path, bool healthy,
        FloSyncSite site)
        => healthy && IsAllowedFolderPath(path, site);

    /// <summary>
    /// The path is checked against the locally paired site first, then created; a failed check
    /// creates nothing.
    /// </summary>
    public static bool EnsureFolderExists(string path, bool healthy,
        FloSyncSite site, Action<string>? create = null)
    {
        if (!MayUseFolder(path, healthy, site)) return false;
        var normalized = path.Trim().TrimEnd('\\');
        (create ?? (p => Directory.CreateDirectory(p))).Invoke(normalized);
        return true;
    }

    /// <summary>
    /// Uses the old single-folder contract, so only the workstation's fixed folder path can be
    /// created.
    /// </summary>
    public static bool EnsureFolderExists(string path, bool qHealthy,
        Action<string>? create = null)
    {
        if (!MayUseFolder(path, qHealthy)) return false;
        var normalized = path.Trim().TrimEnd('\\');
        (create ?? (p => Directory.CreateDirectory(p))).Invoke(normalized);
        return true;
    }

    /// <summary>
    /// The file must lie directly in the workstation's registry folder.
    /// </summary>
    public static bool IsAllowedRegistryFile(string path)
        => IsInRegistryFolder(path, CompanyDrive.Current.DesktopRegistryFolder);

    /// <summary>
    /// Nur Dateien direkt im bekannten Registerordner des Standorts.
    /// </summary>
    public static bool IsAllowedRegistryFile(string path, FloSyncSite site)
        => FloSyncSite.IsKnownRegistryFolder(site.RegistryFolder)
           && IsInRegistryFolder(path, site.RegistryFolder);

    private static bool IsInRegistryFolder(string path, string registryFolder)
    {
        // Empty or whitespace paths are rejected before GetFullPath, which would throw or resolve
        // them to the current directory.
        if (string.IsNullOrWhiteSpace(path)) return false;
        string full;
        // Path.GetFullPath resolves "..", so "C:\Reg\..\x.json" is judged by where it ends up, not
        // by its text; invalid paths throw and are rejected.
        try { full = Path.GetFullPath(path); } catch { return false; }
        // The trailing backslash stops a sibling folder that shares the prefix from matching, e.g.
        // "C:\Reg" must not accept "C:\Registry2\a.json".
        var folderPrefix = registryFolder.TrimEnd('\\') + "\\";
        // Only direct children pass: with folder "C:\Reg", "C:\Reg\a.json" is allowed,
        // "C:\Reg\sub\a.json" is not.
        return full.StartsWith(folderPrefix, StringComparison.OrdinalIgnoreCase)
            && full.IndexOf('\\', folderPrefix.Length) < 0;
    }
}
