using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Syderio.Modules.FloSync.Services;

// Every decision the install's setup makes about Syncthing's config, as pure data-in / data-out:
// the JSON node for a folder or a device, the GET-then-PUT judgement that skips an unchanged one,
// which leftover folders to remove, the seeded config, and the ignore-list.
public static class SyncthingConfigPlanner
{
    // seconds; Syncthing's default is 3600, which would rescan every folder once an hour
    public const int FullRescanIntervalS = 86400;
    /// <summary>
    /// Seven days, used only for a server site; a folder at the one-day rate is raised to this, but
    /// never lowered back.
    /// </summary>
    public const int ServerFullRescanIntervalS = 604800;
    private const int SyncthingDefaultRescanIntervalS = 3600;

    // a folder Syncthing created with no setting of its own: 3600, or an absent field, which reads
    // back as the same thing
    private static bool IsDefaultRescan(JsonObject? folder)
    {
        // An absent field counts as default because Syncthing reads a missing rate back as 3600.
        JsonNode? value = folder?["rescanIntervalS"];
        if (value is null)
            return true;
        try
        {
            return value.GetValue<int>() == SyncthingDefaultRescanIntervalS;
        }
        catch
        {
            // A value that isn't an int, such as a string, counts as a rate of the folder's own
            // and is left alone.
            return false;
        }
    }

    /// <summary>
    /// Unlike IsDefaultRescan, an absent field matches nothing, so a missing rate never passes as
    /// the one-day or seven-day rate.
    /// </summary>
    private static bool RescanIs(JsonObject? folder, int seconds)
    {
        JsonNode? value = folder?["rescanIntervalS"];
        if (value is null)
            return false;
        try
        {
            return value.GetValue<int>() == seconds;
        }
        catch
        {
            return false;
        }
    }

    // one day, or seven on a server site
    public static int FullRescanIntervalFor(FloSyncSite? site)
        => site?.Kind == FloSyncSiteKind.Server
            ? ServerFullRescanIntervalS
            : FullRescanIntervalS;

    // what to send for a folder: the wanted rate for a folder left at Syncthing's default, the server
    // rate over a folder at the one-day rate, or nothing where the folder already has a rate of its own
    private static int? RescanToSet(JsonObject? existing, int wanted)
    {
        if (existing is null || IsDefaultRescan(existing))
            return wanted;
        // Only the one-day rate is raised to seven days; any other custom rate, such as 7200,
        // stays untouched.
        if (wanted == ServerFullRescanIntervalS && RescanIs(existing, FullRescanIntervalS))
            return wanted;
        return null;
    }

    public static string DeviceName(FloSyncDeviceEntry e) => e.DisplayName;

    // The device node to send — always named by DeviceName, over whatever name Syncthing already has.
    public static JsonObject BuildDevice(FloSyncDeviceEntry e, JsonObject? existing = null)
    {
        // Cloning keeps fields this setup doesn't own and leaves the caller's GET result
        // unchanged.
        JsonObject node = existing is not null ? (JsonObject)existing.DeepClone() : new JsonObject();
        node["deviceID"] = e.DeviceId;
        node["name"] = DeviceName(e);
        // The address list is replaced outright, so any static addresses are dropped and the node
        // keeps only "dynamic".
        node["addresses"] = new JsonArray("dynamic");
        node["autoAcceptFolders"] = false; // folders this device shares are not accepted automatically
        // A device that is already paused stays paused; only a missing field is filled in.
        if (node["paused"] is null)
            node["paused"] = false;
        return node;
    }

    /// <summary>
    /// Pause state is not compared, so a paused device that otherwise matches is not rewritten.
    /// </summary>
    public static bool DeviceMatches(JsonObject existing, FloSyncDeviceEntry e) =>
        existing["name"]?.GetValue<string>() == DeviceName(e)
        && existing["autoAcceptFolders"]?.GetValue<bool>() is false
        && existing["addresses"] is JsonArray addresses && addresses.Count == 1
        && addresses[0]?.GetValue<string>() == "dynamic";

    public static List<FloSyncDeviceEntry> DevicesToUpsert(JsonArray? existingDevices, IEnumerable<FloSyncDeviceEntry> desired)
    {
        // Device IDs are compared case-insensitively here and in Compose and DeviceIds, so "ABC"
        // and "abc" are one device.
        Dictionary<string, JsonObject> existing = new(StringComparer.OrdinalIgnoreCase);
        if (existingDevices is not null)
            foreach (JsonObject device in existingDevices.OfType<JsonObject>())
            {
                string? id = device["deviceID"]?.GetValue<string>();
                if (id is not null)
                    existing[id] = device;
            }
        List<FloSyncDeviceEntry> upserts = new();
        foreach (FloSyncDeviceEntry e in desired)
        {
            // A device that is missing or differs in name, auto-accept or addresses is queued;
            // devices not in the desired list are never removed here.
            if (!existing.TryGetValue(e.DeviceId, out JsonObject? current) || !DeviceMatches(current, e))
                upserts.Add(e);
        }
        return upserts;
    }

