using System;
using System.IO;
namespace Syderio.Modules.FloSync.Services;

/// <summary>One short "what happened" line a takeover keeps for the justified rollback
/// (it looks like a move the user never asked for). Named once so the many reads of the
/// fields read as what they mean.</summary>
public sealed record SetAsideNote(int Count, int OnlyHere, int Differed, System.Collections.Generic.IReadOnlyList<string> Names, string Where, string ListFile, int Returned = 0, int KeptOut = 0)
{
    /// <summary>
    /// Versions kept for a return and files kept off this computer are not counted as set aside;
    /// the clamp stops the line from showing a negative count. For example, Count 10 with Returned
    /// 2 and KeptOut 1 gives 7.
    /// </summary>
    public int Aside => Math.Max(0, Count - Returned - KeptOut);

    public const int MaxNamesListed = 50;

    /// <summary>The one sentence the user reads before acknowledging and restoring-before,
    /// naming the breakdown. Versions kept for a return and files kept off this computer
    /// are named separately from the ones set aside.</summary>
    public string Text
    {
        get
        {
            int a = Aside;
            string t = a.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + (a == 1 ? " file" : " files")
                + " set aside outside the drive (" + OnlyHere + " only on this computer, " + Differed
                + " different from the incoming version)";
            if (Returned > 0) t += ", " + Returned + (Returned == 1 ? " newer version of this computer kept" : " newer versions of this computer kept");
            if (KeptOut > 0) t += ", " + KeptOut + " kept off this computer (deleted here)";
            if (Names.Count > 0)
                t += ": " + string.Join(", ", Names) + (Count > Names.Count ? " and " + (Count - Names.Count) + " more" : "");
            return t;
        }
    }

    public System.Text.Json.Nodes.JsonObject ToJson()
    {
        var names = new System.Text.Json.Nodes.JsonArray();
        // Only the first MaxNamesListed names are stored, matching the cap that FromJson applies
        // when reading back.
        foreach (string n in System.Linq.Enumerable.Take(Names, MaxNamesListed)) names.Add(n);
        return new System.Text.Json.Nodes.JsonObject
        {
            ["count"] = Count, ["onlyHere"] = OnlyHere, ["differed"] = Differed, ["returned"] = Returned, ["keptOut"] = KeptOut,
            ["names"] = names, ["where"] = Where, ["listFile"] = ListFile, ["text"] = Text,
        };
    }

    public static SetAsideNote? FromJson(System.Text.Json.Nodes.JsonNode? n)
    {
        // A field of the wrong JSON type makes GetValue throw, and the whole note is then read as
        // absent (null) rather than partly filled.
        try
        {
            if (n is not System.Text.Json.Nodes.JsonObject o) return null;
            var names = new System.Collections.Generic.List<string>();
            if (o["names"] is System.Text.Json.Nodes.JsonArray a)
                foreach (System.Text.Json.Nodes.JsonNode? x in System.Linq.Enumerable.Take(a, MaxNamesListed))
                {
                    string? s = x?.GetValue<string>();
                    // Null entries and names of 600 characters or more are dropped, so one odd
                    // entry does not reject the whole note.
                    if (s != null && s.Length < 600) names.Add(s);
                }
            // A missing count reads as 0 and a negative one is clamped to 0. Missing where and
            // listFile read as empty strings.
            return new SetAsideNote(Math.Max(0, o["count"]?.GetValue<int>() ?? 0), Math.Max(0, o["onlyHere"]?.GetValue<int>() ?? 0),
                Math.Max(0, o["differed"]?.GetValue<int>() ?? 0), names,
                o["where"]?.GetValue<string>() ?? "", o["listFile"]?.GetValue<string>() ?? "",
                Math.Max(0, o["returned"]?.GetValue<int>() ?? 0), Math.Max(0, o["keptOut"]?.GetValue<int>() ?? 0));
        }
        catch { return null; }
    }

    /// <summary>The one sentence read for each kind of set-aside item.</summary>
    public static string KindText(TakeoverSetAsideKind k) => k switch
    {
        TakeoverSetAsideKind.Differed => "older or clashing version of this computer, set aside (the incoming version keeps the name)",
        TakeoverSetAsideKind.OnlyHere => "only on this computer and older than the in-sync point (deleted at the source), set aside",
        TakeoverSetAsideKind.SameContent => "the same content as the file in the folder, set aside",
        TakeoverSetAsideKind.WaitsToReturn => "this computer's newer version, waits to take the normal name back",
        TakeoverSetAsideKind.Returned => "this computer's newer version, back under the normal name (a copy stays aside)",
        TakeoverSetAsideKind.SourceDisplaced => "the incoming older version that this computer's newer one replaced, set aside",
        TakeoverSetAsideKind.DeletedHere => "deleted on this computer since the in-sync point, kept off this computer only",
        _ => "set aside",
    };

