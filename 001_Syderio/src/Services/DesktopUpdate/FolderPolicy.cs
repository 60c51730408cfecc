using System.Security.AccessControl;
using System.Security.Principal;
using Syderio.Tools.RestoreFloDrive;

namespace Syderio.Services.DesktopUpdate;

/// <summary>One access rule read from a folder: who it names, whether it allows or denies, which rights, and whether it is inherit-only.</summary>
public sealed record FolderAce(string Sid, bool Allow, FileSystemRights Rights, bool InheritOnly = false);

/// <summary>
/// The access rules a desktop-update folder must end up with. The live root ends with full control
/// for SYSTEM and Administrators, read and execute for Users, and nothing else; the staging folder is
/// the same without the Users read and execute.
/// </summary>
public sealed record FolderPlan(IReadOnlyList<string> FullControlSids,
                                IReadOnlyList<string> ReadSids,
                                IReadOnlyCollection<string> TrustedSids)
{
    /// <summary>
    /// The positional parameter is restated with an init accessor so a copy made with "with" can
    /// swap in a different trusted set while keeping the same rule lists.
    /// </summary>
    public IReadOnlyCollection<string> TrustedSids { get; init; } = TrustedSids;
}

/// <summary>Whether a folder and its contents may be left alone or must be replaced.</summary>
public sealed record FolderCheck(bool Safe, string Problem)
{
    /// <summary>
    /// A single shared instance; its empty problem text is never shown because Safe is true.
    /// </summary>
    public static FolderCheck Ok { get; } = new(true, "");

    public static FolderCheck Bad(string problem) => new(false, problem);
}

/// <summary>
/// Enforces and checks the permissions the live and staging folders are expected to have.
///
/// The updater and its child processes run as SYSTEM and read everything under the tree they are allowed
/// to use to decide whether an update is safe. A folder that an unprivileged account can change therefore
/// lets that account run code as SYSTEM: replace the updater with a stopped one, so that no update ever
/// runs, or point a copy step at something else so that the next update tree is built from attacker
/// content.
///
/// One deliberate asymmetry: an inherit-only entry grants nothing to the folder it is on, only to things
/// created in it later, so the replace rights are checked on the parent folder only on rules that apply
/// to the folder itself. The write rights are still checked on inherit-only entries.
/// </summary>
public static class DesktopUpdateFolderSecurity
{
    public const string SystemSid = "S-1-5-18";
    public const string AdministratorsSid = "S-1-5-32-544";
    public const string UsersSid = "S-1-5-32-545";
    /// <summary>
    /// Matched against SID strings read back from the folder, so these must be the canonical string
    /// forms; comparison elsewhere ignores case.
    /// </summary>
    public const string TrustedInstallerSid = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";

    /// <summary>
    /// SYSTEM, Administrators and TrustedInstaller count as trusted both as owners and as holders
    /// of write rights.
    /// </summary>
    public static readonly IReadOnlyCollection<string> ProductionTrustedSids =
        new[] { SystemSid, AdministratorsSid, TrustedInstallerSid };

    /// <summary>Full control for SYSTEM and Administrators, read and execute for Users.</summary>
    public static FolderPlan RootPlan { get; } = new FolderPlan(
        FullControlSids: new[] { SystemSid, AdministratorsSid },
        ReadSids: new[] { UsersSid },
        TrustedSids: ProductionTrustedSids);

    /// <summary>
    /// The staging folder grants Users nothing, so only the full-control identities can read what
    /// is being prepared there.
    /// </summary>
    public static FolderPlan StagedPlan { get; } = new FolderPlan(
        FullControlSids: new[] { SystemSid, AdministratorsSid },
        ReadSids: Array.Empty<string>(),
        TrustedSids: ProductionTrustedSids);

    /// <summary>The rights that let an identity change the folder or its contents.</summary>
    public const FileSystemRights WriteRights =
        FileSystemRights.CreateFiles | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes |
        FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes | FileSystemRights.Delete |
        FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    /// <summary>
    /// The rights that let an identity replace things: removing an existing item, changing its rights,
    /// and taking it over.
    /// </summary>
    public const FileSystemRights ReplaceRights =
        FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.Delete | FileSystemRights.ChangePermissions |
        FileSystemRights.TakeOwnership;