    // every folder but the test fixture
    public static List<string> FoldersToRemove(JsonArray? folders)
        => folders?.OfType<JsonObject>().Select(f => f["id"]?.GetValue<string>() ?? "")
            .Where(id => id.Length > 0 && id != "flosync-test").ToList() ?? new();

    // every folder not wanted now, whatever it is called
    public static List<string> FoldersToRemove(JsonArray? folders, IEnumerable<string> wantedIds)
    {
        // Folder IDs, unlike device IDs, are compared case-sensitively, so "Docs" does not keep
        // "docs".
        HashSet<string> keep = new(wantedIds, StringComparer.Ordinal);
        return folders?.OfType<JsonObject>().Select(f => f["id"]?.GetValue<string>() ?? "")
            .Where(id => id.Length > 0 && !keep.Contains(id)).ToList() ?? new();
    }

    // what the folder step does, decided per company folder: the node to send and whether its
    // record needs writing at all; the trial folder goes to the on-demand store when asked
    public static List<FolderPutPlan> PlanFolders(JsonArray? existingFolders, IEnumerable<FloSyncFolder> list, FloSyncSite site,
        string ownDeviceId, IEnumerable<string> otherDeviceIds, bool trialOnStore = false)
    {
        // Validation runs once here, and BuildFolderFor gets the validated list; BuildFolderFor
        // validates again because it is also public.
        IReadOnlyList<FloSyncFolder> all = FloSyncFolders.Valid(list);
        List<string> others = otherDeviceIds.ToList();
        List<FolderPutPlan> plans = new();
        foreach (FloSyncFolder entry in FloSyncFolders.CompanyFolders(all))
        {
            // When the GET holds duplicate IDs, the first folder wins.
            JsonObject? existing = existingFolders?.OfType<JsonObject>()
                .FirstOrDefault(f => f["id"]?.GetValue<string>() == entry.Id);
            JsonObject wanted = BuildFolderFor(entry, all, existing, ownDeviceId, others, site, trialOnStore && entry.IsTrial);
            // The flag is true when the folder must be written, i.e. it is the negation of a
            // match; a folder missing from Syncthing is always written.
            plans.Add(new FolderPutPlan(entry, wanted, !FolderMatches(existing, wanted)));
        }
        return plans;
    }

    // The test folder's node to send: the site's folder path (or the company drive's desktop folder
    // without a site), the site's rescan rate, and the device list normalised to every device.
    // <param name="onDemandStore">use the site's on-demand store path instead</param>
    public static JsonObject BuildFolder(JsonObject? existing, string ownDeviceId, IEnumerable<string> otherDeviceIds, FloSyncSite? site = null, bool onDemandStore = false)
    {
        // Checked before the path is chosen, because the store path comes only from a site.
        if (onDemandStore && site is null)
            throw new InvalidOperationException("the on-demand store needs a site");
        string folderPath = onDemandStore
            ? site!.StoreFolderPath ?? "" // reached only when a site is in hand, checked a few lines up
            : site?.FolderPath ?? CompanyDrive.Current.DesktopFolderPath;
        // Each kind of path has its own guard, and a site-less path is checked without site rules.
        // Any rejection throws instead of sending a node.
        if (!(onDemandStore ? FloSyncPathGuard.IsAllowedStorePath(folderPath, site)
            : site is null ? FloSyncPathGuard.IsAllowedFolderPath(folderPath)
            : FloSyncPathGuard.IsAllowedFolderPath(folderPath, site)))
            throw new InvalidOperationException($"FloSync refuses any folder path other than {folderPath}");
        return Compose(existing, "flosync-test", "FloSync Test", folderPath, ownDeviceId, otherDeviceIds, FullRescanIntervalFor(site));
    }

