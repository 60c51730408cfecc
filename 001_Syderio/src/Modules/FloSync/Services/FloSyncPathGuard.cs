using System;
using System.Collections.Generic;
using System.IO;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Gates every path the module acts on: a folder, store, recycle root or registry file
/// is used only when it is the one the drive layout, the site or the configuration allows.
/// </summary>
public static class FloSyncPathGuard
{
    /// <summary>
    /// Whether <paramref name="path"/> is the desktop company folder of the current
    /// drive layout. Case and trailing backslashes are ignored; every other
    /// difference in the path is a difference here.
    /// </summary>
    public static bool IsAllowedFolderPath(string path)
    {
        // Only the given path is normalized. DesktopFolderPath is compared exactly as the layout
        // holds it.
        var want = FloSyncSite.Normalize(path);
        return string.Equals(
            want,
            CompanyDrive.Current.DesktopFolderPath,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Whether <paramref name="path"/> is that site's company folder, and the
    /// site actually has one to be compared against.</summary>
    public static bool IsAllowedFolderPath(string path, FloSyncSite site)
    {
        var want = FloSyncSite.Normalize(path);
        // A site without a known folder path allows no path at all.
        if (want is null || !FloSyncSite.IsKnownFolderPath(site.FolderPath)) return false;
        return string.Equals(want, FloSyncSite.Normalize(site.FolderPath),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Whether <paramref name="path"/> is the site's path for any of the valid
    /// <paramref name="folders"/>, on a consistent site.</summary>
    public static bool IsAllowedFolderPath(string path, FloSyncSite site,
        IEnumerable<FloSyncFolder> folders)
    {
        var want = FloSyncSite.Normalize(path);
        // An inconsistent site allows nothing, and only the folders FloSyncFolders.Valid keeps are
        // matched.
        if (want is null || !site.IsConsistent) return false;
        foreach (var f in FloSyncFolders.Valid(folders))
        {
            var where = site.FolderPathFor(f);
            if (string.Equals(want, FloSyncSite.Normalize(where), StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>The folder gate: the drive is healthy and the path is allowed.</summary>
    public static bool MayUseFolder(string path, bool healthy, FloSyncSite site,
        IEnumerable<FloSyncFolder> folders) =>
        healthy && IsAllowedFolderPath(path, site, folders);

    /// <summary>Whether <paramref name="path"/> is allowed as above, or is this device's
    /// local path for one of the company folders and not an unsafe location.
    /// The site must be consistent and the device ID given.</summary>
    public static bool IsAllowedFolderPath(string path, FloSyncSite site,
        IEnumerable<FloSyncFolder> folders, string deviceId)
    {
        // The site's shared path is tried first; this device's local paths are only a second
        // chance.
        if (IsAllowedFolderPath(path, site, folders)) return true;
        var want = FloSyncSite.Normalize(path);
        // A blank device ID allows no local path.
        if (want is null || !site.IsConsistent || string.IsNullOrWhiteSpace(deviceId)) return false;
        foreach (var f in FloSyncFolders.CompanyFolders(folders))
        {
            var where = f.LocalPathFor(deviceId);
            // A match in an unsafe location does not end the search, so another company folder may
            // still allow the path.
            if (where is null
                || !string.Equals(want, FloSyncSite.Normalize(where), StringComparison.OrdinalIgnoreCase)
                || FloSyncLinkedFolders.IsUnsafeLocation(where))
                continue;
            return true;
        }
        return false;
    }

    /// <summary>The folder gate with this device's company folders included.</summary>
    public static bool MayUseFolder(string path, bool healthy, FloSyncSite site,
        IEnumerable<FloSyncFolder> folders, string deviceId) =>
        healthy && IsAllowedFolderPath(path, site, folders, deviceId);

    /// <summary>Runs the one folder-creating step (the create a caller may stub) only when the gate
    /// passes; returns whether it ran, so the caller knows the folder is meant to be there now.</summary>
    public static bool EnsureFolderExists(string path, bool healthy, FloSyncSite site,
        IEnumerable<FloSyncFolder> folders, Action<string>? create = null)
    {
        if (!MayUseFolder(path, healthy, site, folders)) return false;
        // What gets created is the caller's text, trimmed and without a trailing "\", not its
        // normalized form: " Q:\Sub\ " becomes "Q:\Sub".
        var target = path.Trim().TrimEnd('\\');
        (create ?? (s => Directory.CreateDirectory(s)))(target);
        return true;
    }

    /// <summary>
    /// Whether <paramref name="path"/> is the site's store, the site is a desktop site, and
    /// its store is the desktop store of the current drive layout.
    /// </summary>
    public static bool IsAllowedStorePath(string? path, FloSyncSite site)
    {
        var want = FloSyncSite.Normalize(path);
        var have = FloSyncSite.Normalize(site.StoreFolderPath);
        // Only desktop sites have an allowed store; any other kind is refused.
        if (want is null || have is null || site.Kind != FloSyncSiteKind.Desktop) return false;
        // The site's store must also be the layout's desktop store, so a site naming a different
        // store is refused even for that store.
        if (!string.Equals(have, CompanyDrive.Current.DesktopStorePath, StringComparison.OrdinalIgnoreCase))
            return false;
        return string.Equals(want, have, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether <paramref name="path"/> is the site's recycle folder, the site is a desktop
    /// site, and its recycle folder is the desktop recycle root of the current drive layout.
    /// </summary>
    public static bool IsAllowedRecycleRoot(string? path, FloSyncSite site)
    {
        var want = FloSyncSite.Normalize(path);
        var have = FloSyncSite.Normalize(site.RecycleFolder);
        if (want is null || have is null || site.Kind != FloSyncSiteKind.Desktop) return false;
        if (!string.Equals(have, CompanyDrive.Current.DesktopRecycleRoot, StringComparison.OrdinalIgnoreCase))
            return false;
        return string.Equals(want, have, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Whether <paramref name="path"/> is the legacy internal root of the current
    /// drive layout, on a desktop site whose store is the desktop store.</summary>
    public static bool IsAllowedInternalRoot(string? path, FloSyncSite site)
    {
        var want = FloSyncSite.Normalize(path);
        var have = FloSyncSite.Normalize(site.StoreFolderPath);
        if (want is null || have is null || site.Kind != FloSyncSiteKind.Desktop) return false;
        if (!string.Equals(have, CompanyDrive.Current.DesktopStorePath, StringComparison.OrdinalIgnoreCase))
            return false;
        // The store check only qualifies the site. The path itself is compared with the legacy
        // internal root, and only the path is normalized.
        return string.Equals(want, CompanyDrive.Current.LegacyInternalRoot, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The store gate: the drive is healthy and the path is the allowed store.</summary>
    public static bool MayUseStore(string? path, bool healthy, FloSyncSite site) =>
        healthy && IsAllowedStorePath(path, site);

    /// <summary>
    /// <see cref="EnsureFolderExists(string, bool, FloSyncSite, Action{string})"/>'s twin for
    /// the store, with the same stub hook.
    /// </summary>
    public static bool EnsureStoreExists(string? path, bool healthy, FloSyncSite site,
        Action<string>? create = null)
    {
        if (!MayUseStore(path, healthy, site)) return false;
        // This is reached only after the gate has accepted path.
        var target = path!.Trim().TrimEnd('\\');
        (create ?? (s => Directory.CreateDirectory(s)))(target);
        return true;
    }

    // Overloads for the same defined figures, for existing callers.
    public static bool MayUseFolder(string path, bool qHealthy) =>
        qHealthy && IsAllowedFolderPath(path);

    /// <summary>The folder gate against the site's own company folder.</summary>
    public static bool MayUseFolder(string path, bool healthy, FloSyncSite site) =>
        healthy && IsAllowedFolderPath(path, site);

    /// <summary>As <see cref="EnsureFolderExists(string, bool, Action{string})"/> with the
    /// site's binding added, so a path not bound to this site is fenced closed
    /// even when its drive letter is right.</summary>
    public static bool EnsureFolderExists(string path, bool healthy, FloSyncSite site,
        Action<string>? create = null)
    {
        // This is checked against the site's own folder path only, not a folder list.
        if (!MayUseFolder(path, healthy, site)) return false;
        var target = path.Trim().TrimEnd('\\');
        (create ?? (s => Directory.CreateDirectory(s)))(target);
        return true;
    }

    /// <summary>Runs the one folder-creating step (the create a caller may stub) only when
    /// the gate passes; returns whether it ran.</summary>
    public static bool EnsureFolderExists(string path, bool qHealthy, Action<string>? create = null)
    {
        // This is checked against the layout's desktop folder only, with no site involved.
        if (!MayUseFolder(path, qHealthy)) return false;
        var target = path.Trim().TrimEnd('\\');
        (create ?? (s => Directory.CreateDirectory(s)))(target);
        return true;
    }

    /// <summary>Whether <paramref name="path"/> is a file directly inside the desktop
    /// registry folder of the current drive layout, and nothing deeper.</summary>
    public static bool IsAllowedRegistryFile(string? path) =>
        IsInRegistryFolder(path, CompanyDrive.Current.DesktopRegistryFolder);

    /// <summary>The site's own form of it, only when the site records a known
    /// registry folder.</summary>
    public static bool IsAllowedRegistryFile(string? path, FloSyncSite site) =>
        FloSyncSite.IsKnownRegistryFolder(site.RegistryFolder)
        && IsInRegistryFolder(path, site.RegistryFolder);

    private static bool IsInRegistryFolder(string? path, string registryFolder)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        string full;
        // GetFullPath resolves "..", so "devices\..\x" is judged by where it lands. A path it
        // rejects is refused.
        try { full = Path.GetFullPath(path); }
        catch { return false; }
        // Only the path is resolved; registryFolder is compared as given, so it must already be a
        // full path. The added "\" keeps a sibling such as "devices2" out.
        var dir = registryFolder.TrimEnd('\\') + "\\";
        if (!full.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) return false;
        // A device file is directly in the folder, not below it.
        return full.IndexOf('\\', dir.Length) < 0;
    }
}