    /// <summary>
    /// The identities, other than trusted ones, that an allow rule grants any of the rights of concern.
    /// A result shows exactly which identities have to lose those rights before the folder counts as safe.
    /// </summary>
    public static IReadOnlyList<string> FindUnsafeGrants(IEnumerable<FolderAce> aces,
                                                          IReadOnlyCollection<string> trustedSids,
                                                          FileSystemRights rightsOfConcern,
                                                          bool ignoreInheritOnly = false)
    {
        var found = new List<string>();
        foreach (var ace in aces)
        {
            // Only allow rules are considered; a Deny rule never adds an identity to the result.
            if (!ace.Allow) continue;             // a Deny entry stops the action, it does not open the folder
            // When ignoreInheritOnly is set, rules that apply only to children are skipped, which
            // is how the parent check leaves them out.
            if (ignoreInheritOnly && ace.InheritOnly) continue;
            if (trustedSids.Contains(ace.Sid, StringComparer.OrdinalIgnoreCase)) continue;
            // Any single overlapping bit is enough, e.g. a rule granting only AppendData still
            // matches WriteRights.
            if ((ace.Rights & rightsOfConcern) == 0) continue;
            // Each identity is listed once even if several rules name it, keeping the first-seen
            // order.
            if (!found.Contains(ace.Sid, StringComparer.OrdinalIgnoreCase)) found.Add(ace.Sid);
        }
        return found;
    }

    /// <summary>
    /// Null, empty or whitespace owners return false before the lookup.
    /// </summary>
    public static bool OwnerIsTrusted(string? ownerSid, IReadOnlyCollection<string> trustedSids)
    {
        // An owner that cannot be read back is treated as not trusted.
        return !string.IsNullOrWhiteSpace(ownerSid) && trustedSids.Contains(ownerSid!, StringComparer.OrdinalIgnoreCase);
    }