    /// <summary>Builds the note from one session's items (null when there are no items).</summary>
    public static SetAsideNote? Of(System.Collections.Generic.IReadOnlyCollection<TakeoverSetAside> items, string where, string listFile)
    {
        // An empty session yields no note at all rather than a "0 files" line.
        if (items.Count == 0) return null;
        return new SetAsideNote(items.Count,
            OnlyHere: System.Linq.Enumerable.Count(items, i => i.Kind == TakeoverSetAsideKind.OnlyHere),
            Differed: System.Linq.Enumerable.Count(items, i => i.Kind is TakeoverSetAsideKind.Differed
                or TakeoverSetAsideKind.SameContent or TakeoverSetAsideKind.SourceDisplaced),
            Names: System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(items, MaxNamesListed), i => i.Original)),
            Where: where, ListFile: listFile,
            Returned: System.Linq.Enumerable.Count(items, i => i.Kind is TakeoverSetAsideKind.WaitsToReturn
                or TakeoverSetAsideKind.Returned),
            KeptOut: System.Linq.Enumerable.Count(items, i => i.Kind == TakeoverSetAsideKind.DeletedHere));
    }
}

/// <summary>The device id of a certificate, from its PEM text: SHA-256 of the DER bytes,
/// base32-encoded, then completed by the device id check builder. An unreadable or
/// missing certificate yields null.</summary>
public static class SyncthingDeviceId
{
    private const string Base32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string? FromCertificateDer(byte[] der)
    {
        byte[] hash = System.Security.Cryptography.SHA256.HashData(der);
        var sb = new System.Text.StringBuilder();
        int bits = 0, n = 0;
        foreach (byte b in hash)
        {
            // Only the low n bits (fewer than 13) are ever read, so high bits that shift out of
            // the int do no harm.
            bits = (bits << 8) | b; n += 8;
            // Each step emits the top five pending bits as one character, most significant first.
            while (n >= 5) { sb.Append(Base32[(bits >> (n - 5)) & 31]); n -= 5; }
        }
        // A 32-byte hash is 256 bits, which makes 51 full characters and 1 leftover bit. That bit
        // is padded on the right with zeros into a 52nd character, and no '=' padding is added.
        if (n > 0) sb.Append(Base32[(bits << (5 - n)) & 31]);
        return DeviceIdCheck.Build(sb.ToString());
    }

    public static string? FromCertificatePem(string? pem)
    {
        try
        {
            if (string.IsNullOrEmpty(pem)) return null;
            int a = pem.IndexOf("-----BEGIN CERTIFICATE-----", StringComparison.Ordinal);
            if (a < 0) return null;
            // The search starts at the BEGIN marker, so an END marker earlier in the text is not
            // matched. Only the first certificate in the text is used.
            int b = pem.IndexOf("-----END CERTIFICATE-----", a, StringComparison.Ordinal);
            if (b < 0) return null;
            // Line breaks and other whitespace inside the PEM body are removed before the base64
            // decode.
            string base64 = new(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(
                pem.Substring(a + "-----BEGIN CERTIFICATE-----".Length, b - a - "-----BEGIN CERTIFICATE-----".Length),
                c => !char.IsWhiteSpace(c))));
            // Invalid base64 throws and lands in the catch, which gives null.
            return FromCertificateDer(Convert.FromBase64String(base64));
        }
        catch { return null; }
    }

    public static string? FromHome(string home)
    {
        try
        {
            string cert = Path.Combine(home, "cert.pem");
            // A home without cert.pem yields null, and so does any read failure.
            return File.Exists(cert) ? FromCertificatePem(File.ReadAllText(cert)) : null;
        }
        catch { return null; }
    }
}

/// <summary>Access rights of the machine's sync root: a protected root that grants SYSTEM
/// and Administrators full control and Users modify, with everything below it inheriting.</summary>
public static class FloSyncMachineAcl
{
    /// <summary>Creates the root when it is missing, once the write guard allows it, and
    /// stamps its access rights; a failure to stamp is logged as a warning.</summary>
    public static void CreateRoot(string root)
    {
        // An existing root is left as it is and its access rights are not restamped here. Use
        // ApplyTree for that.
        if (Directory.Exists(root)) return;
        // The guard runs before anything is created, so a refused path leaves nothing on disk.
        FloSyncWriteGuard.ThrowIfRefused(root);
        Directory.CreateDirectory(root);
        // The folder stays created even when stamping fails, and the caller does not see an
        // exception.
        try { SetRoot(root); } catch (Exception ex) { FloSyncLog.WriteWarn("[FloSync] the machine folder's access rights could not be set: " + ex.Message); }
    }