    // the node for a company folder from the folder list, at the site's linked path (or the store
    // for the trial folder); FloSync refuses a folder not in the list and any path the guard rejects
    public static JsonObject BuildFolderFor(FloSyncFolder entry, IEnumerable<FloSyncFolder> folders, JsonObject? existing, string ownDeviceId, IEnumerable<string> otherDeviceIds,
        FloSyncSite site, bool onDemandStore = false)
    {
        IReadOnlyList<FloSyncFolder> all = FloSyncFolders.Valid(folders);
        var entryPath = FloSyncSite.Normalize(site.FolderPathFor(entry));
        // The entry must appear in the validated list with the same ID and the same normalised
        // path, compared case-insensitively, so an entry from outside the list is refused.
        if (!all.Any(v => v.Id == entry.Id && string.Equals(FloSyncSite.Normalize(site.FolderPathFor(v)), entryPath, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"FloSync refuses a folder that is not in the folder list: {entry.Id}");
        if (onDemandStore && !entry.IsTrial)
            throw new InvalidOperationException("only the trial folder has a store");
        string folderPath = onDemandStore
            ? site.StoreFolderPath ?? ""
            : FloSyncLinkedFolders.PathFor(site, all.First(v => v.Id == entry.Id), ownDeviceId);
        if (!(onDemandStore ? FloSyncPathGuard.IsAllowedStorePath(folderPath, site)
            : FloSyncPathGuard.IsAllowedFolderPath(folderPath, site, all, ownDeviceId)))
            throw new InvalidOperationException($"FloSync refuses any folder path other than {folderPath}");
        return Compose(existing, entry.Id, entry.Name, folderPath, ownDeviceId, otherDeviceIds, FullRescanIntervalFor(site));
    }

    private static JsonObject Compose(JsonObject? existing, string folderId, string label, string folderPath,
        string ownDeviceId, IEnumerable<string> otherDeviceIds, int fullRescanS)
    {
        JsonObject node = existing is not null ? (JsonObject)existing.DeepClone() : new JsonObject();
        node["id"] = folderId;
        node["label"] = label;
        node["path"] = folderPath;
        node["type"] = "sendreceive";
        node["fsWatcherEnabled"] = true;
        node["ignorePerms"] = true;
        node["paused"] = false;
        node["markerName"] = ".stfolder";
        // No rate is written when the folder already has a custom one, so the cloned value
        // survives.
        if (RescanToSet(existing, fullRescanS) is int rescan)
            node["rescanIntervalS"] = rescan;
        // Existing per-device entries are kept whole, for example encryption passwords, and only
        // devices that are new get blank fields.
        Dictionary<string, JsonNode?> byDevice = new(StringComparer.OrdinalIgnoreCase);
        if (existing?["devices"] is JsonArray existingDevices)
            foreach (JsonObject device in existingDevices.OfType<JsonObject>())
            {
                string? id = device["deviceID"]?.GetValue<string>();
                if (id is not null)
                    byDevice[id] = device.DeepClone();
            }
        // Own device first, duplicates dropped without regard to case, then an ordinal sort gives
        // a stable order, so repeated plans produce the same array.
        IOrderedEnumerable<string> allDevices = new[] { ownDeviceId }.Concat(otherDeviceIds)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.Ordinal);
        JsonArray deviceList = new();
        foreach (string deviceId in allDevices)
        {
            deviceList.Add(byDevice.TryGetValue(deviceId, out JsonNode? kept)
                ? kept
                : new JsonObject
                {
                    ["deviceID"] = deviceId,
                    ["introducedBy"] = "",
                    ["encryptionPassword"] = "",
                });
        }
        // Devices that are not wanted now are dropped, because the list is rebuilt rather than
        // merged.
        node["devices"] = deviceList;
        // Versioning is always overwritten with 30-day trashcan, which is the shape FolderMatches
        // checks.
        node["versioning"] = new JsonObject
        {
            ["type"] = "trashcan",
            ["params"] = new JsonObject { ["cleanoutDays"] = "30" },
            ["cleanupIntervalS"] = 3600,
            ["fsPath"] = "",
            ["fsType"] = "basic",
        };
        return node;
    }

    // GET-then-PUT equality over the fields the setup owns: path, label, send/receive, the watcher,
    // the permission setting, the pause state, the rescan rate, the versioning shape and the device list
    public static bool FolderMatches(JsonObject? existing, JsonObject wanted)
    {
        if (existing is null)
            return false;
        if (existing["path"]?.GetValue<string>() != wanted["path"]?.GetValue<string>())
            return false;
        // A node with no label is compared against "FloSync Test", the test folder's label.
        if (existing["label"]?.GetValue<string>() != (wanted["label"]?.GetValue<string>() ?? "FloSync Test"))
            return false;
        if (existing["type"]?.GetValue<string>() != "sendreceive")
            return false;
        if (existing["fsWatcherEnabled"]?.GetValue<bool>() != true)
            return false;
        if (existing["ignorePerms"]?.GetValue<bool>() != true)
            return false;
        // A missing paused field is treated as unpaused.
        if (existing["paused"]?.GetValue<bool>() is true) // only an explicit true counts as paused
            return false;
        // a folder whose rate would still be set (left at the default, or at one day where seven is wanted)
        // doesn't match until it carries the wanted rate
        if (wanted["rescanIntervalS"] is JsonValue wantedRescan && wantedRescan.TryGetValue<int>(out int wantedRescanS)
            && wantedRescanS is FullRescanIntervalS or ServerFullRescanIntervalS && RescanToSet(existing, wantedRescanS) is not null
            && !RescanIs(existing, wantedRescanS))
            return false;
        if (existing["versioning"] is not JsonObject existingVersioning)
            return false;
        if (existingVersioning["type"]?.GetValue<string>() != "trashcan")
            return false;
        // ToString accepts cleanoutDays stored as the string "30" or the number 30.
        if (existingVersioning["params"]?["cleanoutDays"]?.ToString() != "30")
            return false;
        HashSet<string> have = DeviceIds(existing["devices"] as JsonArray);
        HashSet<string> need = DeviceIds(wanted["devices"] as JsonArray);
        // Device order and per-device settings are ignored; only the set of IDs must be equal.
        return have.SetEquals(need);
    }

    private static HashSet<string> DeviceIds(JsonArray? a)
    {
        HashSet<string> ids = new(StringComparer.OrdinalIgnoreCase);
        if (a is not null)
            foreach (JsonNode? d in a)
            {
                string? id = d?["deviceID"]?.GetValue<string>();
                if (id is not null)
                    ids.Add(id);
            }
        return ids;
    }

    // The config the bundled sync process is seeded with: GUI on the API address with an API key
    // (generated once, kept across re-seeds), no browser opening, usage and crash reporting off,
    // no auto-upgrade.
    public static string ProvisionConfigXml(string xml, string? apiAddress = null)
    {
        XDocument doc = XDocument.Parse(xml);
        XElement root = doc.Root ?? throw new InvalidOperationException("config.xml has no root");
        XElement gui = root.Element("gui") ?? throw new InvalidOperationException("config.xml has no gui");
        void Set(XElement parent, string name, string value)
        {
            XElement? e = parent.Element(name);
            if (e is null)
                parent.Add(e = new XElement(name));
            e.Value = value;
        }
        // The default is loopback port 8385, and a given apiAddress replaces any address already
        // in the file.
        Set(gui, "address", apiAddress ?? "127.0.0.1:8385");
        gui.SetAttributeValue("enabled", "true");
        gui.SetAttributeValue("tls", "false");
        // A key that is present and not blank is kept, so clients holding it keep working after a
        // re-seed; 16 random bytes become 32 lowercase hex characters.
        if (string.IsNullOrWhiteSpace(gui.Element("apikey")?.Value))
            Set(gui, "apikey", Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant());
        XElement options = root.Element("options") ?? throw new InvalidOperationException("config.xml has no options");
        Set(options, "startBrowser", "false");
        // A value of -1 declines usage reporting.
        Set(options, "urAccepted", "-1");
        Set(options, "crashReportingEnabled", "false");
        // Zero hours turns automatic upgrades off.
        Set(options, "autoUpgradeIntervalH", "0");
        return doc.ToString();
    }

    // A folder's .stignore: the patterns FloSync sends added to whatever's there; lines nobody asked
    // to remove are never dropped
    public static string MergeIgnoreLines(string existingText, IEnumerable<string> patterns, IEnumerable<string>? remove = null)
    {
        // CRLF is normalised to LF, and trailing blank lines are removed, so each merge ends with
        // exactly one newline instead of gaining extra ones.
        List<string> lines = (existingText ?? "").Replace("\r\n", "\n").Split('\n').ToList();
        while (lines.Count > 0 && lines[^1].Length == 0)
            lines.RemoveAt(lines.Count - 1);
        return string.Join("\n", MergeIgnoreList(lines, patterns, remove)) + "\n";
    }

    // The pattern set in memory: patterns added once each after the lines already there; lines to
    // remove are matched trimmed and dropped, unless they are also among the patterns sent.
    public static List<string> MergeIgnoreList(IEnumerable<string> have, IEnumerable<string> patterns, IEnumerable<string>? remove = null)
    {
        // Patterns are added untrimmed and compared by exact text, while lines to remove are
        // compared trimmed.
        List<string> final = patterns.ToList();
        List<string> result = have.ToList();
        if (remove is not null)
        {
            HashSet<string> drop = new(remove.Select(r => (r ?? "").Trim()).Where(r => r.Length > 0), StringComparer.Ordinal);
            // A line that is both sent and asked to be removed stays, since sending it takes
            // precedence.
            drop.ExceptWith(final.Select(w => (w ?? "").Trim()));
            if (drop.Count > 0)
                result.RemoveAll(l => drop.Contains((l ?? "").Trim()));
        }
        foreach (string p in final)
        {
            // Only new patterns are appended; duplicates already present in the existing lines are
            // left as they are.
            if (!result.Contains(p))
                result.Add(p);
        }
        return result;
    }

    /// <summary>
    /// Returns null when the gui or apikey element is absent, and an empty string when the key is
    /// empty.
    /// </summary>
    public static string? ReadApiKey(string xml) =>
        XDocument.Parse(xml).Root?.Element("gui")?.Element("apikey")?.Value;
}
