using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Static helpers only; every read tolerates junk and returns null or skips it, so one bad peer
/// file never stops a listing.
/// </summary>
public static class CloudMemberStore
{
    /// <summary>A sync is fresh - trust the last result - for a quarter-hour. Past that its
    /// machine has gone quiet, and its final run no longer means "up to date". 15 minutes is
    /// three of the 5-minute refreshes, enough headroom for a busy share to miss one.</summary>
    public static readonly TimeSpan FreshFor = TimeSpan.FromMinutes(15);

    /// <summary>How often a member refreshes its own record.</summary>
    public static readonly TimeSpan RefreshEvery = TimeSpan.FromMinutes(5);

    /// <summary>How often a running cloud member stamps its record again. LastRunUtc is the
    /// COMPLETION time, so while a run is in progress it is RunningUtc going stale that marks
    /// the runner dead.</summary>
    public static readonly TimeSpan RunningHeartbeat = TimeSpan.FromMinutes(5);

    /// <summary>A runner last heard from this recently counts as alive wherever a member is asked
    /// "is it running?" - not just on the machine the record belongs to. The other machines
    /// have no other way to see a runner elsewhere, and missing it is how two machines end up
    /// syncing the same cloud folder.</summary>
    public static readonly TimeSpan RunningFor = TimeSpan.FromMinutes(35);

    /// <summary>The first sync's timeout plus five minutes' grace.</summary>
    public static readonly TimeSpan LongRunningFor = RcloneCommands.FirstSyncTimeout + TimeSpan.FromMinutes(5);

    /// <summary>How long a heartbeat stays fresh on a long run. Deliberately the same as
    /// RunningFor: the runner stamps its record at least every RunningHeartbeat, so stale
    /// already means dead.</summary>
    public static readonly TimeSpan LongRunningFresh = RunningFor;

    /// <summary>
    /// Always skipped by ReadAll even though it shares the folder and the .json extension with
    /// member files.
    /// </summary>
    public const string CompanyFileName = "company.json";

    /// <summary>
    /// Whether a runner's heartbeat is due again: at least RunningHeartbeat since its last write,
    /// or the clock has gone backwards past it.</summary>
    public static bool RunningHeartbeatDue(DateTime lastWriteUtc, DateTime nowUtc)
        => (nowUtc - lastWriteUtc >= RunningHeartbeat) || nowUtc < lastWriteUtc;

    /// <summary>
    /// The cloud Destination folder backing "this cloud folder is for this Toolset": all of
    /// its member files, and company.json, live here. Null when the Site is not inside the
    /// cloud folder (a mis-pointed Site between WIZARD steps).
    ///</summary>
    public static string? CloudFolderFor(FloSyncSite site)
        => CloudStatusStore.FolderFor(site);

    /// <summary>
    /// The provider's subfolder: each cloud provider gets its own set of cloud status
    /// files, <i>CloudFolder</i>\<i>provider</i>. Null when there is no cloud folder.
    ///</summary>
    public static string? FolderFor(FloSyncSite site, CloudProvider p)
    {
        // Null propagates so callers can tell "no cloud folder" apart from an empty provider
        // folder.
        var cloud = CloudFolderFor(site);
        return cloud is null ? null : Path.Combine(cloud, CloudProviderInfo.Key(p));
    }

    /// <summary>The provider's subfolder derived from an already-resolved cloud Destination folder,
    /// for snapshot consumers (SiteStateCalculator) that must not re-touch Settings.</summary>
    public static string FolderIn(string cloudFolder, CloudProvider p)
        => Path.Combine(cloudFolder, CloudProviderInfo.Key(p));

    /// <summary>Replaces characters Windows file names cannot carry - the user commonly is
    /// "DOMAIN\user", and a device name is untrusted input.</summary>
    private static string Safe(string x)
    {
        var bad = Path.GetInvalidFileNameChars();
        return new string(x.Trim().Select(c => bad.Contains(c) || c < ' ' ? '_' : c).ToArray());
    }

    /// <summary>This machine's status file in a member folder, one per device+user.</summary>
    public static string FileName(string machine, string user) => Safe(machine) + "__" + Safe(user) + ".json";

    /// <summary>
    /// Two machine or user names that differ only in replaced characters map to the same file, and
    /// the later write overwrites the earlier one.
    /// </summary>
    public static string FileFor(string memberFolder, string machine, string user)
        => Path.Combine(memberFolder, FileName(machine, user));

    public static string CompanyFile(string memberFolder) => Path.Combine(memberFolder, CompanyFileName);

    public static bool IsInsideFolder(string file, string memberFolder)
        => CloudStatusStore.IsInsideFolder(file, memberFolder);

