using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Lists, words and decisions about the company's phones, kept in the company's own Supabase
/// project.
///
/// A phone is told about in plain words (what it is called, whose it is, what it is on), and
/// its own choice about folders is kept with everything else about it
/// (<see cref="FloSyncAccess"/>).
///
/// What it shows is the last read it managed, kept on this computer, so a wobbly connection
/// never wipes the list. Anything it works out is recomputed from the parts
/// (<see cref="FromRows"/>).
/// </summary>
public sealed class SupabasePhoneStore : SupabaseTableStore, IPhoneStore
{
    public const string PhonesTable = "flosync_phones";
    public const string DevicesTable = "flosync_devices";
    public const string AccessTable = "flosync_access";
    public const string FoldersTable = "flosync_folders";

    /// <summary>Signs a person out of every phone and computer (the owner's right).</summary>
    public const string SignOutFunction = "rpc/flosync_sign_out_everywhere";

    /// <summary>Most folders one phone may be told to show.</summary>
    public const int MaxPhonePaths = 1000;

    /// <summary>Longest path one phone may be told to show.</summary>
    public const int MaxPhonePathLength = 200;

    private const string ReadFailedMessage = "The phone list could not be read right now. Try again in a minute.";

    public static readonly TimeSpan ReuseFor = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan RetryAfterFailure = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The phone list's tables, each with the order that makes an unchanged list equal (the
    /// cloud's rows come back in whatever order it pleases).
    /// </summary>
    private static readonly (string Table, string Order)[] Tables =
    [
        (PhonesTable, "phone_id.asc"),
        (DevicesTable, "device_id.asc"),
        (AccessTable, "target_id.asc"),
        (FoldersTable, "id.asc"),
    ];

    private readonly bool _writable;
    private readonly Func<DateTime> _now;

    private PhoneListRead? _last;
    private DateTime _lastAt;
    private Guid? _lastTenant;
    private readonly object _lock = new();

    /// <summary>Why the last read came out the way it did, for the diagnostics.</summary>
    public string LastReason { get; private set; } = "";