    /// <summary>The wanted root ACL, built fresh each time (a DirectorySecurity instance
    /// cannot be applied to two objects).</summary>
    public static System.Security.AccessControl.DirectorySecurity Wanted()
    {
        var ds = new System.Security.AccessControl.DirectorySecurity();
        // Protected means the drive's entries are neither inherited nor copied in, so only the
        // three rules below apply.
        ds.SetAccessRuleProtection(true, false); // no inheritance from the drive
        // The rules reach subfolders and files at every depth, because PropagationFlags.None does
        // not stop at the first level.
        const System.Security.AccessControl.InheritanceFlags flags = System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit;
        ds.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
            new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
            System.Security.AccessControl.FileSystemRights.FullControl, flags, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
        ds.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
            new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
            System.Security.AccessControl.FileSystemRights.FullControl, flags, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
        ds.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
            new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null),
            System.Security.AccessControl.FileSystemRights.Modify, flags, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
        return ds;
    }

    public static void SetRoot(string root) => new DirectoryInfo(root).SetAccessControl(Wanted());

    /// <summary>Stamps the root and resets every entry below it to inherit from it alone.
    /// Reparse-point folders and inaccessible entries are skipped, and up to twenty
    /// problems are returned without failing the whole pass.</summary>
    public static System.Collections.Generic.List<string> ApplyTree(string root)
    {
        var problems = new System.Collections.Generic.List<string>();
        // If the root cannot be stamped, nothing below it is reset, since the entries would then
        // inherit a root in an unknown state.
        try { SetRoot(root); } catch (Exception ex) { problems.Add(root + ": " + ex.Message); return problems; }
        System.Collections.Generic.IEnumerable<string> entries;
        try
        {
            // The list is read in full before any access rights change, so the changes cannot
            // disturb the enumeration. AttributesToSkip 0 includes hidden and system entries, and
            // IgnoreInaccessible drops entries that cannot be read instead of failing.
            entries = System.Linq.Enumerable.ToList(Directory.EnumerateFileSystemEntries(root, "*",
                new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0, IgnoreInaccessible = true }));
        }
        catch (Exception ex) { problems.Add(root + ": " + ex.Message); return problems; }
        foreach (string e in entries)
        {
            try
            {
                if (Directory.Exists(e))
                {
                    var di = new DirectoryInfo(e);
                    // A reparse-point folder gets no new access rights.
                    if ((di.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    var sec = new System.Security.AccessControl.DirectorySecurity();
                    // Unprotected and with no explicit rules, the entry's access comes only from
                    // what it inherits from its parent.
                    sec.SetAccessRuleProtection(isProtected: false, preserveInheritance: false);
                    di.SetAccessControl(sec);
                }
                else
                {
                    var sec = new System.Security.AccessControl.FileSecurity();
                    sec.SetAccessRuleProtection(isProtected: false, preserveInheritance: false);
                    new FileInfo(e).SetAccessControl(sec);
                }
            }
            catch (Exception ex) { if (problems.Count < 20) problems.Add(e + ": " + ex.Message); }
        }
        return problems;
    }

    /// <summary>Protected, and granting the three principals their rights, inherited by
    /// folders and files.</summary>
    public static bool RootIsAsWanted(string root)
    {
        var acl = new DirectoryInfo(root).GetAccessControl();
        if (!acl.AreAccessRulesProtected) return false;
        // Only explicit rules on the root are read, because a protected root has no inherited
        // ones.
        var rules = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Cast<System.Security.AccessControl.FileSystemAccessRule>(acl.GetAccessRules(true, false, typeof(System.Security.Principal.SecurityIdentifier))));
        bool Has(System.Security.Principal.WellKnownSidType t, System.Security.AccessControl.FileSystemRights r) => System.Linq.Enumerable.Any(rules, x =>
            x.AccessControlType == System.Security.AccessControl.AccessControlType.Allow
            && ((System.Security.Principal.SecurityIdentifier)x.IdentityReference).IsWellKnown(t)
            && (x.FileSystemRights & r) == r
            && x.InheritanceFlags == (System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit));
        return Has(System.Security.Principal.WellKnownSidType.LocalSystemSid, System.Security.AccessControl.FileSystemRights.FullControl)
            && Has(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, System.Security.AccessControl.FileSystemRights.FullControl)
            && Has(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, System.Security.AccessControl.FileSystemRights.Modify);
    }

    /// <summary>Unprotected with no explicit entries: the entry takes all of its access
    /// from its parent.</summary>
    public static bool OnlyInherits(string path)
    {
        System.Security.AccessControl.FileSystemSecurity acl = Directory.Exists(path)
            ? new DirectoryInfo(path).GetAccessControl()
            : new FileInfo(path).GetAccessControl();
        // Inherited rules are ignored here. Any explicit rule, or protection, means the entry is
        // not driven by its parent alone.
        return !acl.AreAccessRulesProtected && acl.GetAccessRules(true, false, typeof(System.Security.Principal.SecurityIdentifier)).Count == 0;
    }
}

/// <summary>One Syncthing state folder candidate, with its device id and config time.</summary>
public sealed record FloSyncStateCandidate(string ProfileUser, string StateFolder, string DeviceId, System.DateTime ConfigTimeUtc, string? Sid = null);

/// <summary>The chosen state folder and the reason it was chosen.</summary>
public sealed record FloSyncChoice(FloSyncStateCandidate Chosen, string Reason);
