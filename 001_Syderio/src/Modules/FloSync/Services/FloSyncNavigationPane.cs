/*
 * Adds a per-user shell folder entry under a fixed CLSID that points at the drive root holding a
 * sync root, and unpins the sync root's own CLSID so only that entry shows in the Explorer
 * navigation pane. OnRegistered, OnUnregistered and ApplyAtStart find the current user's roots and
 * call AfterRegister, RemoveFloDriveEntry, RepairEntry or RemoveAll against HKEY_CURRENT_USER.
 * They ask the shell to refresh only when one of those reports a registry change. The registry
 * helpers take the root key as a parameter and report failure as null or false rather than
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Syderio.Services;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Puts Flo Sync under FloDrive in this Windows account&#39;s navigation pane.
/// FloDrive is a delegate folder shortcut. We never move files into FloDrive.
/// </summary>
public static class FloSyncNavigationPane
{
    /// <summary>Backstage switch. Flip to false if delegate shortcuts are disabled by policy or shell.</summary>
    public const bool NavigationPaneSwitch = true;

    /// <summary>Windows FloDrive delegate folder CLSID.</summary>
    public const string FloDriveClsid = "{5B8CC79E-4552-43DA-A6CD-620D21A77E54}";
    public const string DisplayName = "FloDrive";
    public const string DelegateFolderClsid = "{0E5AAE11-A475-4c5b-AB00-C66DE400274E}";
    public const string PinValue = "System.IsPinnedToNameSpaceTree";
    /// <summary>
    /// These paths are opened relative to the root key passed in; the entry points pass
    /// HKEY_CURRENT_USER.
    /// </summary>
    public const string ClsidRoot = @"Software\Classes\CLSID";
    public const string NameSpaceKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace";
    public const string HideDesktopIconsKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel";

    private const int ShcneAssocChanged = 0x08000000;
    private const uint ShcnfIdList = 0;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

    /// <summary>
    /// The explorer switch is fixed to true here, so Enabled follows NavigationPaneSwitch alone.
    /// </summary>
    public static bool Enabled => EnabledFor(NavigationPaneSwitch, true);

    public static bool EnabledFor(bool navigationSwitch, bool explorerSwitch) => navigationSwitch && explorerSwitch;

    /// <summary>The folder the sync root mirrors. FloDrive points at the drive root.</summary>
    public static string? TargetFor(string? rootPath)
    {
        // Returns the drive root of the resolved path, e.g. "D:\Sync\Work" gives "D:\". A root
        // starting with \\ yields null, so UNC roots never get an entry, and so does any exception
        // while resolving.
        try
        {
            var full = Path.GetFullPath(rootPath!);
            var drive = Path.GetPathRoot(full);
            return string.IsNullOrEmpty(drive) || drive.StartsWith(@"\\", StringComparison.Ordinal) ? null : drive;
        }
        catch { return null; }
    }

    public static bool SameFolder(string? a, string? b)
    {
        // An empty left side never matches, so two null or blank paths are not treated as the same
        // folder.
        var left = NormalizePath(a);
        var right = NormalizePath(b);
        return left.Length > 0 && string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Find our sync root CLSID. Namespace id first, then the target folder.</summary>
    public static string? FindSyncRootClsid(RegistryKey root, string? rootPath, string? namespaceClsid)
    {
        try
        {
            // The namespace CLSID is used first, but only if its key exists under this root.
            // FloDrive's own CLSID is excluded here and in the scan, because its TargetFolderPath
            // is a drive root and could otherwise be returned as the sync root.
            using var clsidRoot = root.OpenSubKey(ClsidRoot);
            if (clsidRoot is null) return null;
            if (!string.IsNullOrWhiteSpace(namespaceClsid) && !IsFloDrive(namespaceClsid))
            {
                using var direct = clsidRoot.OpenSubKey(namespaceClsid.Trim());
                if (direct is not null) return namespaceClsid.Trim();
            }

            foreach (var clsid in clsidRoot.GetSubKeyNames())
            {
                if (IsFloDrive(clsid)) continue;
                try
                {
                    using var instance = clsidRoot.OpenSubKey(clsid + @"\Instance\InitPropertyBag");
                    // The raw value is read unexpanded, and SameFolder expands environment
                    // variables itself, so a stored %VAR% path still compares against rootPath.
                    var target = instance?.GetValue("TargetFolderPath", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                    if (target is null || !SameFolder(target, rootPath)) continue;
                    return clsid;
                }
                catch { /* skip unreadable CLSID */ }
            }
        }
        catch { /* HKCU key may be absent */ }
        return null;
    }

    private static bool IsFloDrive(string? clsid)
        => string.Equals(clsid?.Trim(), FloDriveClsid, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Set pin on the sync root CLSID only. Turning it off lets FloDrive hold Sync in the pane.
    /// </summary>
    public static bool SetPinned(RegistryKey root, string clsid, bool pinned)
    {
        try
        {
            // Returns false both when the CLSID key is missing and when the DWORD already holds
            // the wanted value, so true means a write happened.
            using var key = root.OpenSubKey(ClsidRoot + @"\" + clsid, writable: true);
            if (key is null) return false;
            int value = pinned ? 1 : 0;
            if (key.GetValue(PinValue) is int existing && existing == value) return false;
            key.SetValue(PinValue, value, RegistryValueKind.DWord);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Create or refresh our CLSID as a real delegate folder view under FloDrive.</summary>
    public static bool EnsureFloDriveEntry(RegistryKey root, string target, string iconResource)
    {
        // Each Set reports whether it wrote, and the results are ORed, so a rerun on an unchanged
        // registry returns false and skips the shell refresh. An exception stops the remaining
        // writes.
        bool changed = false;
        try
        {
            using (var key = root.CreateSubKey(ClsidRoot + @"\" + FloDriveClsid))
            {
                changed |= Set(key, "", DisplayName, RegistryValueKind.String);
                changed |= Set(key, PinValue, 1, RegistryValueKind.DWord);
                changed |= Set(key, "SortOrderIndex", 0x42, RegistryValueKind.DWord);

                using (var k = key.CreateSubKey("DefaultIcon"))
                    changed |= Set(k, "", iconResource, RegistryValueKind.ExpandString);

                using (var k = key.CreateSubKey("InProcServer32"))
                    changed |= Set(k, "", @"%SystemRoot%\system32\shell32.dll", RegistryValueKind.ExpandString);

                using (var k = key.CreateSubKey("Instance"))
                    changed |= Set(k, "CLSID", DelegateFolderClsid, RegistryValueKind.String);

                using (var k = key.CreateSubKey("Instance\\InitPropertyBag"))
                {
                    changed |= Set(k, "Attributes", 17, RegistryValueKind.DWord);
                    changed |= Set(k, "TargetFolderPath", target, RegistryValueKind.ExpandString);
                }

                using (var k = key.CreateSubKey("ShellFolder"))
                {
                    changed |= Set(k, "FolderValueFlags", 40, RegistryValueKind.DWord);
                    changed |= Set(
                        k,
                        "Attributes",
                        unchecked((int)0xF080004D),
                        RegistryValueKind.DWord);
                }
            }

            // Besides the CLSID definition, the entry is listed under the Desktop namespace key
            // and flagged under HideDesktopIcons, so the shell shows it in the pane rather than as
            // a desktop icon.
            using (var key = root.CreateSubKey(NameSpaceKey + @"\" + FloDriveClsid))
                changed |= Set(key, "", DisplayName, RegistryValueKind.String);

            using (var key = root.CreateSubKey(HideDesktopIconsKey))
                changed |= Set(key, FloDriveClsid, 1, RegistryValueKind.DWord);
        }
        catch { }
        return changed;
    }

    private static bool Set(RegistryKey k, string name, object value, RegistryValueKind kind)
    {
        // The stored value is compared unexpanded and its kind is checked too, so a String holding
        // the same text as a wanted ExpandString is rewritten. For example, an existing DWORD 1
        // with wanted value 1 of kind DWord returns false without writing.
        var existing = k.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (existing is not null && Equals(existing, value) && k.GetValueKind(name) == kind) return false;
        k.SetValue(name, value, kind);
        return true;
    }

    /// <summary>Remove our FloDrive entry. Sync pin is never forced on.</summary>
    public static bool RemoveFloDriveEntry(RegistryKey root)
    {
        bool changed = false;
        try
        {
            // Each key's presence is checked before deletion so the result says whether anything
            // existed. Deleting with throwOnMissingSubKey false makes a repeated removal a no-op,
            // and separate try blocks keep one failure from blocking the other removals.
            using (var key = root.OpenSubKey(ClsidRoot + @"\" + FloDriveClsid))
                changed |= key is not null;
            root.DeleteSubKeyTree(ClsidRoot + @"\" + FloDriveClsid, throwOnMissingSubKey: false);
        }
        catch { }
        try
        {
            using (var key = root.OpenSubKey(NameSpaceKey + @"\" + FloDriveClsid))
                changed |= key is not null;
            root.DeleteSubKeyTree(NameSpaceKey + @"\" + FloDriveClsid, throwOnMissingSubKey: false);
        }
        catch { }
        try
        {
            using var key = root.OpenSubKey(HideDesktopIconsKey, writable: true);
            key?.DeleteValue(FloDriveClsid, throwOnMissingValue: false);
        }
        catch { }
        return changed;
    }

    /// <summary>One place for register and start repair. Unpin Sync, add FloDrive under the drive.</summary>
    public static bool AfterRegister(RegistryKey root, string? rootPath, string? namespaceClsid, string iconResource)
    {
        bool changed = false;
        // The two steps are independent. If the sync root CLSID cannot be found, the entry is
        // still written, and a null target skips only the entry.
        string? syncClsid = FindSyncRootClsid(root, rootPath, namespaceClsid);
        if (syncClsid is not null) changed |= SetPinned(root, syncClsid, pinned: false);

        var target = TargetFor(rootPath);
        if (target is not null) changed |= EnsureFloDriveEntry(root, target, iconResource);
        return changed;
    }

    public static bool RemoveAll(RegistryKey root, IEnumerable<(string RootPath, string? Namespace)> ourRoots)
    {
        // Reverses AfterRegister: the entry is dropped, then each root's CLSID is pinned again.
        // Roots whose CLSID cannot be found are skipped.
        bool changed = RemoveFloDriveEntry(root);
        foreach (var (path, ns) in ourRoots)
        {
            var clsid = FindSyncRootClsid(root, path, ns);
            if (clsid is not null) changed |= SetPinned(root, clsid, pinned: true);
        }
        return changed;
    }

    public static string DefaultIcon()
    {
        try
        {
            // Uses an icon file beside the application binaries, falling back to the registrar's
            // icon when the file is absent or the check throws.
            var icon = Path.Combine(AppContext.BaseDirectory, "flo.ico");
            if (File.Exists(icon)) return icon;
        }
        catch { }
        return FloSyncExplorerRegistrar.DefaultIcon();
    }

    public static string? NamespaceClsidOf(string id)
    {
        // Reads the root's namespace CLSID from the machine-wide SyncRootManager key; a missing
        // key or a non-string value gives null.
        try { using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager\" + id); return k?.GetValue("NamespaceCLSID") as string; }
        catch { return null; }
    }

    public static List<(string RootPath, string? Namespace)> OurRoots(string providerName)
    {
        var list = new List<(string, string?)>();
        // Without a user SID the list is empty, which makes OnUnregistered remove the entry.
        var sid = SyncRootShell.CurrentUserSid();
        if (sid is null) return list;
        foreach (var (id, rootPath) in SyncRootShell.ReadRegistry(sid))
            if (rootPath is not null && SyncRootShell.IsOurs(id, providerName, sid))
                list.Add((rootPath, NamespaceClsidOf(id)));
        return list;
    }

    public static bool IsOnFloDrive(string? rootPath)
        => SameFolder(TargetFor(rootPath), CompanyDrive.Current.DesktopRoot + @"\");

    /// <summary>Just after Register. Only FloDrive roots. Other drives are left alone.</summary>
    public static void OnRegistered(string id, string? rootPath)
    {
        // A disabled switch or a root on another drive returns before any registry access.
        if (!Enabled || !IsOnFloDrive(rootPath)) return;
        try
        {
            if (AfterRegister(Registry.CurrentUser, rootPath, NamespaceClsidOf(id), DefaultIcon()))
                NotifyShell();
        }
        catch { }
    }

    public static void OnUnregistered(string providerName)
    {
        try
        {
            // The entry serves all of the provider's roots, so it is removed only once none
            // remain. Count is checked first, so nothing is deleted while a root is still
            // registered.
            if (OurRoots(providerName).Count == 0 && RemoveFloDriveEntry(Registry.CurrentUser))
                NotifyShell();
        }
        catch { }
    }

    public static void ApplyAtStart(string providerName)
    {
        try
        {
            var ours = OurRoots(providerName);
            // When enabled, the entry is repaired for company-drive roots. When disabled, every
            // root is pinned again and the entry removed, so turning the switch off undoes an
            // earlier start.
            if (Enabled
                    ? RepairEntry(Registry.CurrentUser, ours, DefaultIcon())
                    : RemoveAll(Registry.CurrentUser, ours))
                NotifyShell();
        }
        catch { }
    }

    public static bool RepairEntry(
        RegistryKey root,
        IEnumerable<(string RootPath, string? Namespace)> ourRoots,
        string iconResource)
    {
        // Roots on other drives are ignored, and with none left the entry is neither created nor
        // refreshed. Unlike AfterRegister, the target is the company desktop root rather than each
        // root's own drive.
        var fromFloDrive = ourRoots.Where(r => IsOnFloDrive(r.RootPath)).ToList();
        if (fromFloDrive.Count == 0) return false;

        bool changed = false;
        foreach (var (path, ns) in fromFloDrive)
        {
            var clsid = FindSyncRootClsid(root, path, ns);
            if (clsid is not null) changed |= SetPinned(root, clsid, pinned: false);
        }
        changed |= EnsureFloDriveEntry(root, CompanyDrive.Current.DesktopRoot + @"\", iconResource);
        return changed;
    }

    private static void NotifyShell()
    {
        // The association-changed event with no items asks the shell for a general refresh. A
        // failure here is ignored because the registry writes are already done.
        try { SHChangeNotify(ShcneAssocChanged, ShcnfIdList, IntPtr.Zero, IntPtr.Zero); }
        catch { }
    }

    internal static string NormalizePath(string? p)
    {
        // Forward slashes are converted, a \\?\ prefix is stripped and environment variables are
        // expanded. Trailing backslashes are trimmed only past three characters, so "C:\" stays
        // "C:\" while "C:\Data\" becomes "C:\Data".
        var s = (p ?? "").Trim().Replace('/', '\\');
        if (s.StartsWith(@"\\?\", StringComparison.Ordinal)) s = s.Substring(4);
        s = Environment.ExpandEnvironmentVariables(s);
        return s.Length <= 3 ? s : s.TrimEnd('\\');
    }
}