    private static bool IsReparsePoint(string path)
    {
        try
        {
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch
        {
            // A path whose attributes cannot be read is treated as a link, so callers refuse or
            // replace it rather than trust it.
            return true;
        }
    }

    private static (string? Owner, List<FolderAce> Aces) ReadSecurity(string path)
    {
        var security = new DirectoryInfo(path).GetAccessControl();
        var owner = security.GetOwner(typeof(SecurityIdentifier))?.Value;

        var aces = new List<FolderAce>();
        // Inherited rules are read as well as explicit ones, because an inherited grant changes
        // the folder just as much.
        foreach (FileSystemAccessRule rule in security.GetAccessRules(includeExplicit: true, includeInherited: true,
                                                                      targetType: typeof(SecurityIdentifier)))
        {
            // Generic rights are expanded to specific bits first; without this a generic write
            // grant would not overlap WriteRights and would pass the check.
            var rights = InstallationDirectorySecurity.ExpandGenericRights(rule.FileSystemRights);
            aces.Add(new FolderAce(rule.IdentityReference.Value,
                                   Allow: rule.AccessControlType == AccessControlType.Allow,
                                   Rights: rights,
                                   InheritOnly: (rule.PropagationFlags & PropagationFlags.InheritOnly) != 0));
        }

        return (owner, aces);
    }

    /// <summary>True when the folder is safe for the updater to read and act on.</summary>
    public static FolderCheck Verify(string path, IReadOnlyCollection<string> trustedSids)
    {
        try
        {
            if (!Directory.Exists(path)) return FolderCheck.Bad("The folder is missing.");
            // Checked before reading rules, since reading a link's security would describe
            // whatever it points at.
            if (IsReparsePoint(path)) return FolderCheck.Bad("The folder is a link.");

            var (owner, aces) = ReadSecurity(path);
            if (!OwnerIsTrusted(owner, trustedSids)) return FolderCheck.Bad("The folder has an owner that is not trusted.");

            // Unlike the parent check, inherit-only rules count here: they would grant write
            // rights on files created inside later.
            var bad = FindUnsafeGrants(aces, trustedSids, WriteRights);
            if (bad.Count > 0) return FolderCheck.Bad("The folder can be changed by an identity that is not trusted (" + string.Join(", ", bad) + ").");

            return FolderCheck.Ok;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.Security.SecurityException)
        {
            // Any failure to read is reported as unsafe, never as safe.
            return FolderCheck.Bad("The folder permissions could not be checked: " + ex.Message);
        }
    }

    /// <summary>
    /// True when the machine folder the desktop-update folder sits in is safe to work in.
    ///
    /// A parent an unprivileged identity can delete, or swap for a reparse point, lets that identity
    /// replace the desktop-update folder underneath the updater.
    /// </summary>
    public static FolderCheck VerifyParent(string path, IReadOnlyCollection<string> trustedSids)
    {
        try
        {
            if (!Directory.Exists(path)) return FolderCheck.Bad("The Syderio machine folder is missing.");
            if (IsReparsePoint(path)) return FolderCheck.Bad("The Syderio machine folder is a link.");

            // The owner is checked separately from the rules because an owner can rewrite the
            // rules at any time.
            var (owner, aces) = ReadSecurity(path);
            if (!OwnerIsTrusted(owner, trustedSids)) return FolderCheck.Bad("The Syderio machine folder has an owner that is not trusted.");

            // A rule that only applies to what this folder creates replaces nothing that exists in it
            // today, so inherit-only rules are not counted here.
            var bad = FindUnsafeGrants(aces, trustedSids,
                FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.Delete |
                FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership,
                ignoreInheritOnly: true);
            if (bad.Count > 0) return FolderCheck.Bad("The Syderio machine folder can be replaced by an identity that is not trusted (" + string.Join(", ", bad) + ").");

            return FolderCheck.Ok;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.Security.SecurityException)
        {
            return FolderCheck.Bad("The Syderio machine folder permissions could not be checked: " + ex.Message);
        }
    }

    private static bool ContentsAreClean(string path, IReadOnlyCollection<string> trustedSids)
    {
        foreach (var entry in new DirectoryInfo(path).EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
        {
            if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) return false;
            FileSystemSecurity security = entry is DirectoryInfo dir ? dir.GetAccessControl() : ((FileInfo)entry).GetAccessControl();
            if (!OwnerIsTrusted(security.GetOwner(typeof(SecurityIdentifier))?.Value, trustedSids)) return false;
            // Only rules of its own survive the new folder rules. Those that let an identity that
            // is not trusted change it count; the staged folder's own rules for trusted ones do not.
            var own = security.GetAccessRules(true, false, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>()
                .Select(rule => new FolderAce(rule.IdentityReference.Value, rule.AccessControlType == AccessControlType.Allow,
                                              InstallationDirectorySecurity.ExpandGenericRights(rule.FileSystemRights)));
            if (FindUnsafeGrants(own, trustedSids, WriteRights).Count > 0) return false;
        }
        return true;
    }

    private static DirectorySecurity BuildSecurity(FolderPlan plan)
    {
        var security = new DirectorySecurity();

        // Take the folder's inherited rules off first, without copying them in, so the rules below are all
        // that governs it.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

        foreach (var sid in plan.FullControlSids)
        {
            // Container and object inheritance carry these rights to every file and subfolder
            // created underneath.
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        foreach (var sid in plan.ReadSids)
        {
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid),
                FileSystemRights.ReadAndExecute,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        return security;
    }

    /// <summary>
    /// Creates the folder if it is missing and makes sure it has the right rules, then checks the result.
    /// </summary>
    public static FolderCheck Ensure(string path, FolderPlan plan)
    {
        try
        {
            if (Directory.Exists(path) || File.Exists(path))
            {
                // A reparse point or a plain file sitting where the folder should be cannot be repaired by
                // setting rules on it, because everything that reads it follows whatever it points at. A
                // linked folder is removed; anything else is set aside rather than deleted, so that what
                // was in it is looked at by a person instead of destroyed.
                //
                // A folder whose owner is missing or not trusted is set aside too: whoever owns it could
                // change its rules again after they are set. The same goes for a folder holding anything
                // with such an owner, a link, or rules of its own that let such an identity change it.
                bool isLink = IsReparsePoint(path);
                // exists is false when only a plain file sits at the path; that case falls through
                // to File.Move.
                bool exists = Directory.Exists(path);
                bool owned = false;
                if (exists && !isLink)
                {
                    try
                    {
                        owned = OwnerIsTrusted(ReadSecurity(path).Owner, plan.TrustedSids) &&
                                ContentsAreClean(path, plan.TrustedSids);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // An unreadable owner counts as untrusted, so the folder is set aside.
                        owned = false;
                    }
                }

                if (!exists || isLink || !owned)
                {
                    // A random suffix keeps repeated set-asides from colliding with one another.
                    var moved = path + ".unsafe-" + Guid.NewGuid().ToString("N");
                    // Directory.Delete on a link removes the link itself, not the folder it points
                    // at.
                    if (isLink && exists) Directory.Delete(path);
                    else if (exists) Directory.Move(path, moved);
                    else File.Move(path, moved);
                }
            }

            if (!Directory.Exists(path))
            {
                // Creating with the security in one step leaves no moment where the new folder has
                // inherited rules.
                new DirectoryInfo(path).Create(BuildSecurity(plan));
            }
            else
            {
                // Existing contents inherit the new rules through the inheritance flags set in
                // BuildSecurity.
                new DirectoryInfo(path).SetAccessControl(BuildSecurity(plan));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.Security.SecurityException)
        {
            return FolderCheck.Bad("The folder could not be prepared: " + ex.Message);
        }

        // The rules just written are read back and checked instead of assuming the write worked.
        return Verify(path, plan.TrustedSids);
    }
}
