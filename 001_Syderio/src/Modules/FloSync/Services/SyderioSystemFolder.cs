using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Creates the hidden system folder on the site root and plans how each of its built-in
/// folders is shared: which devices share it, in which direction, what is skipped and
/// whether older copies are kept.
/// </summary>
public static class SyderioSystemFolder
{
    /// <summary>Every copy sends and receives changes.</summary>
    public const string SendReceive = "sendreceive";
    /// <summary>This copy only sends its files and never takes changes from the others.</summary>
    public const string SendOnly = "sendonly";
    /// <summary>This copy only receives files and never sends its own changes.</summary>
    public const string ReceiveOnly = "receiveonly";

    /// <summary>Names every built-in folder skips.</summary>
    public static readonly IReadOnlyList<string> IgnoreLines = new[]
    {
        "(?d)Thumbs.db", "(?d)desktop.ini",   // thumbnails and folder settings made by Windows - not files anyone works with
        "(?d)*.tmp", "(?d)*.tmp-*", "(?d)~$*"  // temporary files and the lock files an Office program makes
    };

    /// <summary>The names above, matched without regard to case, with * meaning anything
    /// and ? one character.</summary>
    private static readonly Regex[] IgnoredNamePatterns = IgnoreLines
        .Select(l => l.Replace("(?d)", "")).Select(g => new Regex("^" + Regex.Escape(g).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).ToArray();

    /// <summary>True when a file or folder name is one of those in IgnoreLines.</summary>
    public static bool IsIgnoredName(string name)
        => !string.IsNullOrEmpty(name) && IgnoredNamePatterns.Any(r => r.IsMatch(name));

    /// <summary>What the company folder skips: the common names, and the installer folder
    /// that lies inside it and is shared on its own.</summary>
    public static readonly IReadOnlyList<string> CompanyIgnoreLines =
        IgnoreLines.Concat(new[] { "/Installer" }).ToList();
    /// <summary>What a computer's installer folder skips: the common names, and the server setup.</summary>
    public static readonly IReadOnlyList<string> PcInstallerIgnoreLines =
        IgnoreLines.Concat(new[] { "/FloDrive-Server-Setup.exe" }).ToList();
    /// <summary>What the server's installer folder skips: the common names, and conflict copies.</summary>
    public static readonly IReadOnlyList<string> ServerInstallerIgnoreLines =
        IgnoreLines.Concat(new[] { "(?d)*.sync-conflict-*" }).ToList();

    /// <summary>Whether there is no server: if this computer is the owner's, and which devices are the owner's.</summary>
    public sealed record NoServerControl(bool IAmOwner, IReadOnlyCollection<string>? OwnerDeviceIds);

    // ---- building ---------------------------------------------------

    /// <summary>
    /// Makes sure the system folder and its subfolders are there, hides the system folder
    /// and keeps users from deleting the folders. Returns null, or what went wrong.
    /// </summary>
    public static string? EnsureCreated(string? siteRoot)
    {
        try
        {
            // The trailing backslash is trimmed so "D:\" and "D:" give the same system path.
            string root = (siteRoot ?? "").Trim().TrimEnd('\\');
            if (root.Length == 0) return "no site root";
            // A bare drive letter such as "D:" would mean the current folder on that drive, so the
            // backslash is put back before checking, while the trimmed form stays in use for
            // building paths.
            if (!Directory.Exists(root.Length == 2 && root[1] == ':' ? root + @"\" : root)) return $"the site root {root} is not there";
            string sys = SyderioSystemLayout.SystemRoot(root);
            var made = new List<string>();
            var folders = new[] { sys }.Concat(SyderioSystemLayout.RootNames.Select(n => Path.Combine(sys, n)))
                                       .Append(Path.Combine(sys, "Company", "Installer")).ToList();
            foreach (string p in folders)
            {
                if (!Directory.Exists(p)) { Directory.CreateDirectory(p); made.Add(p); }
            }
            var info = new DirectoryInfo(sys);
            var attrs = info.Attributes | FileAttributes.Hidden | FileAttributes.System;
            if (info.Attributes != attrs) info.Attributes = attrs;
            // Every folder gets the deny-delete rule; the system folder also for what is inside it.
            string? rightsNote = null;
            // The ??= keeps the first failure only, but every folder is still tried, because the
            // rule call runs only while rightsNote is null; after one failure the rest are not
            // attempted.
            foreach (string p in folders) rightsNote ??= DenyDeleteOfFolderItself(p, alsoChildren: p == sys);
            if (made.Count > 0) FloSyncLog.WriteInfo($"[FloSync] Syderio's system folder is ready: {sys}.");
            return rightsNote;
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>
    /// Writes the native marker into the system folder, unless it is already there or the
    /// drive has the general shared folder. Returns null, or why nothing was written.
    /// </summary>
    public static string? MarkNative(string? siteRoot, DateTime? nowUtc = null)
    {
        try
        {
            string root = (siteRoot ?? "").Trim().TrimEnd('\\');
            if (root.Length == 0) return "no site root";
            string sys = SyderioSystemLayout.SystemRoot(root);
            if (!Directory.Exists(sys)) return $"the system folder {sys} is not there yet";
            // An existing marker is kept as it is, even when the general shared folder is also
            // there.
            if (SyderioAreaFiles.HasNativeMarker(sys)) return null;
            // A drive that already has the general shared folder did not start in the
            // system folder, so it is not marked.
            string generalFolder = SyderioSystemLayout.GeneralRoot(root);
            // A drive with the general shared folder is never marked; this is reported through the
            // return value rather than treated as success.
            if (Directory.Exists(generalFolder))
                return $"{generalFolder} exists on this drive, so this company did not start in the system folder";
            SyderioAreaFiles.WriteNativeMarker(sys, nowUtc ?? DateTime.UtcNow);
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>
    /// Marks the system folder as native for a cloud company on a computer that is not the server.
    /// </summary>
    public static string? KeepNative(string? siteRoot, bool cloudCompany, bool isServer) =>
        !cloudCompany || isServer ? null : MarkNative(siteRoot);

    // ---- deciding one folder's own rights ---------------------------

    /// <summary>
    /// Puts a deny rule for the Users group on the folder itself, so it cannot be deleted.
    /// Nothing is added when such a rule is already there.
    /// </summary>
    /// <param name="alsoChildren">Also deny deleting what is inside the folder.</param>
    internal static string? DenyDeleteOfFolderItself(string path, bool alsoChildren = false)
    {
        try
        {
            var info = new DirectoryInfo(path);
            DirectorySecurity acl = info.GetAccessControl(AccessControlSections.Access);
            var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            // Delete alone blocks removing the folder itself; DeleteSubdirectoriesAndFiles on the
            // system folder also blocks removing what is directly inside it through this folder's
            // rights.
            var wanted = FileSystemRights.Delete | (alsoChildren ? FileSystemRights.DeleteSubdirectoriesAndFiles : 0);
            bool already = acl.GetAccessRules(true, false, typeof(SecurityIdentifier))
                .OfType<FileSystemAccessRule>().Any(r => r.AccessControlType == AccessControlType.Deny && r.IdentityReference.Equals(users) &&
                    (r.FileSystemRights & wanted) == wanted && r.InheritanceFlags == InheritanceFlags.None);
            if (already) return null;
            // No inheritance, so files inside the folders can still be deleted by their own
            // rights.
            acl.AddAccessRule(new FileSystemAccessRule(users, wanted, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Deny));
            info.SetAccessControl(acl);
            return null;
        }
        catch (Exception ex) { return $"could not protect {path}: {ex.Message}"; }
    }

    // ---- the plan ---------------------------------------------------

    /// <summary>True when a device is a server, by its app kind or its user name.</summary>
    public static bool IsServer(FloSyncDeviceEntry e) =>
        FloSyncAppKinds.Normalize(e.AppKind) == "server" || string.Equals(e.UserName, "Server", StringComparison.OrdinalIgnoreCase);

    /// <summary>The owner's devices among the cloud cards, and this one when this computer is the owner's.</summary>
    public static IReadOnlyCollection<string> OwnerComputers(bool iAmOwner, string? myId, IEnumerable<FloSyncDeviceEntry>? cloudCards)
    {
        var owners = new HashSet<string>(StringComparer.Ordinal);
        foreach (FloSyncDeviceEntry c in cloudCards ?? Array.Empty<FloSyncDeviceEntry>())
            if (c.IsOwnerDevice) owners.Add(FloSyncAccess.NormalizeDevice(c.DeviceId));
        // The owner's own id is added even when the cloud cards do not yet list it; ids are
        // normalized so the same device is counted once.
        if (iAmOwner && !string.IsNullOrWhiteSpace(myId)) owners.Add(FloSyncAccess.NormalizeDevice(myId));
        return owners;
    }

    /// <summary>The no-server control built from the cloud cards.</summary>
    public static NoServerControl NoServerFrom(bool iAmOwner, IEnumerable<FloSyncDeviceEntry>? cloudCards) =>
        new(iAmOwner, (cloudCards ?? Array.Empty<FloSyncDeviceEntry>()).Where(c => c.IsOwnerDevice).Select(c => c.DeviceId).ToList());

    /// <summary>
    /// True when this computer is the owner's and there is no server among the others, so the
    /// owner sends the control folder.
    /// </summary>
    public static bool OwnerSendsControl(NoServerControl? noServer, IEnumerable<FloSyncDeviceEntry> others) =>
        noServer is { IAmOwner: true } && !others.Any(IsServer);

    /// <summary>
    /// True when the reports folder in the config is at its place in the system folder, is not
    /// paused, and is shared with at least one server other than this device.
    /// </summary>
    public static bool ReportsLinkedToServer(JsonArray? configFolders, string? siteRoot, string? myId, IEnumerable<FloSyncDeviceEntry> devices)
    {
        try
        {
            JsonObject? report = configFolders?.OfType<JsonObject>().FirstOrDefault(o => ReadString(o, "id") == "syderio-system-reports");
            if (report == null) return false;
            string wanted = Path.Combine(SyderioSystemLayout.SystemRoot(siteRoot), "Reports");
            string path = (ReadString(report, "path") ?? "").Replace('/', '\\').TrimEnd('\\');
            // Both checks must pass: the path must be under the system root and equal to Reports
            // there, compared without regard to case.
            if (!SyderioSystemLayout.IsUnderSystemRoot(path) || !string.Equals(path, wanted, StringComparison.OrdinalIgnoreCase)) return false;
            // A "paused" value that is not a bool is treated as not paused.
            try { if (report["paused"]?.GetValue<bool>() ?? false) return false; } catch { }
            var serverIds = new HashSet<string>(devices.Where(e => IsServer(e) && FloSyncRegistry.IsValidDeviceId(e.DeviceId) && !string.Equals(e.DeviceId, myId, StringComparison.OrdinalIgnoreCase)).Select(e => e.DeviceId),
                StringComparer.OrdinalIgnoreCase);
            // Needs at least one valid server other than this device that also appears in the
            // folder's device list.
            return serverIds.Count > 0 && Devices(report).Overlaps(serverIds);
        }
        catch { return false; }
    }

    /// <summary>
    /// The five built-in folders: company, control, people, reports and installer, each with
    /// its type and the devices that share it.
    /// </summary>
    public static IReadOnlyList<SyderioBuiltInFolder> Plan(
        string? siteRoot, bool isServer, string? myId, IEnumerable<FloSyncDeviceEntry> others,
        NoServerControl? noServer = null)
    {
        // myId is placed first and duplicates dropped case-insensitively, then the list is sorted
        // ordinally so the same devices always give the same order and config comparisons stay
        // stable.
        IReadOnlyList<string> Devices(IEnumerable<FloSyncDeviceEntry> l) =>
            new[] { myId }.Concat(l.Select(e => e.DeviceId)).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.Ordinal).ToList()!;

        string root = SyderioSystemLayout.SystemRoot(siteRoot);
        // Anything that is not a valid device id would be written into every folder, so it is
        // left out.
        var have = others.Where(o => FloSyncRegistry.IsValidDeviceId(o.DeviceId) && !string.Equals(o.DeviceId, myId, StringComparison.OrdinalIgnoreCase)).ToList();
        // A server shares reports, installer and control with the computers; a computer shares
        // them only with servers.
        IEnumerable<FloSyncDeviceEntry> serverPeers = isServer ? have.Where(e => !IsServer(e)) : have.Where(IsServer);
        string controlType = isServer ? SendOnly : ReceiveOnly;
        IReadOnlyList<string> controlDevices = Devices(serverPeers);
        // Without a server the owner sends the control folder and the others receive it from the owner's devices.
        if (noServer is not null && !isServer && !have.Any(IsServer))
        {
            var owners = new HashSet<string>(noServer.OwnerDeviceIds ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // The owner shares control with every valid peer in both directions, whereas a
            // non-owner receives only from peers listed as owner devices; with no owner device
            // among the peers that list holds this computer alone.
            if (noServer.IAmOwner) { controlType = SendReceive; controlDevices = Devices(have); }
            else { controlType = ReceiveOnly; controlDevices = Devices(have.Where(e => owners.Contains(e.DeviceId))); }
        }
        return new[]
        {
            new SyderioBuiltInFolder("syderio-system-company", "Syderio System - Company",
                Path.Combine(root, "Company"), SendReceive, Devices(have),
                isServer, true, CompanyIgnoreLines, null),
            new SyderioBuiltInFolder("syderio-system-control", "Syderio System - Control",
                Path.Combine(root, "Control"), controlType, controlDevices,
                false, false, null, null),
            new SyderioBuiltInFolder("syderio-system-people", "Syderio System - People",
                Path.Combine(root, "People"), SendReceive, Devices(have),
                isServer, true, null, null),
            new SyderioBuiltInFolder("syderio-system-reports", "Syderio System - Reports",
                Path.Combine(root, "Reports"), isServer ? ReceiveOnly : SendOnly, Devices(serverPeers),
                isServer, false, null, null),
            new SyderioBuiltInFolder("syderio-system-installer", "Syderio System - Installer",
                Path.Combine(root, "Company", "Installer"), isServer ? SendOnly : ReceiveOnly, Devices(serverPeers),
                false, !isServer,
                isServer ? ServerInstallerIgnoreLines : PcInstallerIgnoreLines,
                isServer ? null : 0),
        };
    }

    /// <summary>
    /// True when the installer file has local changes and its global record is a real,
    /// valid, non-empty file with no local flags, so the installers should be reverted.
    /// </summary>
    public static bool ShouldRevertInstallers(IReadOnlyCollection<SyderioLocalChange> changes, JsonObject? setupInfo)
    {
        // No local changes means nothing to revert, and setupInfo is not read.
        if (changes == null || changes.Count == 0) return false;
        try
        {
            var file = (setupInfo?["global"] as JsonObject);
            if (file == null) return false;
            if (file["deleted"]?.GetValue<bool>() ?? false) return false;
            if (file["invalid"]?.GetValue<bool>() ?? false) return false;
            // Any non-zero local flag means the global record is not one to revert to.
            if ((file["localFlags"]?.GetValue<long>() ?? 0L) != 0L) return false;
            // An empty or missing size means there is no real installer to revert to.
            if ((file["size"]?.GetValue<long>() ?? 0L) <= 0L) return false;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// What a folder's own config entry should end up as - the given one with FloSync's
    /// own parts swapped in, everything else left as it is.
    /// </summary>
    public static JsonObject BuildConfig(JsonObject? existing, SyderioBuiltInFolder f)
    {
        if (!SyderioSystemLayout.IsUnderSystemRoot(f.Path) || !SyderioSystemLayout.BuiltInFolderIds.Contains(f.Id))
            throw new InvalidOperationException("FloSync refuses a built-in folder outside the system folder: " + f.Path);
        // Working on a deep clone leaves the caller's object unchanged and keeps any unknown keys
        // as they were.
        JsonObject o = existing != null ? (JsonObject)existing.DeepClone() : new JsonObject();
        o["id"] = f.Id;
        o["label"] = f.Label;
        o["path"] = f.Path;
        o["type"] = f.Type;
        o["fsWatcherEnabled"] = true;
        o["ignorePerms"] = true;
        o["ignoreDelete"] = f.IgnoreDelete;
        o["paused"] = false;
        o["markerName"] = ".stfolder";
        if (f.MaxConflicts is { } mc) o["maxConflicts"] = mc;

        var byId = new Dictionary<string, JsonNode>(StringComparer.OrdinalIgnoreCase);
        if (existing?["devices"] is JsonArray arr)
            foreach (JsonNode? d in arr)
                if (d is JsonObject dj && dj["deviceID"]?.GetValue<string>() is { } id) byId[id] = dj.DeepClone();
        var devices = new JsonArray();
        // Devices not in the plan are dropped, and the order follows the plan.
        foreach (string id in f.Devices)
            devices.Add(byId.TryGetValue(id, out JsonNode? keep) ? keep : new JsonObject {
                ["deviceID"] = id, ["introducedBy"] = "", ["encryptionPassword"] = ""});
        o["devices"] = devices;

        // Folders that keep versions move replaced or removed files to the trash can for 30 days.
        o["versioning"] = f.KeepVersions
            ? new JsonObject { ["type"] = "trashcan", ["params"] = new JsonObject { ["cleanoutDays"] = 30.ToString() },
                               ["cleanupIntervalS"] = 3600, ["fsPath"] = "", ["fsType"] = "basic" }
            : new JsonObject { ["type"] = "", ["params"] = new JsonObject(), ["cleanupIntervalS"] = 3600, ["fsPath"] = "", ["fsType"] = "basic" };
        return o;
    }

    /// <summary>
    /// True when a folder's config already is what is wanted: same path, label and type, the
    /// same delete setting, running with the watcher on and permissions ignored, the same
    /// kind of versioning and conflict limit, and the same devices.
    /// </summary>
    public static bool Matches(JsonObject? existing, JsonObject wanted)
    {
        static bool B(JsonObject o, string k) { try { return o[k]?.GetValue<bool>() ?? false; } catch { return false; } }
        if (existing == null) return false;
        // Text compares case-sensitively, so a path differing only in case counts as a change.
        if (Text(existing, "path") != Text(wanted, "path") || Text(existing, "label") != Text(wanted, "label") || Text(existing, "type") != Text(wanted, "type")) return false;
        if (B(existing, "ignoreDelete") != B(wanted, "ignoreDelete") || B(existing, "paused") || !B(existing, "fsWatcherEnabled") || !B(existing, "ignorePerms")) return false;
        var existingTrash = (existing["versioning"] as JsonObject);
        var wantedTrash = wanted["versioning"] as JsonObject;
        // Only the versioning type is compared, so a changed cleanout period alone is not a
        // mismatch.
        if (existingTrash?["type"]?.ToString() != wantedTrash?["type"]?.ToString()) return false;
        // The conflict limit is checked only when the wanted config sets one; an existing limit is
        // otherwise ignored.
        if (wanted["maxConflicts"] != null && existing["maxConflicts"]?.ToString() != wanted["maxConflicts"]!.ToString()) return false;
        var have = Devices(existing);
        var wantedD = Devices(wanted);
        // Devices are compared as sets without regard to case, so order and duplicates do not
        // matter.
        return have.SetEquals(wantedD);
    }
    private static HashSet<string> Devices(JsonObject o)
    {
        var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (o["devices"] is JsonArray arr)
            foreach (JsonObject d in arr.OfType<JsonObject>())
                if (d["deviceID"]?.GetValue<string>() is { } id) s.Add(id);
        return s;
    }

    /// <summary>
    /// The path of the best copy of an installer among the given folders: the highest version,
    /// and among equal or unreadable versions the newest file. Null when no folder has it.
    /// </summary>
    public static string? BestInstaller(IEnumerable<string> folders, string fileName,
        Func<string, string?>? readVersion = null, Func<string, DateTime?>? readTime = null)
    {
        readVersion ??= LatestVersionReader.VersionOfFile;
        readTime ??= p =>
        {
            try { return File.Exists(p) ? File.GetLastWriteTimeUtc(p) : null; }
            catch { return null; }
        };
        string? best = null;
        string? bestVersion = null;
        DateTime bestTime = DateTime.MinValue;
        foreach (string folder in folders)
        {
            if (string.IsNullOrWhiteSpace(folder)) continue;
            string path = Path.Combine(folder, fileName);
            DateTime? time;
            try { time = File.Exists(path) ? readTime(path) : null; }
            catch { time = null; }
            // A copy that is missing, or whose time cannot be read, is skipped entirely, even if
            // its version could be read.
            if (!time.HasValue) continue;
            string? version = FloSyncAppVersion.Normalize(readVersion(path));
            bool take;
            // The first readable copy is always taken, whatever its version or time, so later
            // copies are judged against it.
            if (best == null) take = true;
            else
            {
                int? cmp = version == null || bestVersion == null ? null : FloSyncAppVersion.Compare(version, bestVersion);
                // A null comparison is false for both cmp > 0 and cmp == 0, so an unreadable
                // version on either side falls back to the newer file time; a later copy with a
                // lower version is never taken.
                take = cmp > 0 || ((cmp == null || cmp == 0) && time.Value > bestTime);
            }
            if (take)
            {
                best = path;
                bestVersion = version;
                bestTime = time.Value;
            }
        }
        return best;
    }

    internal static string? ReadString(JsonObject o, string k)
    {
        try { return o[k]?.GetValue<string>(); }
        catch { return o[k]?.ToString(); }
    }

    internal static string? Text(JsonObject o, string k)
    {
        try { return o[k]?.GetValue<string>(); }
        catch { return o[k]?.ToString(); }
    }
}