    public SupabasePhoneStore(SupabaseRest rest, Func<Guid?> tenant, bool writable,
        SupabaseStoreCache? cache = null, Func<DateTime>? now = null)
        : base(rest, tenant, cache)
    {
        _writable = writable;
        _now = now ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// The desktop's phone store: one company's lists on the internet, kept on this computer so
    /// a read that fails shows the last one that worked.
    /// </summary>
    public static SupabasePhoneStore ForDesktop(Func<System.Net.Http.HttpClient> http, string baseUrl,
        Func<Guid?> tenant, FloSyncSite site, Func<System.Threading.Tasks.Task>? refreshSignIn = null)
        => new(new SupabaseRest(http, baseUrl, refreshSignIn), tenant, true,
            new SupabaseStoreCache(SupabaseStoreCache.FolderFor(site)));

    public bool CanWrite => _writable;

    public PhoneListRead Read(bool force = false)
    {
        Guid? tenant = SafeTenant();
        lock (_lock)
            if (!force && _last is not null && _lastTenant == tenant)
            {
                TimeSpan age = _now() - _lastAt;
                TimeSpan reuse = _last.Status == PhoneReadStatus.Unreadable ? RetryAfterFailure : ReuseFor;
                // A clock that has gone backwards makes the age negative, and such a copy is not
                // reused; a failed read is kept twice as long (60 s against 30 s) so a broken
                // cloud is not asked on every call.
                if (age >= TimeSpan.Zero && age < reuse) return _last;
            }

        PhoneListRead read;
        // Any throw inside the read becomes an Unreadable result, so callers never see an
        // exception from Read.
        try { read = ReadNow(); }
        catch (Exception ex) { read = PhoneListRead.Unreadable("the phone list could not be read: " + ex.Message); }

        // The read itself runs outside the lock, so two callers that both find the copy too old
        // may both read; the later one to finish is the one kept.
        lock (_lock)
        {
            _last = read;
            _lastAt = _now();
            _lastTenant = tenant;
            // LastReason is emptied on success, so it only ever describes the latest read.
            LastReason = read.Ok ? "" : read.Reason;
        }
        return read;
    }

    public void Forget()
    {
        lock (_lock) _last = null;
    }

    private PhoneListRead ReadNow()
    {
        Guid? tenant = SafeTenant();
        if (tenant == null) return PhoneListRead.Unreadable(CompanyUnknownMessage);

        var fresh = new Dictionary<string, JsonArray>(StringComparer.Ordinal);
        string? freshFailure = null;
        foreach ((string table, string order) in Tables)
        {
            var result = Rest.GetAll(table, SupabaseRest.Eq("tenant_id", tenant.Value.ToString()),
                order, MaxPhonePaths);
            if (result.Ok) { fresh[table] = result.Rows; continue; }
            // A missing table stops the whole read as not set up, and no copy from this computer
            // is shown in its place.
            if (IsMissingTable(result.Error)) return PhoneListRead.NotSetUp;
            freshFailure = table + ": " + result.Error;
            // The first failing table ends the loop, so the tables after it are not asked and the
            // kept copy is used instead.
            break;
        }

        if (freshFailure is null)
        {
            // All four tables came back here, so every key is present in fresh.
            var fresh0 = FromRows(fresh[PhonesTable], fresh[DevicesTable], fresh[AccessTable], fresh[FoldersTable], false);
            // Only a list that could be used is saved, so a bad read never overwrites the last
            // good copy on this computer.
            if (fresh0.Ok)
            {
                // One time for all four saves keeps the tables' copies marked as belonging to the
                // same read.
                DateTime savedAt = _now();
                foreach ((string table, _) in Tables)
                    Cache.Save(table, tenant.Value, fresh[table], savedAt);
            }
            else LogQuiet("phones-rows", "[FloSync] the phone list in the cloud could not be used ("
                + fresh0.Reason + "): no phone is shown as changed.");
            return fresh0;
        }

        // The read failed. What was kept on this computer before is what is shown, and the list
        // says it is showing it.
        var previous = new Dictionary<string, JsonArray>(StringComparer.Ordinal);
        foreach ((string table, _) in Tables)
        {
            var entry = Cache.Load(table, tenant.Value);
            // A copy is used only when every table has one; a single missing table leaves previous
            // short and the read Unreadable.
            if (entry is null) break;
            previous[table] = entry.Value.Rows;
        }
        LogQuiet("phones-read", "[FloSync] the phone list could not be read (" + freshFailure + "): "
            + (previous.Count == Tables.Length
                ? "showing this computer's last good read" : "no copy on this computer yet")
            + ", nothing is changed.");
        if (previous.Count != Tables.Length) return PhoneListRead.Unreadable(freshFailure);

        var stale = FromRows(previous[PhonesTable], previous[DevicesTable], previous[AccessTable], previous[FoldersTable], true);
        // A kept copy that no longer makes sense still yields the live failure's reason, not the
        // copy's own.
        if (!stale.Ok) return PhoneListRead.Unreadable(freshFailure);
        // A stale read says it is one, and why.
        return stale with { Status = PhoneReadStatus.Unreadable, Reason = freshFailure };
    }

    /// <summary>
    /// One of the phone list's tables or functions is not there (the cloud was never set up, or
    /// has not been taken past this version).
    /// </summary>
    internal static bool IsMissingTable(string? error)
    {
        string e = error ?? "";
        // These codes are looked for inside the error text, in brackets, so they match only when
        // the reply puts them that way.
        return e.Contains("(PGRST205)", StringComparison.Ordinal)
            || e.Contains("(42P01)", StringComparison.Ordinal)
            || e.Contains("(PGRST202)", StringComparison.Ordinal)
            || e.Contains("(42883)", StringComparison.Ordinal);
    }

    /// <summary>
    /// Turns the cloud's rows into what they mean, or says the read is not whole. A phone with
    /// no valid id or no person on it is left out; a device labelled as the server is not a
    /// person's; a folder or access list that cannot be read is a read that cannot be used.
    /// </summary>
    public static PhoneListRead FromRows(JsonArray? phoneRows, JsonArray? deviceRows,
        JsonArray? accessRows, JsonArray? folderRows, bool fromCache)
    {
        // The folder ids are what a choice about folders may point at, so they are known before
        // the choices are read.
        IReadOnlyList<FloSyncFolder>? folders = FoldersFromRows(folderRows);
        // A folder list that cannot be read fails the whole read, since the access choices are
        // checked against it.
        if (folders is null) return PhoneListRead.Unreadable("the folder list in the cloud could not be read");

        AccessRead access = AccessFromRows(accessRows, folders);
        if (access.Status == AccessStatus.Unreadable)
            return PhoneListRead.Unreadable("the access list in the cloud could not be read");

        var phones = new List<FloSyncPhone>();
        foreach (JsonNode? node in phoneRows ?? new JsonArray())
        {
            if (node is not JsonObject row) continue;
            // Phone ids are upper-cased and user ids lower-cased so the same person or phone
            // compares equal whatever case the cloud sent.
            string phoneId = SupabaseRow.Str(row, "phone_id").Trim().ToUpperInvariant();
            string userId = SupabaseRow.Str(row, "user_id").Trim().ToLowerInvariant();
            if (!AccessTargets.IsValidPhoneId(phoneId) || userId.Length == 0) continue;

            phones.Add(new FloSyncPhone(
                phoneId, userId,
                Clean(SupabaseRow.Str(row, "label"), 60),
                Clean(SupabaseRow.Str(row, "person_name"), 80),
                Clean(SupabaseRow.Str(row, "platform"), 40),
                Clean(SupabaseRow.Str(row, "app_version"), 40),
                SupabaseRow.Time(row, "last_seen_at"),
                (int)Math.Clamp(Long(row, "kept_files") ?? 0L, 0, int.MaxValue),
                Math.Max(0L, Long(row, "kept_bytes") ?? 0L),
                // A limit outside an int is not shown as one.
                Long(row, "keep_limit_mb") is > 0 and <= int.MaxValue ? (int)Long(row, "keep_limit_mb")!.Value : null,
                SupabaseRow.Time(row, "last_transfer_at"),
                Long(row, "last_transfer_bytes"),
                SupabaseRow.Time(row, "removed_at")));
        }

        // Which person a device is on, for the devices that are a person's.
        var people = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (JsonNode? node in deviceRows ?? new JsonArray())
        {
            if (node is not JsonObject row) continue;
            string deviceId = FloSyncAccess.NormalizeDevice(SupabaseRow.Str(row, "device_id"));
            string userId = SupabaseRow.Str(row, "user_id").Trim().ToLowerInvariant();
            if (!AccessTargets.IsDevice(deviceId) || userId.Length == 0) continue;
            // The "server" check is on the trimmed label and ignores case, so " Server " is left
            // out too.
            if (string.Equals(SupabaseRow.Str(row, "user_label").Trim(), "server",
                StringComparison.OrdinalIgnoreCase)) continue;
            // A repeated device id keeps the last row's person.
            people[deviceId] = userId;
        }

        // Sorted by name then id so an unchanged list comes out in the same order each time.
        return new PhoneListRead(PhoneReadStatus.Ok, fromCache,
            phones.OrderBy(p => p.PersonName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(p => p.PhoneId, StringComparer.Ordinal).ToList(), people, access, folders, "");
    }

    /// <summary>
    /// The folders list from its rows, in the same shape the local list is kept in, so
    /// <see cref="FloSyncFolders.Parse"/> is what reads it too. No rows at all is no folders
    /// yet; a row that cannot be read spoils all of it.
    /// </summary>
    internal static IReadOnlyList<FloSyncFolder>? FoldersFromRows(JsonArray? rows)
    {
        // No rows is an empty list, not an unreadable one, so a company with no folders yet still
        // reads.
        if (rows is null || rows.Count == 0) return Array.Empty<FloSyncFolder>();
        var folders = new JsonArray();
        foreach (JsonNode? node in rows)
        {
            // A single row that is not an object spoils the whole list rather than being skipped.
            if (node is not JsonObject row) return null;
            // A removed folder is gone.
            if (SupabaseRow.Bool(row, "removed")) continue;
            var folder = new JsonObject
            {
                ["id"] = SupabaseRow.Str(row, "id"),
                ["name"] = SupabaseRow.Str(row, "name"),
                ["path"] = SupabaseRow.Str(row, "path"),
                ["createdBy"] = SupabaseRow.Str(row, "created_by"),
                ["createdUtc"] = SupabaseRow.IsoOrNull(SupabaseRow.Time(row, "created_utc")),
                ["forDevice"] = SupabaseRow.StrOrNull(row, "for_device"),
            };
            if (SupabaseRow.Bool(row, "takeover"))
            {
                folder["takeover"] = true;
                folder["takeoverFrom"] = SupabaseRow.StrOrNull(row, "takeover_from");
            }
            folders.Add(folder);
        }
        // One shape for every source: Parse is what reads the local file too, so a row that
        // cannot be read is not a folder here either.
        var parsed = FloSyncFolders.Parse(new JsonObject
        {
            ["version"] = 1,
            ["folders"] = folders,
        }.ToJsonString());
        return parsed.Status == FolderListStatus.Unreadable ? null : parsed.Folders;
    }

    /// <summary>
    /// What the cloud's choices say, as a list read the same way the desktop's own is: no rows
    /// come out missing, and a row that is not a choice, has no target or repeats one stops the
    /// whole read.
    /// </summary>
    internal static AccessRead AccessFromRows(JsonArray? rows, IReadOnlyList<FloSyncFolder> folders)
    {
        // No rows at all is Missing, which FromRows does not treat as a failure.
        if (rows is null || rows.Count == 0) return AccessRead.Missing;
        var devices = new JsonObject();
        foreach (JsonNode? node in rows)
        {
            if (node is not JsonObject row || row["folders"] is not JsonArray picked) return AccessRead.Unreadable;
            string targetId = AccessTargets.Normalize(SupabaseRow.Str(row, "target_id"));
            // A second row for the same target is refused instead of one overwriting the other.
            if (targetId.Length == 0 || devices.ContainsKey(targetId)) return AccessRead.Unreadable;
            devices[targetId] = new JsonObject
            {
                ["folders"] = picked.DeepClone(),
                ["changedBy"] = SupabaseRow.Str(row, "changed_by"),
                ["changedUtc"] = SupabaseRow.IsoOrNull(SupabaseRow.Time(row, "changed_utc")),
            };
        }
        // Version 2 is the shape FileAccessStore.Parse reads, the same as the desktop's own list.
        return FileAccessStore.Parse(new JsonObject { ["version"] = 2, ["devices"] = devices }.ToJsonString(), folders);
    }

    private static long? Long(JsonObject row, string column)
    {
        try
        {
            if (row[column] is not JsonValue v) return null;
            if (v.TryGetValue<long>(out long n)) return n;
            // A fractional number is clamped into long's range and cut towards zero, so 2.9 reads
            // as 2; NaN and infinity give no number.
            if (v.TryGetValue<double>(out double d) && !double.IsNaN(d) && !double.IsInfinity(d)) return (long)Math.Clamp(d, long.MinValue, long.MaxValue);
            // A number may also come as text.
            return v.TryGetValue<string>(out string? s) && long.TryParse(s, out long fromText) ? fromText : null;
        }
        catch { return null; }
    }

    /// <summary>A phone's own words about itself, kept to what the list can say about one.</summary>
    private static string Clean(string? s, int max)
    {
        // Control characters are dropped before trimming, so a tab or newline at an edge does not
        // survive the trim.
        string t = new((s ?? "").Where(c => !char.IsControl(c)).ToArray());
        t = t.Trim();
        // A longer text is cut at max characters, for example 60 for a label.
        return t.Length <= max ? t : t[..max];
    }

    /// <summary>
    /// Returns null when the write may go on; anything else is the refusal to hand back.
    /// </summary>
    private PhoneWriteResult Refuse(bool allowed, string notAllowed)
    {
        if (!allowed) return new PhoneWriteResult(false, notAllowed);
        if (!_writable) return new PhoneWriteResult(false, "Phones can only be changed from a PC.");
        if (SafeTenant() == null) return new PhoneWriteResult(false, CompanyUnknownMessage);
        // The checks run in this order, so a person without the right is told so even on a
        // read-only store.
        return null; // clear to go
    }

    /// <summary>
    /// The phone as the cloud holds it right now. Everything written about one is decided from
    /// this copy, so a screen that was left open for a while cannot act on a phone that is
    /// already gone.
    /// </summary>
    private (PhoneListRead Read, FloSyncPhone? Phone, PhoneWriteResult Error) LivePhone(string phoneId)
    {
        if (!AccessTargets.IsValidPhoneId(phoneId))
            return (null, null, new PhoneWriteResult(false, "That is not a valid phone."));
        // A forced read bypasses the 30 s reuse so the decision is made on the cloud's state now.
        PhoneListRead read = Read(force: true);
        if (!read.Ok) return (read, null, new PhoneWriteResult(false, ReadFailedMessage));
        FloSyncPhone phone = read.Find(phoneId);
        if (phone == null) return (read, null, new PhoneWriteResult(false, "This phone is not known."));
        if (phone.Removed) return (read, phone, new PhoneWriteResult(false, "This phone was removed."));
        return (read, phone, null);
    }

    public PhoneWriteResult SaveFolders(string phoneId, IReadOnlyList<string> folders, string changedBy, bool mayEdit)
    {
        PhoneWriteResult blocked = Refuse(mayEdit, "Only the owner or this phone's own person can change what it may open.");
        if (blocked != null) return blocked;
        (PhoneListRead read, FloSyncPhone phone, PhoneWriteResult error) = LivePhone(phoneId);
        if (error != null) return error;

        List<string> cleaned = FloSyncAccess.CleanSet(folders ?? Array.Empty<string>(), out List<string> invalid,
            read.Folders);
        // Only the first invalid name is reported.
        if (invalid.Count > 0) return new PhoneWriteResult(false, "A folder name is not valid: " + invalid[0]);

        // A phone's own choice is kept within what its tick scope allows.
        IReadOnlyList<string> allowed = PhoneAccess.TickScopeOf(read, phone.PhoneId);
        // The limits are checked after the tick scope cuts the list down, so folders outside it do
        // not count towards 1000.
        List<string> scoped = FloSyncAccess.Intersect(cleaned, allowed);
        if (scoped.Count > MaxPhonePaths) return new PhoneWriteResult(false, "Too many folders are ticked for one phone.");
        if (scoped.Any(p => p.Length > MaxPhonePathLength)) return new PhoneWriteResult(false, "A folder path is too long for a phone.");

        var picked = new JsonArray();
        foreach (string path in scoped) picked.Add(path);
        var row = new JsonObject
        {
            ["tenant_id"] = SafeTenant()!.Value.ToString(),
            ["target_id"] = phone.TargetId,
            ["folders"] = picked,
            ["changed_by"] = CleanBy(changedBy),
            ["changed_utc"] = SupabaseRow.Iso(_now()),
        };
        // Merging on tenant_id and target_id replaces any earlier choice for this phone rather
        // than adding a second row.
        SupabaseReply reply = Rest.Insert(AccessTable, row, SupabaseConflict.Merge, "tenant_id,target_id", false);
        // The kept read is forgotten whatever the reply, so the next read shows what the cloud
        // holds.
        Forget();
        return reply.Ok ? new PhoneWriteResult(true, "Saved.")
            : reply.Denied ? new PhoneWriteResult(false, "The cloud did not allow this change.")
            : new PhoneWriteResult(false, "The phone's folders could not be saved: " + reply.Reason);
    }

    public PhoneWriteResult UseDefault(string phoneId, bool mayEdit)
    {
        PhoneWriteResult blocked = Refuse(mayEdit, "Only the owner or this phone's own person can change what it may open.");
        if (blocked != null) return blocked;
        (_, FloSyncPhone phone, PhoneWriteResult error) = LivePhone(phoneId);
        if (error != null) return error;

        // No choice at all is what a phone with no choice is sent: its person's view.
        SupabaseReply reply = Rest.Delete(AccessTable, SupabaseRest.And(
            SupabaseRest.Eq("tenant_id", SafeTenant()!.Value.ToString()), SupabaseRest.Eq("target_id", phone.TargetId)));
        Forget();
        return reply.Ok ? new PhoneWriteResult(true, "The phone now gets everything its person's computers get.")
            : reply.Denied ? new PhoneWriteResult(false, "The cloud did not allow this change.")
            : new PhoneWriteResult(false, "The phone could not be set back to the default: " + reply.Reason);
    }

    /// <summary>
    /// Takes a phone off the list. The record is kept (when, by whom), not deleted, so a phone
    /// that was offline at the time can still learn that it is removed.
    /// </summary>
    public PhoneWriteResult Remove(string phoneId, string removedBy, bool isOwner)
    {
        PhoneWriteResult blocked = Refuse(isOwner, "Only the owner can remove a phone.");
        if (blocked != null) return blocked;
        (_, FloSyncPhone phone, PhoneWriteResult error) = LivePhone(phoneId);
        if (error != null) return error;
        string tenant = SafeTenant()!.Value.ToString();

        SupabaseReply reply = Rest.Patch(PhonesTable,
            SupabaseRest.And(SupabaseRest.Eq("tenant_id", tenant), SupabaseRest.Eq("phone_id", phone.PhoneId), "removed_at=is.null"),
            new JsonObject { ["removed_at"] = SupabaseRow.Iso(_now()), ["removed_by"] = CleanBy(removedBy) });
        Forget();
        if (!reply.Ok) return new PhoneWriteResult(false, reply.Denied ? "The cloud did not allow this change."
            : "The phone could not be removed: " + reply.Reason);
        // An Ok reply that changed no rows means another removal got there first.
        if (reply.Rows() is not { Count: > 0 })
            return new PhoneWriteResult(false, "The phone could not be removed (it may have been removed already).");
        // Its own choice does not linger for one that is only kept for the record.
        Rest.Delete(AccessTable, SupabaseRest.And(SupabaseRest.Eq("tenant_id", tenant), SupabaseRest.Eq("target_id", phone.TargetId)));
        return new PhoneWriteResult(true, "The phone is removed. It deletes what the app keeps on it the next time it is used.");
    }

    /// <summary>
    /// Signs one person out of every device of theirs. The reply says that an app that is
    /// already open may take up to an hour to notice.
    /// </summary>
    public PhoneWriteResult SignOutEverywhere(string userId, bool isOwner)
    {
        PhoneWriteResult blocked = Refuse(isOwner, "Only the owner can sign someone out everywhere.");
        if (blocked != null) return blocked;
        // Only a Guid is sent; anything else is refused before the cloud is asked.
        if (!Guid.TryParse(userId, out Guid user)) return new PhoneWriteResult(false, "That person is not known.");

        SupabaseReply reply = Rest.Insert(SignOutFunction,
            new JsonObject { ["p_user_id"] = user.ToString() }, SupabaseConflict.Fail, null, returnRows: true);
        if (reply.Ok)
            return new PhoneWriteResult(true,
                "Signed out on every phone and computer. An app that is open already may take up to an hour to notice.");
        // A missing sign-out function shows up as a missing-table code and is told apart from a
        // refusal.
        return IsMissingTable(reply.Reason) ? new PhoneWriteResult(false, "The cloud cannot do this yet (the phone lists are not set up).")
            : reply.Denied ? new PhoneWriteResult(false, "The cloud did not allow this.")
            : new PhoneWriteResult(false, "The person could not be signed out: " + reply.Reason);
    }
}
