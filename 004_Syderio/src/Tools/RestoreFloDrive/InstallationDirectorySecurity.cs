/*
 * Makes sure the machine-wide directory exists and cannot be redirected, deleted, re-permissioned
 * or taken over by identities outside a fixed trusted set. ProtectMachineDirectory requires
 * elevation. It checks the drive root and ProgramData for reparse points and weak ACLs, then
 * creates the directory if needed and opens a handle to it that does not follow reparse points.
 * While that handle is open, the directory's ACL is rebuilt by NormalizeDirectoryAcl and then
 * checked again by ValidateDirectorySecurity. ExpandGenericRights turns generic access bits into
 * concrete rights so they can be tested against the restricted-rights mask, and IsTrusted decides
 * trust by comparing fixed SID strings.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace Syderio.Tools.RestoreFloDrive
{
    internal static class InstallationDirectorySecurity
    {
        internal const string MachineDirectory = @"C:\ProgramData\Syderio";
        /// <summary>
        /// Rights that would let a holder remove or replace the directory's contents, or take over
        /// its permissions or ownership. The same mask is used to reject ACLs during validation and
        /// to strip these rights during normalization.
        /// </summary>
        private const FileSystemRights UnsafeDirectoryRights =
            FileSystemRights.DeleteSubdirectoriesAndFiles |
            FileSystemRights.Delete |
            FileSystemRights.ChangePermissions |
            FileSystemRights.TakeOwnership;
        /// <summary>
        /// These three SIDs supply the owner and the fixed grants that NormalizeDirectoryAcl
        /// appends to every rebuilt ACL.
        /// </summary>
        private static readonly SecurityIdentifier Administrators =
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        private static readonly SecurityIdentifier System =
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        private static readonly SecurityIdentifier Users =
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string name, uint access, uint sharing,
            IntPtr security, uint disposition, uint flags, IntPtr template);

        /// <summary>
        /// The order matters. The elevation check comes first, then the ancestors are checked
        /// before the target, and the target is created before it is opened, because OPEN_EXISTING
        /// fails on a missing directory.
        /// </summary>
        internal static void ProtectMachineDirectory()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                    throw new UnauthorizedAccessException("Protecting the Syderio machine directory requires elevation.");
            }

            // Each ancestor is checked for redirection before its ACL is read. An ancestor that
            // does not exist is not redirected and is skipped by the ACL check.
            foreach (var ancestor in new[] { @"C:\", @"C:\ProgramData" })
            {
                if (IsReparse(ancestor)) throw new IOException("A machine directory ancestor is redirected: " + ancestor);
                if (Directory.Exists(ancestor)) ValidateDirectorySecurity(new DirectoryInfo(ancestor).GetAccessControl(), ancestor);
            }

            if (IsReparse(MachineDirectory)) throw new IOException("The Syderio machine directory is redirected.");
            // A newly created directory takes its permissions from its parent; those are replaced
            // by the normalized ACL below.
            if (!Directory.Exists(MachineDirectory)) Directory.CreateDirectory(MachineDirectory);

            const uint ReadControl = 0x00020000;
            const uint ShareReadWrite = 0x00000003;
            const uint OpenExisting = 3;
            const uint BackupSemantics = 0x02000000;
            const uint OpenReparsePoint = 0x00200000;
            // Backup semantics lets CreateFile open a directory, and the open-reparse-point flag
            // opens a link itself instead of its target. The sharing mode allows reads and writes
            // but not delete, so the directory cannot be removed or renamed while its ACL is being
            // rewritten.
            using (var handle = CreateFile(MachineDirectory,
                ReadControl,
                ShareReadWrite, IntPtr.Zero, OpenExisting, BackupSemantics | OpenReparsePoint, IntPtr.Zero))
            {
                if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(),
                    "Could not secure the Syderio installation directory.");
                // The path is checked for redirection again after the open, because it could have
                // changed between the first check and the open.
                if (IsReparse(MachineDirectory)) throw new IOException("The Syderio machine directory is redirected.");

                var security = new DirectoryInfo(MachineDirectory).GetAccessControl();
                new DirectoryInfo(MachineDirectory).SetAccessControl(NormalizeDirectoryAcl(security));
                if (IsReparse(MachineDirectory)) throw new IOException("The Syderio machine directory became redirected.");
                // The final check reads the ACL back from disk, so the result is confirmed as
                // Windows stored it and not only as it was built in memory.
                ValidateDirectorySecurity(new DirectoryInfo(MachineDirectory).GetAccessControl(), MachineDirectory);
            }
        }

        /// <summary>
        /// Fails if the owner is untrusted, or if any allow rule, inherited or explicit, gives an
        /// untrusted identity a restricted right on the directory itself. Deny rules and
        /// inherit-only rules are not checked, because they grant nothing on this directory.
        /// </summary>
        internal static void ValidateDirectorySecurity(DirectorySecurity security, string path)
        {
            if (!IsTrusted(security.GetOwner(typeof(SecurityIdentifier)).Value))
                throw new UnauthorizedAccessException("Machine directory has an untrusted owner: " + path);
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                if (rule.AccessControlType == AccessControlType.Allow &&
                    (rule.PropagationFlags & PropagationFlags.InheritOnly) == 0 &&
                    IsUntrusted(rule.IdentityReference) &&
                    (ExpandGenericRights(rule.FileSystemRights) & UnsafeDirectoryRights) != 0)
                    throw new UnauthorizedAccessException("Machine directory grants unsafe access to an untrusted identity: " + path);
        }

        /// <summary>
        /// Builds a new protected ACL, with inheritance from the parent turned off and inherited
        /// rules not kept. Each existing rule, inherited ones included, is copied as explicit
        /// rules: one copy without inheritance for the directory itself, and one inherit-only copy
        /// for its children. Restricted rights are removed only from the directory copy. For
        /// example, an inheritable Users allow of Modify becomes Modify without Delete on the
        /// directory, while children still inherit full Modify.
        /// </summary>
        internal static DirectorySecurity NormalizeDirectoryAcl(DirectorySecurity existing)
        {
            var normalized = new DirectorySecurity();
            normalized.SetAccessRuleProtection(true, false);
            normalized.SetOwner(Administrators);
            foreach (FileSystemAccessRule rule in existing.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                var rights = ExpandGenericRights(rule.FileSystemRights);
                // True for any inheritance flag, container or object.
                bool hadObjectInheritance = rule.InheritanceFlags != InheritanceFlags.None;
                bool appliesToDirectory = (rule.PropagationFlags & PropagationFlags.InheritOnly) == 0;
                bool @unsafe = appliesToDirectory && rule.AccessControlType == AccessControlType.Allow &&
                              IsUntrusted(rule.IdentityReference) &&
                              (rights & UnsafeDirectoryRights) != 0;
                if (appliesToDirectory)
                {
                    // If stripping leaves no rights, the directory copy is dropped. For example,
                    // an untrusted allow of Delete alone produces no directory rule.
                    var effective = @unsafe ? rights & ~UnsafeDirectoryRights : rights;
                    if (effective != 0)
                        AddExactRule(normalized, rule.IdentityReference, effective, InheritanceFlags.None,
                            PropagationFlags.None, rule.AccessControlType);
                }
                // The child copy keeps the original rights and inheritance flags. InheritOnly is
                // added so this copy never applies to the directory itself.
                if (hadObjectInheritance)
                    AddExactRule(normalized, rule.IdentityReference, rights, rule.InheritanceFlags,
                        rule.PropagationFlags | PropagationFlags.InheritOnly, rule.AccessControlType);
            }

            // The fixed grants are added after the copied rules. Users get read, write, append and
            // execute data rights, but none of the restricted rights, on the directory only.
            AddSelfRule(normalized, System, FileSystemRights.FullControl);
            AddSelfRule(normalized, Administrators, FileSystemRights.FullControl);
            AddSelfRule(normalized, Users, FileSystemRights.ReadData | FileSystemRights.WriteData |
                FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes |
                FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.ReadPermissions);
            return normalized;
        }

        /// <summary>
        /// Clears the top four bits and ORs fixed masks in their place. When bit 0x10000000 is set,
        /// only its mask is added and the other three generic bits are ignored. For example,
        /// 0x80000000 becomes 0x00120089. Any bit still set in 0xFFC00000 after this causes an
        /// exception, so a rule with rights the code does not map is rejected instead of being
        /// kept.
        /// </summary>
        internal static FileSystemRights ExpandGenericRights(FileSystemRights rights)
        {
            uint value = (uint)rights;
            uint generic = value & 0xF0000000;
            value &= 0x0FFFFFFF;
            if ((generic & 0x10000000) != 0) value |= 0x001F01FF;
            else
            {
                if ((generic & 0x80000000) != 0) value |= 0x00120089;
                if ((generic & 0x40000000) != 0) value |= 0x00120116;
                if ((generic & 0x20000000) != 0) value |= 0x001200A0;
            }
            if ((value & 0xFFC00000) != 0)
                throw new UnauthorizedAccessException("The folder permission contains unsupported access rights.");
            return (FileSystemRights)value;
        }

        private static void AddExactRule(DirectorySecurity security, IdentityReference identity,
            FileSystemRights rights, InheritanceFlags inheritance,
            PropagationFlags propagation, AccessControlType type)
        {
            // AccessRuleFactory with isInherited false creates an explicit rule with exactly the
            // given flags. The raw integer rights allow values that are not named FileSystemRights
            // members.
            security.AddAccessRule((FileSystemAccessRule)security.AccessRuleFactory(
                identity, (int)rights, false, inheritance, propagation, type));
        }
        private static void AddSelfRule(DirectorySecurity security, IdentityReference identity, FileSystemRights rights)
        {
            // No inheritance or propagation flags, so the grant applies only to the directory and
            // is never passed to its contents.
            security.AddAccessRule(new FileSystemAccessRule(identity, rights,
                InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
        }

        private static bool IsUntrusted(IdentityReference identity) { return !IsTrusted(identity.Value); }
        /// <summary>
        /// Trust is an exact, case-insensitive match against three fixed SID strings; every other
        /// SID, including the Users group, counts as untrusted.
        /// </summary>
        internal static bool IsTrusted(string sid)
        {
            return sid.Equals("S-1-5-18", StringComparison.OrdinalIgnoreCase) ||
                   sid.Equals("S-1-5-32-544", StringComparison.OrdinalIgnoreCase) ||
                   sid.Equals("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// A path that is missing, or that is a file rather than a directory, returns false, so
        /// callers go on to create or open it.
        /// </summary>
        private static bool IsReparse(string path)
        {
            return Directory.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
    }
}
