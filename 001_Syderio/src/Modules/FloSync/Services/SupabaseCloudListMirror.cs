/*
 * Copies the folder list and access grants from the shared files into the cloud tables, along with
 * this computer's own row. Run wraps RunCore so that nothing escapes. RunCore first upserts the
 * device row, throttled by the key and time kept under _lock. Then, only for the owner and only
 * when both files read fully, it reads the tenant's cloud rows and hands them to the static Plan,
 * which diffs them against the files. The resulting plan is applied in a fixed order: access
 * deletes, the access upsert, folder removals, then the folder upsert.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Syderio.Modules.FloSync.Services;

// The shared files remain the source computers watch. The cloud lists are a mirror for the apps signed in
// to a company: new folders and the sync grants made on the regular computers, so a phone sees them without
// a regular computer being open. It only ever copies lists that read completely. The write is only a diff
// against what is already in the cloud, so a refresh with nothing to write does nothing. Every error is
// logged and the run moves on: the lists copy again on the next refresh.
//
// This computer's own row also goes up (when it has a valid device id): it refreshes at most every half
// hour unless it changed, and keeps the "computer seen" value a phone shows fresh.
public sealed class SupabaseCloudListMirror : SupabaseTableStore, IFloSyncCloudListMirror
{
    /// <summary>
    /// Table names used in every REST call; the conflict column lists passed to Insert assume these
    /// tables key on tenant_id plus device_id, target_id or id.
    /// </summary>
    public const string DevicesTable = "flosync_devices";
    public const string AccessTable = "flosync_access";
    public const string FoldersTable = "flosync_folders";
    /// <summary>
    /// Stamped into removed_by when a folder row is marked removed by this mirror.
    /// </summary>
    public const string MirrorBy = "FloSync (copied from the shared files)";
    /// <summary>
    /// Throttles the device row upsert; RunCore compares it against the time of the last successful
    /// device write.
    /// </summary>
    public static readonly TimeSpan DeviceRefreshEvery = TimeSpan.FromMinutes(30);

    // the folder id rule: lower-case letters and digits, joined by single dashes
    private static readonly Regex IdPattern = new Regex("^[a-z0-9]+(-[a-z0-9]+)*$");

    /// <summary>
    /// Asked on every run; if it throws, RunCore treats the caller as not the owner.
    /// </summary>
    private readonly Func<bool> _isOwner;
    /// <summary>
    /// Adds a "|server" suffix to the device key and sets is_server on the device row.
    /// </summary>
    private readonly bool _isServer;
    private readonly object _lock = new object();
    /// <summary>
    /// Key and time of the last device write that succeeded; both are read and written only under
    /// _lock.
    /// </summary>
    private string _lastDeviceKey = "";
    private DateTime _lastDeviceUtc = DateTime.MinValue;

    /// <summary>
    /// A null isOwner becomes a callback that always returns false, so only the device row is ever
    /// written. The base store gets no cache.
    /// </summary>
    public SupabaseCloudListMirror(SupabaseRest rest, Func<Guid?> tenant, Func<bool>? isOwner, bool isServer = false) : base(rest, tenant, null)
    {
        _isOwner = isOwner ?? (() => false);
        _isServer = isServer;
    }

    public static SupabaseCloudListMirror ForDesktop(Func<System.Net.Http.HttpClient?> http, string? baseUrl, Func<Guid?> tenant, Func<bool> isOwner, Func<Task>? refreshSignIn = null) =>
        new SupabaseCloudListMirror(new SupabaseRest(http, baseUrl, refreshSignIn), tenant, isOwner);

    // Never throws, never changes the local files.
    public CloudListMirrorResult Run(CloudListMirrorInput input, DateTime nowUtc)
    {
        // Any exception from RunCore ends up here as a Skipped result with one quiet log line.
        try { return RunCore(input, nowUtc); }
        catch (Exception e)
        {
            LogQuiet("mirror-crash", "[FloSync] the phone lists could not be copied to the cloud: " + e.Message);
            return CloudListMirrorResult.Skipped("failed: " + e.Message);
        }
    }

    private CloudListMirrorResult RunCore(CloudListMirrorInput input, DateTime nowUtc)
    {
        Guid? tenant = SafeTenant();
        // Without a tenant nothing is written, not even the device row.
        if (tenant is null) return CloudListMirrorResult.Skipped("not signed in (the company is not known)");
        string tenantId = tenant.Value.ToString();

        // 1) this computer's own row: it keeps the "computer seen" value the phones show current.
        int deviceRows = 0;
        // The id is normalised before validation. An invalid id skips only the device step; the
        // list mirroring still runs.
        string me = FloSyncAccess.NormalizeDevice(input.MyDeviceId);
        if (FloSyncRegistry.IsValidDeviceId(me))
        {
            // Clip drops control characters, trims, then cuts to 64 and 128 characters, so the
            // cloud values stay bounded.
            string machine = Clip(input.Machine, 64), user = Clip(input.UserLabel, 128);
            // A change to the id, machine, user label or server flag changes the key and forces a
            // write before the half hour is up.
            string key = me + "|" + machine + "|" + user + (_isServer ? "|server" : "");
            bool dueDevice;
            // The write is due if the key differs, at least 30 minutes have passed, or the clock
            // went backwards. Example: last write at 10:00 with the same key gives no write at
            // 10:29 and a write at 10:30. The first run is always due because _lastDeviceUtc
            // starts at DateTime.MinValue.
            lock (_lock) dueDevice = key != _lastDeviceKey || nowUtc - _lastDeviceUtc >= DeviceRefreshEvery || nowUtc < _lastDeviceUtc;
            if (dueDevice)
            {
                var row = new System.Text.Json.Nodes.JsonObject
                {
                    ["tenant_id"] = tenantId,
                    ["device_id"] = me,
                    ["machine"] = machine,
                    ["user_label"] = user,
                    ["seen_at"] = SupabaseRow.Iso(nowUtc)
                };
                // a server install's own row carries the server flag
                if (_isServer) row["is_server"] = true;
                // the row's key is (tenant, device): two computers of one company never write onto the same cloud row
                SupabaseReply fr = Rest.Insert(DevicesTable, row, SupabaseConflict.Merge, "tenant_id,device_id");
                if (fr.Ok)
                {
                    // Recorded only on success, so a failed write is retried on the next run
                    // instead of waiting 30 minutes.
                    lock (_lock) { _lastDeviceKey = key; _lastDeviceUtc = nowUtc; }
                    deviceRows = 1;
                }
                else LogQuiet("mirror-device", "[FloSync] this computer could not be written to the cloud list of computers (" + (fr.Denied ? "the cloud refused it: the computer may be listed under another login" : fr.Reason) + "). Phones cannot sit beside it yet.");
            }
        }

        // 2) the folder list and the grants: written only by the owner, and only from a file that read
        //    completely - a partial read would look exactly like a removal.
        bool owner; try { owner = _isOwner(); } catch { owner = false; }
        // Returned without reading the cloud, so a non-owner only ever touches its own device row.
        if (!owner) return new CloudListMirrorResult(true, "computer row only (not the owner)", deviceRows, 0, 0, 0, 0);
        // A file that did not read fully could look like removals to Plan, so nothing is diffed or
        // written.
        if (input.Folders.Status != FolderListStatus.Ok) return new CloudListMirrorResult(true, "the folder list file did not read completely: lists not copied", deviceRows, 0, 0, 0, 0);
        if (input.Access.Status != AccessStatus.Ok) return new CloudListMirrorResult(true, "the access file did not read completely: lists not copied", deviceRows, 0, 0, 0, 0);

        // Both cloud lists must read before any write; a failure on either one returns with only
        // the device count.
        SupabaseRows access = Rest.GetAll(AccessTable, SupabaseRest.Eq("tenant_id", tenantId), "target_id.asc");
        if (!access.Ok) return Failed("the access list in the cloud could not be read (" + access.Error + ")", deviceRows);
        SupabaseRows folders = Rest.GetAll(FoldersTable, SupabaseRest.Eq("tenant_id", tenantId), "id.asc");
        if (!folders.Ok) return Failed("the folder list in the cloud could not be read (" + folders.Error + ")", deviceRows);

        // Plan is pure: it makes no calls, so an empty plan means no requests at all.
        CloudListMirrorPlan plan = Plan(tenantId, input.Folders, input.Access, folders.Rows, access.Rows, nowUtc);
        if (plan.IsEmpty) return new CloudListMirrorResult(true, "the cloud lists match the files", deviceRows, 0, 0, 0, 0);

        // access first, removals before additions, then the folder rows the same way
        int accessWritten = 0, accessDeleted = 0, foldersWritten = 0, foldersRemoved = 0;

        // One DELETE per target. The first failure returns the counts done so far, and the
        // remaining steps wait for the next run.
        foreach (string target in plan.AccessDeletes)
        {
            SupabaseReply r = Rest.Delete(AccessTable,
                SupabaseRest.And(new[] { SupabaseRest.Eq("tenant_id", tenantId), SupabaseRest.Eq("target_id", target) }));
            if (!r.Ok) return Failed("an access entry could not be removed in the cloud (" + r.Reason + ")", deviceRows, accessWritten, accessDeleted, foldersWritten, foldersRemoved);
            accessDeleted++;
        }
        if (plan.AccessUpserts.Count > 0)
        {
            // All access rows go in one merge request. DeepClone is used because a JsonNode can
            // belong to only one parent, and adding the plan's own objects would attach them to
            // this array.
            SupabaseReply r = Rest.Insert(AccessTable, new System.Text.Json.Nodes.JsonArray([.. plan.AccessUpserts.Select(row => (System.Text.Json.Nodes.JsonNode?)row.DeepClone())]),
                SupabaseConflict.Merge, "tenant_id,target_id");
            if (!r.Ok) return Failed("the access list could not be written to the cloud (" + r.Reason + ")", deviceRows, accessWritten, accessDeleted, foldersWritten, foldersRemoved);
            accessWritten = plan.AccessUpserts.Count;
        }

        foreach (string gone in plan.FolderRemovals)
        {
            // A soft delete. The removed=is.false filter leaves rows that are already removed
            // untouched, so their removed_utc and removed_by are kept.
            SupabaseReply r = Rest.Patch(FoldersTable,
                SupabaseRest.And(new[] { SupabaseRest.Eq("tenant_id", tenantId), SupabaseRest.Eq("id", gone), "removed=is.false" }),
                new System.Text.Json.Nodes.JsonObject
                {
                    ["removed"] = true,
                    ["removed_utc"] = SupabaseRow.Iso(nowUtc),
                    ["removed_by"] = MirrorBy
                });
            if (!r.Ok) return Failed("a folder could not be marked removed in the cloud (" + r.Reason + ")", deviceRows, accessWritten, accessDeleted, foldersWritten, foldersRemoved);
            foldersRemoved++;
        }
        // Runs after the removals, so a row that a removal just marked is set back to
        // removed=false if it is also in the upserts.
        if (plan.FolderUpserts.Count > 0)
        {
            SupabaseReply r = Rest.Insert(FoldersTable, new System.Text.Json.Nodes.JsonArray([.. plan.FolderUpserts.Select(row => (System.Text.Json.Nodes.JsonNode?)row.DeepClone())]),
                SupabaseConflict.Merge, "tenant_id,id");
            if (!r.Ok) return Failed("the folder list could not be written to the cloud (" + r.Reason + ")", deviceRows, accessWritten, accessDeleted, foldersWritten, foldersRemoved);
            foldersWritten = plan.FolderUpserts.Count;
        }

        var result = new CloudListMirrorResult(true, "copied", deviceRows, accessWritten, accessDeleted, foldersWritten, foldersRemoved);
        FloSyncLog.WriteInfo("[FloSync] phone lists copied to the cloud: " + foldersWritten + " folder(s) written, " + foldersRemoved + " marked removed, " + accessWritten + " access entr" + (accessWritten == 1 ? "y" : "ies") + " written, " + accessDeleted + " removed.");
        return result;
    }

    /// <summary>
    /// Logs under one quiet key and carries the counts reached before the failure into the result.
    /// </summary>
    private CloudListMirrorResult Failed(string why, int deviceRows, int accessWritten = 0, int accessDeleted = 0, int foldersWritten = 0, int foldersRemoved = 0)
    {
        LogQuiet("mirror-lists", "[FloSync] the phone lists could not be copied to the cloud: " + why + ". Nothing else was changed; it tries again in a few minutes.");
        return new CloudListMirrorResult(true, why, deviceRows, accessWritten, accessDeleted, foldersWritten, foldersRemoved);
    }

    // The diff between the shared files and what the cloud lists already hold.
    public static CloudListMirrorPlan Plan(string tenantId, FolderListRead files, AccessRead access, JsonArray? cloudFolders, JsonArray? cloudAccess, DateTime nowUtc)
    {
        // the computer targets the file grants (phones are not mirrored), each with its canonical roots
        var wantAccess = new Dictionary<string, (List<string> Roots, AccessMeta? Meta)>(StringComparer.Ordinal);
        // Targets come from both the grant metadata keys and the listed device ids, normalised and
        // de-duplicated.
        foreach (string target in access.Meta.Keys.Concat(access.List.DeviceIds).Select(AccessTargets.Normalize).Distinct(StringComparer.Ordinal))
        {
            // Phone targets and targets that SupabaseAccessTargets rejects are never wanted.
            if (AccessTargets.IsPhone(target) || !SupabaseAccessTargets.IsValid(target)) continue;
            // Roots are canonicalised; empty roots and roots longer than 200 characters are
            // dropped.
            List<string> roots = access.List.Roots(target).Select(FloSyncAccess.CanonPath).Where(p => p.Length > 0 && p.Length <= 200).ToList();
            access.Meta.TryGetValue(target, out AccessMeta? meta);
            wantAccess[target] = (roots, meta);
        }

        var haveAccess = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // A null cloud array is treated as empty, which makes every wanted target an upsert.
        foreach (JsonNode? node in cloudAccess ?? new JsonArray())
        {
            if (node is not JsonObject row) continue;
            string target = AccessTargets.Normalize(SupabaseRow.Str(row, "target_id"));
            // Cloud phone rows are skipped, so they never appear in haveAccess and are never
            // deleted here.
            if (target.Length == 0 || AccessTargets.IsPhone(target)) continue;
            var roots = new List<string>();
            if (row["folders"] is JsonArray list)
            {
                foreach (JsonNode? item in list)
                {
                    if (item is JsonValue value && value.TryGetValue(out string? path) && path is not null)
                        roots.Add(FloSyncAccess.CanonPath(path));
                }
            }
            // If the cloud holds the same target twice, the last row read wins.
            haveAccess[target] = roots;
        }

        var accessUpserts = new List<JsonObject>();
        foreach (var (target, want) in wantAccess.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            // Root comparison ignores case and order; a missing cloud row always upserts.
            if (haveAccess.TryGetValue(target, out List<string>? have) && SameSet(have, want.Roots)) continue;
            var folders = new JsonArray();
            foreach (string root in want.Roots) folders.Add(root);
            accessUpserts.Add(new JsonObject
            {
                ["tenant_id"] = tenantId,
                ["target_id"] = target,
                ["folders"] = folders,
                ["changed_by"] = CleanBy(want.Meta?.ChangedBy),
                ["changed_utc"] = SupabaseRow.Iso(want.Meta is not null && want.Meta.ChangedUtc > DateTime.MinValue.AddDays(1) ? want.Meta.ChangedUtc : nowUtc)
            });
        }
        // Cloud targets that the files no longer grant, phones excluded, are deleted.
        List<string> accessDeletes = haveAccess.Keys.Where(k => !wantAccess.ContainsKey(k)).OrderBy(k => k, StringComparer.Ordinal).ToList();

        var live = new Dictionary<string, FloSyncFolder>(StringComparer.Ordinal);
        foreach (FloSyncFolder? folder in files.Folders ?? Array.Empty<FloSyncFolder>())
        {
            // Folders that fail FolderRowOk are dropped. For a duplicate id, the first one in the
            // file is kept.
            if (folder is not null && FolderRowOk(folder) && !live.ContainsKey(folder.Id)) live[folder.Id] = folder;
        }

        var haveFolders = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        foreach (JsonNode? node in cloudFolders ?? new JsonArray())
        {
            if (node is not JsonObject row) continue;
            string id = SupabaseRow.Str(row, "id");
            // Cloud rows with an empty id are ignored; for a duplicate id the last row wins.
            if (id.Length > 0) haveFolders[id] = row;
        }

        var folderUpserts = new List<JsonObject>();
        foreach (FloSyncFolder folder in live.Values.OrderBy(x => x.Id, StringComparer.Ordinal))
        {
            JsonObject want = FolderRow(tenantId, folder);
            // A cloud row marked removed never matches in SameFolder, so a folder back in the file
            // is upserted and revived.
            if (!haveFolders.TryGetValue(folder.Id, out JsonObject? have) || !SameFolder(have, want)) folderUpserts.Add(want);
        }
        // Only cloud rows that are still live and whose id is missing from the file are marked
        // removed.
        List<string> folderRemovals = haveFolders.Values
            .Where(r => !SupabaseRow.Bool(r, "removed") && !live.ContainsKey(SupabaseRow.Str(r, "id")))
            .Select(r => SupabaseRow.Str(r, "id"))
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();

        // a shared folder retires every other live shared cloud row that carries its name under another id
        foreach (FloSyncFolder folder in live.Values.Where(x => !x.IsDeviceEntry))
        {
            foreach (JsonObject row in haveFolders.Values)
            {
                string id = SupabaseRow.Str(row, "id");
                if (id != folder.Id && !SupabaseRow.Bool(row, "removed") && SupabaseRow.StrOrNull(row, "for_device") is null
                    && string.Equals(SupabaseRow.Str(row, "name"), folder.Name, StringComparison.OrdinalIgnoreCase) && !folderRemovals.Contains(id))
                    folderRemovals.Add(id);
            }
        }

        return new CloudListMirrorPlan(accessUpserts, accessDeletes, folderUpserts, folderRemovals);
    }

    private static bool FolderRowOk(FloSyncFolder f)
    {
        // Ids must be 1 to 40 characters matching IdPattern and must not be "default"; "team-docs"
        // passes, while "Team_Docs" and "a--b" fail.
        if (f.Id.Length is 0 or > 40 || f.Id == "default" || !IdPattern.IsMatch(f.Id)) return false;
        if (f.Name.Length is < 1 or > 60) return false;
        int pathLength = FloSyncAccess.CanonPath(f.RelativePath).Length;
        if (pathLength is < 1 or > 200) return false;
        // A for-device id, when present, must be valid once normalised.
        if (f.ForDeviceId is not null && !FloSyncRegistry.IsValidDeviceId(FloSyncAccess.NormalizeDevice(f.ForDeviceId))) return false;
        // The takeover source is checked only when Takeover is set and TakeoverFrom is not null.
        return !f.Takeover || f.TakeoverFrom is null || FloSyncRegistry.IsValidDeviceId(FloSyncAccess.NormalizeDevice(f.TakeoverFrom));
    }

    /// <summary>
    /// The removed fields are always written as false/null, so an upsert clears any earlier soft
    /// delete.
    /// </summary>
    private static JsonObject FolderRow(string tenantId, FloSyncFolder f) => new JsonObject
    {
        ["tenant_id"] = tenantId,
        ["id"] = f.Id,
        ["name"] = f.Name,
        ["path"] = FloSyncAccess.CanonPath(f.RelativePath),
        ["created_by"] = CleanBy(f.CreatedBy),
        ["created_utc"] = SupabaseRow.IsoOrNull(f.CreatedUtc),
        ["for_device"] = string.IsNullOrWhiteSpace(f.ForDeviceId) ? null : FloSyncAccess.NormalizeDevice(f.ForDeviceId),
        ["takeover"] = f.Takeover,
        ["takeover_from"] = f.Takeover && !string.IsNullOrWhiteSpace(f.TakeoverFrom) ? FloSyncAccess.NormalizeDevice(f.TakeoverFrom) : null,
        ["server_copy"] = FloSyncFolders.NormalizeServerCopy(f.ServerCopy),
        ["removed"] = false,
        ["removed_utc"] = null,
        ["removed_by"] = null
    };

    /// <summary>
    /// created_by and created_utc are not compared, so a change to only those fields causes no
    /// write.
    /// </summary>
    private static bool SameFolder(JsonObject have, JsonObject want)
    {
        if (SupabaseRow.Bool(have, "removed")) return false;
        if (SupabaseRow.Str(have, "name") != SupabaseRow.Str(want, "name")) return false;
        // Only the cloud path is canonicalised, since FolderRow already canonicalised the wanted
        // path.
        if (FloSyncAccess.CanonPath(SupabaseRow.Str(have, "path")) != SupabaseRow.Str(want, "path")) return false;
        // A missing value and an empty one count as the same device.
        if ((SupabaseRow.StrOrNull(have, "for_device") ?? "") != (SupabaseRow.StrOrNull(want, "for_device") ?? "")) return false;
        if (SupabaseRow.Bool(have, "takeover") != SupabaseRow.Bool(want, "takeover")) return false;
        if ((SupabaseRow.StrOrNull(have, "takeover_from") ?? "") != (SupabaseRow.StrOrNull(want, "takeover_from") ?? "")) return false;
        return SupabaseRow.Str(have, "server_copy") == SupabaseRow.Str(want, "server_copy");
    }

    /// <summary>
    /// Counts must match and each side must contain every item of the other, ignoring case;
    /// {"/a","/b"} and {"/B","/a"} are equal.
    /// </summary>
    private static bool SameSet(IReadOnlyCollection<string> a, IReadOnlyCollection<string> b) =>
        a.Count == b.Count
        && a.All(x => b.Contains(x, StringComparer.OrdinalIgnoreCase))
        && b.All(x => a.Contains(x, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Returns an empty string for null and never more than max characters.
    /// </summary>
    private static string Clip(string? s, int max)
    {
        string clean = new string((s ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        return clean.Length <= max ? clean : clean.Substring(0, max);
    }
}
