/*
 * Turns a Box folder's access list into a lock and back, reporting failure as an error message
 * string and success as null. Capture should run before Lock, since Lock discards every explicit
 * rule and Restore can only rebuild what was saved as SDDL text. Lock rereads the folder through
 * IsLocked, so a write that is silently altered still counts as failure. Only the access section
 * is saved and restored, so the owner change made by Lock stays after Restore.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Locks a Box folder through the Windows ACL so that only LocalSystem and
/// Administrators get access; inheritance is cut so everything filed there is covered.
/// Restoring puts back the permissions captured before the lock. Needs admin rights.
/// </summary>
public sealed class WindowsBoxSecurity : IBoxSecurity
{
    public static readonly SecurityIdentifier System = new(WellKnownSidType.LocalSystemSid, null);
    public static readonly SecurityIdentifier Administrators = new(WellKnownSidType.BuiltinAdministratorsSid, null);

    private const InheritanceFlags All = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;

    // Removes every explicit rule, inherited ones are left alone.
    private static void ClearOwn(DirectorySecurity sec)
    {
        foreach (var r in sec.GetAccessRules(true, false, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>())
            sec.RemoveAccessRuleSpecific(r);
    }

    public string? Lock(string folder)
    {
        try
        {
            var di = new DirectoryInfo(folder);
            var sec = di.GetAccessControl(AccessControlSections.Access);
            // Passing preserveInheritance false drops inherited rules instead of copying them in
            // as explicit ones, so after ClearOwn the list is empty before the two grants are
            // added.
            sec.SetAccessRuleProtection(isProtected: true, preserveInheritance: false); // cut inheritance
            ClearOwn(sec);
            sec.AddAccessRule(new FileSystemAccessRule(System, FileSystemRights.FullControl, All, PropagationFlags.None, AccessControlType.Allow));
            sec.AddAccessRule(new FileSystemAccessRule(Administrators, FileSystemRights.FullControl, All, PropagationFlags.None, AccessControlType.Allow));
            di.SetAccessControl(sec);

            // Ownership to Administrators as well (best effort).
            try
            {
                var owner = new DirectorySecurity();
                owner.SetOwner(Administrators);
                di.SetAccessControl(owner);
            }
            catch { /* the ACL alone holds the lock */ }
            // Checks what the file system actually kept rather than trusting that SetAccessControl
            // applied everything.
            return IsLocked(folder) ? null : "the lock did not hold";
        }
        catch (Exception ex) { return ex.Message; }
    }

    public bool IsLocked(string folder)
    {
        try
        {
            var di = new DirectoryInfo(folder);
            var sec = di.GetAccessControl(AccessControlSections.Access);
            // A folder counts as locked only if inheritance is cut, the list is not empty, every
            // rule is an Allow for LocalSystem or Administrators, and both hold full control
            // inherited by subfolders and files; one extra read rule for another group makes this
            // false.
            if (!sec.AreAccessRulesProtected) return false;
            var rules = sec.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().ToList();
            // Propagation flags are not checked, only that both inheritance flags are set.
            bool Full(SecurityIdentifier who) => rules.Any(r =>
                ((SecurityIdentifier)r.IdentityReference).Equals(who) &&
                (r.FileSystemRights & FileSystemRights.FullControl) == FileSystemRights.FullControl &&
                (r.InheritanceFlags & All) == All);
            if (rules.Count == 0) return false;
            foreach (var r in rules)
            {
                if (r.AccessControlType != AccessControlType.Allow) return false;
                var who = (SecurityIdentifier)r.IdentityReference;
                if (!who.Equals(System) && !who.Equals(Administrators)) return false;
            }
            return Full(System) && Full(Administrators);
        }
        catch { return false; }
    }

    public string? Capture(string folder)
    {
        try { return new DirectoryInfo(folder).GetAccessControl(AccessControlSections.Access).GetSecurityDescriptorSddlForm(AccessControlSections.Access); }
        catch { return null; }
    }

    public string? Restore(string folder, string? sddl)
    {
        try
        {
            var di = new DirectoryInfo(folder);
            var sec = di.GetAccessControl(AccessControlSections.Access);
            // Explicit rules are removed first in both branches, so the lock's two grants never
            // survive a restore.
            ClearOwn(sec);
            if (string.IsNullOrWhiteSpace(sddl))
            {
                // With nothing captured, the folder is left with no explicit rules and takes its
                // access only from what its parent passes down.
                sec.SetAccessRuleProtection(isProtected: false, preserveInheritance: false); // inheritance back on
            }
            else
            {
                var back = new DirectorySecurity();
                back.SetSecurityDescriptorSddlForm(sddl, AccessControlSections.Access);
                // The captured protection state is reapplied, and only its explicit rules are
                // copied; inherited ones come back from the parent when protection is off.
                sec.SetAccessRuleProtection(back.AreAccessRulesProtected, false);
                foreach (var r in back.GetAccessRules(true, false, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>())
                    sec.AddAccessRule(r);
            }
            di.SetAccessControl(sec);
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }
}
