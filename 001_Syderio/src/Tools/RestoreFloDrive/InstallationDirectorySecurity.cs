using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace Syderio.Tools.RestoreFloDrive;

/// <summary>
/// Secures the machine-wide directory so that untrusted identities cannot delete,
/// re-permission or take ownership of it.
/// </summary>
internal static class InstallationDirectorySecurity
{
    internal const string MachineDirectory = @"C:\ProgramData\Syderio";

    private static readonly SecurityIdentifier Administrators = new(
        WellKnownSidType.BuiltinAdministratorsSid, null);
    private static readonly SecurityIdentifier System = new(
        WellKnownSidType.LocalSystemSid, null);
    private static readonly SecurityIdentifier Users = new(
        WellKnownSidType.BuiltinUsersSid, null);
    private static readonly FileSystemRights UnsafeDirectoryRights =
        FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.Delete
        | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string name, uint access,
        uint sharing, nint security, uint disposition, uint flags, nint template);

    internal static void ProtectMachineDirectory()
    {
        using var identity = WindowsIdentity.GetCurrent();
        if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
            throw new UnauthorizedAccessException(
                "Protecting the Syderio machine directory requires elevation.");

        foreach (var ancestor in new[] { @"C:\", @"C:\ProgramData" })
        {
            // Each ancestor is checked for redirection and untrusted owners or rights before the
            // program folder is touched.
            if (IsReparse(ancestor))
                throw new IOException("A machine directory ancestor is redirected: " + ancestor);
            if (Directory.Exists(ancestor))
                ValidateDirectorySecurity(new DirectoryInfo(ancestor).GetAccessControl(), ancestor);
        }
        if (IsReparse(MachineDirectory))
            throw new IOException("The Syderio machine directory is redirected.");
        if (!Directory.Exists(MachineDirectory))
            Directory.CreateDirectory(MachineDirectory);

        const uint readPermissions = 0x00020000;
        const uint fileShareReadWrite = 1 | 2;
        const uint openExisting = 3;
        const uint backupSemantics = 0x02000000;
        const uint openReparsePoint = 0x00200000;
        // Opens the folder itself rather than any reparse target; backup semantics are needed to
        // get a handle to a directory.
        using var directory = CreateFile(MachineDirectory, readPermissions,
            fileShareReadWrite, nint.Zero, openExisting, backupSemantics | openReparsePoint,
            nint.Zero);
        if (directory.IsInvalid)
            throw new Win32Exception(Marshal.GetLastWin32Error(),
                "Could not secure the Syderio installation directory.");
        // Rechecked after opening, and again after writing the rights, in case the folder was
        // swapped for a link in between.
        if (IsReparse(MachineDirectory))
            throw new IOException("The Syderio machine directory is redirected.");

        var existing = new DirectoryInfo(MachineDirectory).GetAccessControl();
        new DirectoryInfo(MachineDirectory).SetAccessControl(NormalizeDirectoryAcl(existing));
        if (IsReparse(MachineDirectory))
            throw new IOException("The Syderio machine directory became redirected.");
        // The final check confirms the written rights meet the same rules used for the ancestors.
        ValidateDirectorySecurity(new DirectoryInfo(MachineDirectory).GetAccessControl(),
            MachineDirectory);
    }

    internal static void ValidateDirectorySecurity(DirectorySecurity security, string path)
    {
        var owner = (SecurityIdentifier)security.GetOwner(typeof(SecurityIdentifier));
        if (!IsTrusted(owner.Value))
            throw new UnauthorizedAccessException(
                "Machine directory has an untrusted owner: " + path);
        foreach (FileSystemAccessRule rule in security.GetAccessRules(
            true, true, typeof(SecurityIdentifier)))
        {
            // Inherit-only rules do not apply to this folder, so only rules that take effect here
            // are rejected.
            if (rule.AccessControlType == AccessControlType.Allow
                && (rule.PropagationFlags & PropagationFlags.InheritOnly) == 0
                && IsUntrusted(rule.IdentityReference)
                && (ExpandGenericRights(rule.FileSystemRights) & UnsafeDirectoryRights) != 0)
                throw new UnauthorizedAccessException(
                    "Machine directory grants unsafe access to an untrusted identity: " + path);
        }
    }

    internal static DirectorySecurity NormalizeDirectoryAcl(DirectorySecurity existing)
    {
        var normalized = new DirectorySecurity();
        // Protected and not preserving inheritance, so the parent's rules no longer flow in; the
        // kept rules are copied as explicit entries.
        normalized.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        normalized.SetOwner(Administrators);
        foreach (FileSystemAccessRule existingRule in existing.GetAccessRules(
            true, true, typeof(SecurityIdentifier)))
        {
            var normalizedRights = ExpandGenericRights(existingRule.FileSystemRights);
            bool hasInheritance = existingRule.InheritanceFlags != InheritanceFlags.None;
            // Rules on the directory itself lose the unsafe rights of untrusted
            // identities; inheritable rules are kept as inherit-only templates.
            bool appliesToDirectory =
                (existingRule.PropagationFlags & PropagationFlags.InheritOnly) == 0;
            bool suppliedUnsafeDirectoryRight = existingRule.AccessControlType
                == AccessControlType.Allow && appliesToDirectory
                && IsUntrusted(existingRule.IdentityReference)
                && (normalizedRights & UnsafeDirectoryRights) != 0;
            if (appliesToDirectory)
            {
                // A rule left with no rights after removing the unsafe ones is dropped.
                var current = suppliedUnsafeDirectoryRight
                    ? normalizedRights & ~UnsafeDirectoryRights
                    : normalizedRights;
                if (current != 0)
                    AddExactRule(normalized, existingRule.IdentityReference, current,
                        InheritanceFlags.None, PropagationFlags.None,
                        existingRule.AccessControlType);
            }
            if (hasInheritance)
            {
                // Inheritable rules keep their full rights but apply only to children, never to
                // the folder itself.
                AddExactRule(normalized, existingRule.IdentityReference, normalizedRights,
                    existingRule.InheritanceFlags,
                    existingRule.PropagationFlags | PropagationFlags.InheritOnly,
                    existingRule.AccessControlType);
            }
        }

        // Explicit rights on the directory itself.
        AddSelfRule(normalized, System, FileSystemRights.FullControl);
        AddSelfRule(normalized, Administrators, FileSystemRights.FullControl);
        // Users may list, add files and append data here but get no delete, re-permission or
        // ownership rights.
        AddSelfRule(normalized, Users,
            FileSystemRights.ListDirectory | FileSystemRights.CreateFiles
            | FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes
            | FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes
            | FileSystemRights.ReadPermissions);
        return normalized;
    }

    internal static FileSystemRights ExpandGenericRights(FileSystemRights rights)
    {
        uint value = (uint)rights;
        uint generic = value & 0xF0000000u;
        value &= 0x0FFFFFFFu;
        const uint FileRead = 0x00000001 | 0x00000008 | 0x00000080 | 0x00020000 | 0x00100000;
        const uint FileWrite = 0x00000002 | 0x00000004 | 0x00000010 | 0x00000100 | 0x00020000 | 0x00100000;
        const uint FileExecute = 0x00000020 | 0x00000080 | 0x00020000 | 0x00100000;
        // Generic all maps to full file access; otherwise each generic bit maps to its file read,
        // write or execute set.
        if ((generic & 0x10000000u) != 0) value |= 0x001F01FFu;
        else
        {
            if ((generic & 0x80000000u) != 0) value |= FileRead;
            if ((generic & 0x40000000u) != 0) value |= FileWrite;
            if ((generic & 0x20000000u) != 0) value |= FileExecute;
        }
        // Any high bit left after mapping is not a file right handled here, so the rule is refused
        // rather than copied.
        if ((value & 0xFFE00000u) != 0)
            throw new UnauthorizedAccessException(
                "The folder permission contains unsupported access rights.");
        return (FileSystemRights)value;
    }

    private static void AddExactRule(DirectorySecurity security, IdentityReference identity,
        FileSystemRights rights, InheritanceFlags inheritance,
        PropagationFlags propagation, AccessControlType type)
    {
        security.AddAccessRule((FileSystemAccessRule)security.AccessRuleFactory(identity, (int)rights, false,
            inheritance, propagation, type));
    }

    private static void AddSelfRule(DirectorySecurity security,
        IdentityReference identity, FileSystemRights rights)
    {
        security.AddAccessRule(new FileSystemAccessRule(identity, rights,
            InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
    }

    private static bool IsUntrusted(IdentityReference identity) =>
        !IsTrusted(identity.Value);

    /// <summary>
    /// Only Local System, Administrators and one fixed service SID are trusted; every other
    /// identity is untrusted.
    /// </summary>
    private static bool IsTrusted(string sid) =>
        sid.Equals("S-1-5-18", StringComparison.OrdinalIgnoreCase)
        || sid.Equals("S-1-5-32-544", StringComparison.OrdinalIgnoreCase)
        || sid.Equals("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A missing path is never a reparse point, so the check passes for a folder not yet created.
    /// </summary>
    private static bool IsReparse(string path) =>
        Directory.Exists(path)
        && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
}
