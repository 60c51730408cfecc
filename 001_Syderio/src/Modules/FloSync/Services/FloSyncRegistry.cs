using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Syderio.Modules.FloSync.Services;

/// <summary>Logic for the shared device registry: one small JSON card per computer, kept in a folder every computer can reach (a synced folder). No network code lives here.</summary>
public static class FloSyncRegistry
{
    /// <summary>A device ID is eight groups of seven Base32 characters (letters + digits 2-7), separated by dashes.</summary>
    private static readonly Regex DeviceIdPattern = new(@"^([A-Z2-7]{7}-){7}[A-Z2-7]{7}$", RegexOptions.Compiled);

    /// <summary>True when the text is a valid device ID: eight groups of seven Base32 characters (letters + digits 2-7), separated by dashes, that also passes the check characters.</summary>
    public static bool IsValidDeviceId(string? id) =>
        id is not null && DeviceIdPattern.IsMatch(id) && DeviceIdCheck.HasValidCheckChars(id);

    // ---------------------------------------------------------------- Serialisation

    public static string Serialize(FloSyncDeviceEntry e)
    {
        // Build the document; the optional parts below are only written when set.
        var root = new JsonObject
        {
            ["deviceId"] = e.DeviceId,
            ["machine"] = e.Machine,
            ["userName"] = e.UserName,
            ["updatedUtc"] = e.UpdatedUtc.ToUniversalTime().ToString("o"),
        };
        if (!string.IsNullOrEmpty(e.PublicKey))
        {
            root["publicKey"] = e.PublicKey;
            // A fingerprint not given is derived from the key, so a card with a key always carries
            // one; Parse recomputes it from the key and ignores the stored value.
            root["keyFingerprint"] = e.KeyFingerprint ?? DeviceKeys.Fingerprint(e.PublicKey);
            root["cloudReady"] = e.CloudReady;
        }
        // Keep Everything: only written when set, so a card without it leaves the setting off.
        if (e.KeepAll) root["keepAll"] = true;
        // The folders this computer keeps, distinct and in ordinal order.
        if (e.KeepAllFolders is { Count: > 0 })
        {
            var ids = new JsonArray();
            // Distinct and ordinal ordering make the output the same for the same set, so
            // rewriting an unchanged card yields identical text.
            foreach (var x in e.KeepAllFolders.Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal)) ids.Add(x);
            root["keepAllFolders"] = ids;
        }
        // What version this device runs, the product line it runs as and when it took that version (written only when the version is known).
        var av = FloSyncAppVersion.Normalize(e.AppVersion);
        // Kind and since-time are only written with a version, and Parse only reads them when a
        // valid version is present.
        if (av is not null)
        {
            root["appVersion"] = av;
            var ak = FloSyncAppKinds.Normalize(e.AppKind);
            if (ak is not null) root["appKind"] = ak;
            // Times are stored as round-trip "o" strings in UTC, for example
            // 2020-01-02T03:04:05.0000000Z, which Parse reads back as UTC.
            if (e.AppVersionSinceUtc.HasValue) root["appVersionSinceUtc"] = e.AppVersionSinceUtc.Value.ToUniversalTime().ToString("o");
        }
        // The worker's locks, when known.
        if (e.Locks is not null) root["lockWorker"] = e.Locks.ToJson();
        // The computer's drive encryption (one row per drive), when any.
        if (e.DriveEncryption is { Count: > 0 }) root["driveEncryption"] = DriveEncryptionJson.ToJson(e.DriveEncryption);
        // The machine's load reading, when known.
        if (e.Load is not null) root["load"] = MachineLoadJson.ToJson(e.Load);
        // The problems this device has reported, when any.
        if (e.Problems is { Count: > 0 }) root["problems"] = ReportedProblemsJson.ToJson(e.Problems);
        // How many folders this device is set to sync, when any.
        if (e.FolderRules > 0) root["folderRules"] = e.FolderRules;
        // The hold mark is written last by its own helper; Parse reads it back through the
        // matching reader.
        FloSyncHoldMark.Write(root, e.Hold);
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    public static FloSyncDeviceEntry? Parse(string json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject o) return null;
            var deviceId = o["deviceId"]?.GetValue<string>()?.Trim().ToUpperInvariant();
            var machine = o["machine"]?.GetValue<string>()?.Trim() ?? "";
            var user = o["userName"]?.GetValue<string>()?.Trim() ?? "";
            var updated = o["updatedUtc"]?.GetValue<string>();
            // Cards with a bad ID, an empty machine name, a machine name over 64 characters or a
            // user name over 128 are dropped whole rather than trimmed.
            if (!IsValidDeviceId(deviceId) || machine.Length == 0 || machine.Length > 64 || user.Length > 128) return null;
            // AssumeUniversal with AdjustToUniversal reads a time without an offset as UTC and
            // converts one with an offset to UTC, so ages compare in one zone.
            if (!DateTime.TryParse(updated, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var u)) return null;
            // The public key rides along on the same card (a card without one still reads); a missing or malformed key is just left out.
            string? pub = null, fp = null;
            bool ready = false;
            // The key block has its own try so a wrongly typed key or cloudReady value loses only
            // the key, not the whole card.
            try
            {
                var key = o["publicKey"]?.GetValue<string>()?.Trim();
                if (DeviceKeys.IsValidPublicKey(key))
                {
                    pub = key;
                    fp = DeviceKeys.Fingerprint(key!);
                    // cloudReady is only read when a valid key is present, matching Serialize,
                    // which writes it only alongside the key.
                    ready = o["cloudReady"]?.GetValue<bool>() ?? false;
                }
            }
            catch { }
            // Keep Everything: this computer's keep-all setting and which folders it keeps (valid ids only, distinct, at most 200).
            var keepAll = false;
            List<string>? keepFolders = null;
            try { keepAll = o["keepAll"]?.GetValue<bool>() ?? false; } catch { }
            try
            {
                // Invalid folder ids are skipped and at most 200 distinct ids kept, so one
                // oversized list cannot grow the entry without bound.
                if (o["keepAllFolders"] is JsonArray arr)
                    keepFolders = [.. arr.Select(n => n?.GetValue<string>() ?? "").Where(s => FloSyncFolders.ValidateId(s) is null).Distinct(StringComparer.Ordinal).Take(200)];
            }
            catch { keepFolders = null; }
            // What version this device runs, the product line it runs as and when it took that version; a card without it, or one whose values are not valid, just carries none.
            string? appVersion = null, appKind = null;
            DateTime? appSince = null;
            try
            {
                // Any bad type in the version block clears all three version values together, so a
                // kind or since-time never appears without a version.
                appVersion = FloSyncAppVersion.Normalize(o["appVersion"]?.GetValue<string>());
                if (appVersion is not null)
                {
                    appKind = FloSyncAppKinds.Normalize(o["appKind"]?.GetValue<string>());
                    if (DateTime.TryParse(o["appVersionSinceUtc"]?.GetValue<string>(), null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var since))
                        appSince = DateTime.SpecifyKind(since, DateTimeKind.Utc);
                }
            }
            catch { appVersion = appKind = null; appSince = null; }
            // The worker's locks, from their own parser.
            var locks = FloSyncLockState.FromJson(o["lockWorker"]);
            // The computer's drive encryption, from its block's parser.
            var driveEnc = DriveEncryptionJson.FromJson(o["driveEncryption"]);
            // The machine's load reading, from its block's parser.
            var load = MachineLoadJson.FromJson(o["load"]);
            // The problems this device has reported, from their block's parser.
            var problems = ReportedProblemsJson.FromJson(o["problems"]);
            // How many folders this device syncs; a value out of range is read as none.
            var rules = FolderRulesOf(o);
            // An empty keep-all folder list becomes null, the same as a card without the field, so
            // both read the same way.
            return new FloSyncDeviceEntry(deviceId!, machine, user, DateTime.SpecifyKind(u, DateTimeKind.Utc), pub, fp, ready, keepAll, keepFolders is { Count: > 0 } ? keepFolders : null, appVersion, appKind, appSince, locks, driveEnc, load, problems, rules, false, FloSyncHoldMark.Read(o));
        }
        catch { return null; }
    }

    /// <summary>How many folders (roots) the card's writer is set to sync; a missing value, or one outside 1-999, reads as none (0).</summary>
    private static int FolderRulesOf(JsonObject o)
    {
        try
        {
            var n = o["folderRules"]?.GetValue<int>() ?? 0;
            // Only 1 to 999 counts; 0, negatives and 1000 or more read as 0, which Serialize also
            // leaves out.
            return n is > 0 and < 1000 ? n : 0;
        }
        catch { return 0; }
    }

    /// <summary>Keep only usable entries: not this device, and updated within the cut-off (an old card means a device that is gone). One entry per device: when the same ID shows up in more than one card, the most recently updated one wins. Sorted by machine name.</summary>
    public static List<FloSyncDeviceEntry> Filter(IEnumerable<FloSyncDeviceEntry?> entries, string? ownDeviceId, DateTime nowUtc, TimeSpan maxAge) =>
        entries
            .Where(e => e is not null && !string.Equals(e.DeviceId, ownDeviceId, StringComparison.OrdinalIgnoreCase) && nowUtc - e.UpdatedUtc <= maxAge)
            .Select(e => e!)
            .GroupBy(e => e.DeviceId, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(e => e.UpdatedUtc).First())
            .OrderBy(e => e.Machine, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Read every card in the folder (one bad or unreadable file never breaks the rest) and keep the usable ones. A card that cannot be read is rebuilt from its link file when possible, otherwise it is logged once.</summary>
    public static List<FloSyncDeviceEntry> ReadAll(string folder, string? ownDeviceId, DateTime nowUtc)
    {
        var all = new List<FloSyncDeviceEntry?>();
        try
        {
            // A missing folder gives an empty list rather than an error, as no computer has
            // written yet.
            if (!Directory.Exists(folder)) return [];
            foreach (var file in Directory.EnumerateFiles(folder, "*.json"))
            {
                FloSyncDeviceEntry? parsed = null;
                // Any read or parse failure leaves parsed null, so a locked or half-synced file
                // falls through to the rebuild path instead of breaking the loop.
                try { parsed = Parse(File.ReadAllText(file)); } catch { }
                if (parsed is not null) { all.Add(parsed); continue; }
                // A card that cannot be read is rebuilt from the computer's own link file when there is one.
                var own = FromLinksOfDamagedCard(file);
                if (own is not null)
                {
                    FloSyncOwnCard.LogOnce(file, $"[FloSync] card {Path.GetFileName(file)} cannot be read (blank or damaged), the computer is kept from its link file until a good card arrives.");
                    all.Add(own);
                    continue;
                }
                FloSyncOwnCard.LogUnreadableOnce(file);
                // A card that is neither parsed nor rebuilt is added as null; Filter drops nulls,
                // so this only keeps the list shape and never reaches the result.
                all.Add(parsed);
            }
        }
        catch { }   // a folder that cannot be read just shows as empty
        // Filtering runs after the loop so duplicate IDs across files, including rebuilt ones, are
        // settled by the newest update time.
        return Filter(all, ownDeviceId, nowUtc, FloSyncConstants.RegistryMaxAge);
    }

    #region A card that cannot be read, rebuilt from the computer's own link file

    /// <summary>The computer's card when it cannot be read, rebuilt from its link file (ID, computer name, user name, update time and hold mark from that file's header); null when the card's file name is not the one that computer's names give, or the link file cannot be read either.</summary>
    public static FloSyncDeviceEntry? FromLinksOfDamagedCard(string? cardPath)
    {
        try
        {
            if (string.IsNullOrEmpty(cardPath) || !File.Exists(cardPath)) return null;
            var linksPath = Path.ChangeExtension(cardPath, ".links");
            if (!File.Exists(linksPath)) return null;
            var header = FloSyncLinks.Parse(File.ReadAllText(linksPath));
            if (header is null) return null;
            // Only a card whose file name matches the link file's computer name and user name is rebuilt from it.
            if (!string.Equals(Path.GetFileName(cardPath), OwnFileName(header.Machine, header.UserName), StringComparison.OrdinalIgnoreCase)) return null;
            // A rebuilt entry carries no key, keep-all, version, locks or folder count; it only
            // keeps the computer listed until a readable card arrives.
            return new FloSyncDeviceEntry(header.DeviceId, header.Machine, header.UserName, header.UpdatedUtc, null, null, false, false, null, null, null, null, null, null, null, null, 0, false, header.Hold) { FromLinksFallback = true };
        }
        catch { return null; }
    }

    /// <summary>File name of a computer's card, from its computer name and user name (one underscore for every character Windows does not allow in a file name); shared by the writer and the rebuild above, so the two can never get out of step.</summary>
    public static string OwnFileName(string machine, string user)
    {
        var bad = Path.GetInvalidFileNameChars();
        // Each invalid character becomes one underscore, so "a/b" becomes "a_b"; different names
        // can map to the same file.
        string Clean(string x) => string.Concat((x ?? "").Select(c => bad.Contains(c) ? '_' : c));
        // The double underscore separates machine and user, for example PC1 and ann give
        // PC1__ann.json.
        return Clean(machine) + "__" + Clean(user) + ".json";
    }

    #endregion

    // ---------------------------------------------------------------- Disk

    /// <summary>Write this device's own card (atomically: a partly-written card would show as a broken card on other computers); the file name comes from OwnFileName.</summary>
    public static void WriteOwn(string folder, FloSyncDeviceEntry entry)
    {
        // Creating the folder first lets the first write succeed on a computer that has no
        // registry folder yet.
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, OwnFileName(entry.Machine, entry.UserName));
        // The temporary file sits next to the target so the final rename stays on the same volume.
        DurableFile.WriteAllTextAtomic(path, Serialize(entry), null, path + ".tmp");
    }
}

/// <summary>A plan for one folder entry: the wanted settings and whether they differ from the current ones.</summary>
public sealed record FolderPutPlan(FloSyncFolder Entry, System.Text.Json.Nodes.JsonObject Wanted, bool Changed);