    public static string Serialize(CloudMember m)
    {
        // Null stays null, so an absent time is written as JSON null rather than as a default
        // date.
        string? t(DateTime? d) => d?.ToUniversalTime().ToString("o");
        // At most 10 names; the cap here is defence against a peer writing the file without
        // the run's own bound.
        var names = m.Progress?.Names is { Count: > 0 } ? m.Progress.Names.Take(10).ToArray() : null;
        // The folders array is written even when empty - "no folder finished yet" is [] rather
        // than null. ParseFolders maps a missing array (folder-unaware peer) back to null.
        var folders = m.Folders?.Select(f => new
        {
            id = f.FolderId,
            name = f.Name,
            result = f.Result,
            lastRunUtc = t(f.LastRunUtc),
            files = f.Files,
            bytes = f.Bytes
        }).ToArray();
        // Property names here are the on-disk format that Parse reads back; renaming one makes
        // peers drop the field or reject the file.
        var json = new
        {
            provider = CloudProviderInfo.Key(m.Provider),
            deviceId = m.DeviceId,
            machine = m.Machine,
            user = m.User,
            connectedUtc = m.ConnectedUtc.ToUniversalTime().ToString("o"),
            updatedUtc = m.UpdatedUtc.ToUniversalTime().ToString("o"),
            lastRunUtc = t(m.LastRunUtc),
            lastResult = m.LastResult,
            files = m.Files,
            bytes = m.Bytes,
            runningUtc = t(m.RunningUtc),
            folders,
            // Null when no folder is running.
            progress = m.Progress is null ? null : new
            {
                bytesPerSec = Math.Round(m.Progress.BytesPerSec),
                files = m.Progress.TransferringFiles,
                bytes = m.Progress.BytesDone,
                totalBytes = m.Progress.BytesTotal,
                // Per-file counts; 0 = not measured.
                filesDone = m.Progress.FilesDone,
                filesTotal = m.Progress.FilesTotal,
                // The busiest of the transferring files (CloudRunProgress.Names).
                names = (names?.Length ?? 0) > 0 ? names : null,
                atUtc = m.Progress.AtUtc.ToUniversalTime().ToString("o")
            },
            // Null outside a multi-folder run - Folders already preserves which folders are
            // done, so the only thing worth carrying is what is transferring RIGHT NOW.
            currentFolder = m.CurrentFolder is null ? null : new
            {
                name = m.CurrentFolder.Name,
                firstRun = m.CurrentFolder.FirstRun
            }
        };
        // Indented output grows the file but leaves the JSON structure unchanged.
        return JsonSerializer.Serialize(json, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Reads a member file; null when it is not one (company.json, junk, another
    /// version's file, or partially written) - a file that is not valid fails nothing.</summary>
    public static CloudMember? Parse(string json)
    {
        try
        {
            // A valid JSON document that is not an object, such as an array, is rejected here
            // rather than by the catch.
            var o = JsonNode.Parse(json) as JsonObject;
            if (o is null) return null;
            var provider = CloudProviderInfo.FromKey(o["provider"]?.GetValue<string>());
            // Device ids are trimmed and upper-cased so later comparisons do not depend on how a
            // peer cased them.
            var deviceId = o["deviceId"]?.GetValue<string>()?.Trim().ToUpperInvariant();
            var machine = o["machine"]?.GetValue<string>()?.Trim() ?? "";
            var user = o["user"]?.GetValue<string>()?.Trim() ?? "";
            // A missing or unknown provider or device id rejects the whole file; machine, user and
            // times are required as well.
            if (provider is null || !FloSyncRegistry.IsValidDeviceId(deviceId)) return null;
            // An empty user is accepted, but a machine name is mandatory because the file name and
            // the de-duplication key are built from it.
            if (machine.Length == 0 || machine.Length > 64 || user.Length > 128) return null;
            if (!TryTime(o["connectedUtc"]?.GetValue<string>(), out var connected)) return null;
            if (!TryTime(o["updatedUtc"]?.GetValue<string>(), out var updated)) return null;
            // An unparseable lastRunUtc becomes null rather than failing the file, so a run is
            // reported as not seen.
            DateTime? lastRun = TryTime(o["lastRunUtc"]?.GetValue<string>(), out var lr) ? lr : null;
            // A wrongly typed field, such as files given as a string, throws inside GetValue and
            // lands in the catch, which rejects the file.
            return new CloudMember(provider.Value, deviceId!, machine, user, connected, updated, lastRun,
                o["lastResult"]?.GetValue<string>() ?? "",
                o["files"]?.GetValue<long>() ?? 0, o["bytes"]?.GetValue<long>() ?? 0,
                TryTime(o["runningUtc"]?.GetValue<string>(), out var ru) ? ru : null,
                ParseProgress(o["progress"] as JsonObject), ParseFolders(o["folders"] as JsonArray),
                ParseCurrentFolder(o["currentFolder"] as JsonObject));
        }
        catch { return null; }
    }

    /// <summary>Parses with TryParse and normalises to UTC. A value that does not parse is
    /// treated as "no run seen", never as rediscovery.</summary>
    private static bool TryTime(string? s, out DateTime t)
    {
        t = default;
        if (string.IsNullOrWhiteSpace(s)) return false;
        // A string without an offset is read as UTC; a string with an offset is converted to UTC,
        // so "…+02:00" at 12:00 becomes 10:00 UTC.
        if (!DateTime.TryParse(s, null, System.Globalization.DateTimeStyles.AdjustToUniversal
            | System.Globalization.DateTimeStyles.AssumeUniversal, out var d)) return false;
        // The Kind is set again so every parsed time compares as UTC.
        t = DateTime.SpecifyKind(d, DateTimeKind.Utc);
        return true;
    }

    /// <summary>The per-folder results array. Malformed elements are skipped, a missing array is
    /// null (older members never write one). Capped at 200 entries so a peer cannot bloat the
    /// member file; ids are checked with FloSyncFolders.ValidateId.</summary>
    private static List<CloudFolderResult>? ParseFolders(JsonArray? a)
    {
        // Null and [] stay distinct: null means a peer that does not know about folders, and []
        // means none have finished.
        if (a is null) return null;
        var list = new List<CloudFolderResult>();
        foreach (var node in a)
        {
            // Each element has its own try, so a badly typed element is dropped without losing the
            // rest of the array.
            try
            {
                if (node is not JsonObject j) continue;
                var id = j["id"]?.GetValue<string>() ?? "";
                var name = j["name"]?.GetValue<string>() ?? "";
                var result = j["result"]?.GetValue<string>() ?? "";
                // ValidateId returns non-null for an invalid id, and that entry is skipped.
                if (FloSyncFolders.ValidateId(id) != null) continue;
                if (name.Length == 0 || name.Length > 60) continue;
                if (result.Length > 600) continue;
                var last = TryTime(j["lastRunUtc"]?.GetValue<string>(), out var lt) ? lt : (DateTime?)null;
                list.Add(new CloudFolderResult(id, name, result, last,
                    Math.Max(0, j["files"]?.GetValue<long>() ?? 0),
                    Math.Max(0, j["bytes"]?.GetValue<long>() ?? 0)));
                // Stops after 200 kept entries; skipped elements do not count toward the cap.
                if (list.Count >= 200) break;
            }
            catch { }
        }
        return list;
    }

    /// <summary>The running-folder name and first-run flag. The name is capped, so a peer
    /// cannot bloat the dashboard with it. An absent object is null.</summary>
    private static CloudRunFolder? ParseCurrentFolder(JsonObject? c)
    {
        try
        {
            var name = c?["name"]?.GetValue<string>()?.Trim() ?? "";
            if (name.Length == 0 || name.Length > 60) return null;
            // Only a real JSON boolean true counts; a string or number leaves firstRun false.
            var firstRun = (c?["firstRun"] as JsonValue)?.TryGetValue<bool>(out var fr) == true && fr;
            return new CloudRunFolder(name, firstRun);
        }
        catch { return null; }
    }

    /// <summary>Counts are clamped and the speed sanitised - a peer cannot make the dashboard
    /// show garbage.</summary>
    private static CloudRunProgress? ParseProgress(JsonObject? p)
    {
        try
        {
            // A progress block without a valid atUtc is dropped entirely, because its age cannot
            // be judged.
            if (p is null || !TryTime(p["atUtc"]?.GetValue<string>(), out var at)) return null;
            var speed = p["bytesPerSec"]?.GetValue<double>() ?? 0;
            if (double.IsNaN(speed) || double.IsInfinity(speed) || speed < 0) speed = 0;
            // 1000 is the upper clamp for concurrently transferring files; a negative value
            // becomes 0.
            var files = Math.Clamp(p["files"]?.GetValue<int>() ?? 0, 0, 1000);
            // Optional; an older machine simply does not send them.
            long filesDone = 0, filesTotal = 0;
            // This has its own try so a bad per-file count only zeroes both counts instead of
            // discarding the whole progress block.
            try {
                filesDone = Math.Max(0, p["filesDone"]?.GetValue<long>() ?? 0);
                filesTotal = Math.Max(0, p["filesTotal"]?.GetValue<long>() ?? 0);
            } catch { }
            // The in-use evidence. Optional like the per-file counts, and cleaned with
            // FloSyncBusyFiles.CleanPath.
            List<string>? names = null;
            // Non-string entries and any the cleaner rejects are dropped, and at most 10 names are
            // kept.
            try {
                if (p["names"] is JsonArray na)
                    names = na.Select(n => n is JsonValue jv && jv.TryGetValue<string>(out var s)
                        ? FloSyncBusyFiles.CleanPath(s) : null)
                        .Where(n => n != null).Select(n => n!).Take(10).ToList();
            } catch { names = null; }
            return new CloudRunProgress(speed, files,
                Math.Max(0, p["bytes"]?.GetValue<long>() ?? 0),
                Math.Max(0, p["totalBytes"]?.GetValue<long>() ?? 0),
                at, filesDone, filesTotal,
                names is { Count: > 0 } ? names : null);
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns an empty list if the folder is missing or cannot be enumerated; it never throws.
    /// </summary>
    public static List<CloudMember> ReadAll(string memberFolder, CloudProvider p)
    {
        var found = new List<CloudMember>();
        try
        {
            // A member folder that has not been created yet simply means no members.
            if (!Directory.Exists(memberFolder)) return found;
            foreach (var f in Directory.EnumerateFiles(memberFolder, "*.json"))
            {
                if (string.Equals(Path.GetFileName(f), CompanyFileName, StringComparison.OrdinalIgnoreCase)) continue;
                // A shared Sign-in link's intake handover is not a member (a .json by design, so
                // the link works in a Files REQUEST too) - and its name embeds device+user, so
                // without this exclusion every OTHER machine would list the owner as a member.
                if (Path.GetFileName(f).StartsWith("handover-", StringComparison.OrdinalIgnoreCase)) continue;
                // The upload folder stores uploaded files as-is, so one that looks like a member
                // file parses clean. Filtered here, at the single reader, so every caller is covered.
                if (CloudFetchSignInStore.IsFetchFileName(Path.GetFileName(f))) continue;
                // A file may be mid-sync or locked by the cloud client, and only that file is
                // skipped.
                try
                {
                    var m = Parse(File.ReadAllText(f));
                    // Each provider keeps its own subfolder, but the provider check still drops a
                    // file copied into the wrong one.
                    if (m is not null && m.Provider == p) found.Add(m);
                }
                catch { }               // one broken file cannot hide the rest
            }
        }
        catch { }
        // A leftover duplicate for the same machine+user must not show as two members - the
        // newest write per person wins.
        return found.GroupBy(m => (machine: m.Machine.ToUpperInvariant(), user: m.User.ToUpperInvariant()))
            .Select(g => g.OrderByDescending(m => m.UpdatedUtc).First())
            .OrderBy(m => m.Machine, StringComparer.OrdinalIgnoreCase)
            .ThenBy(m => m.User, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Matches with IsSame, which the de-duplication by machine and user has already reduced to at
    /// most one record.
    /// </summary>
    public static CloudMember? ReadOwn(string memberFolder, CloudProvider p, string machine, string user)
        => ReadAll(memberFolder, p).FirstOrDefault(m => m.IsSame(machine, user));

    /// <summary>
    /// Throws if the resolved path falls outside the folder; callers are expected to handle that,
    /// for example through CloudMemberWrites.TryWrite.
    /// </summary>
    public static void Write(string memberFolder, CloudMember m)
    {
        var file = FileFor(memberFolder, m.Machine, m.User);
        // The path is built from sanitised names, but it is checked again before anything is
        // written.
        if (!IsInsideFolder(file, memberFolder))
            throw new InvalidOperationException("member file outside the cloud folder");
        // Creating the folder is idempotent, so the first write on a new share also works.
        Directory.CreateDirectory(memberFolder);
        // A leftover .tmp from a crash is overwritten on the next write, and ReadAll ignores it
        // because it does not end in .json.
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, Serialize(m));      // whole or absent - the cloud sync must never see half a file
        // Replaces the file in one rename, so readers see either the old member file or the new
        // one.
        File.Move(tmp, file, overwrite: true);
    }

    /// <summary>Removes this machine's member file from the member folder.</summary>
    public static void Delete(string memberFolder, string machine, string user)
    {
        // Deletion is best effort; a locked or already removed file is ignored.
        var file = FileFor(memberFolder, machine, user);
        if (!IsInsideFolder(file, memberFolder)) return;
        try { if (File.Exists(file)) File.Delete(file); } catch { }
    }

    /// <summary>Reads the old per-provider status file back in as a member. A legacy line has
    /// no member key - the machine+user pair stands in, which is what the listing
    /// de-duplicates on once the member republishes.</summary>
    public static CloudMember LegacyAsMember(CloudStatus s)
        => new(s.Provider, "", s.UploaderMachine, s.UploaderUser,
            s.ConnectedUtc, s.LastRunUtc ?? s.ConnectedUtc, s.LastRunUtc, s.LastResult,
            s.Files, s.Bytes);
}
