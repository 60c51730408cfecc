using System.Globalization;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>What the share check is given: the chosen path, the company's rules, who asks, and what is on the disk.</summary>
public sealed class ShareCheckInput
{
    public string FullPath { get; init; } = "";
    public char DriveLetter { get; init; } = 'Q';
    public ShareSettings Settings { get; init; } = ShareSettings.Defaults;
    public ShareActor Actor { get; init; } = ShareActor.SignedOut;
    /// <summary>Where this PC keeps company folders outside the drive.</summary>
    public IReadOnlyList<string> CompanyFoldersHere { get; init; } = Array.Empty<string>();
    /// <summary>This person's own cloud storage folders, which are never shared from here.</summary>
    public IReadOnlyList<string> PersonalStorage { get; init; } = Array.Empty<string>();
    public Func<string, SharePathFacts> Disk { get; init; } = _ => SharePathFacts.NotThere;
}

/// <summary>The answer of the share check: whether the path may be shared, why not, and what it is called.</summary>
public sealed record ShareCheck(bool Ok, string Reason, string Kind, string RelativePath, string DisplayName)
{
    public static ShareCheck No(string reason) => new(false, reason, "", "", "");
}

/// <summary>The company's rules for sharing a file or folder outside the company.</summary>
public static class ShareRules
{
    /// <summary>
    /// A path as the owner writes it for the company drive, relative to the drive with
    /// backslashes; "" when it is not on that drive.
    /// </summary>
    public static string CleanOwnerPath(string? path, char driveLetter)
    {
        var p = (path ?? "").Trim().Replace('/', '\\');
        if (p.StartsWith(@"\\", StringComparison.Ordinal)) return "";
        if (p.Length >= 2 && p[1] == ':')
        {
            if (char.ToUpperInvariant(p[0]) != char.ToUpperInvariant(driveLetter)) return "";
            p = p[2..];
        }
        var canon = FloSyncAccess.CanonPath(p);
        return canon.Split('\\').Any(s => s is "." or "..") ? "" : canon;
    }

    private static bool Under(string full, string root)
    {
        var r = root.TrimEnd('\\');
        return r.Length > 0 && (string.Equals(full, r, StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(r + "\\", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whether the path may be put in a link: sharing is on, this person may share, the path is
    /// on the company drive (or a company folder kept on this PC), it is there and is neither hidden
    /// nor reached through a link, and the company does not keep it from sharing.
    /// </summary>
    public static ShareCheck Check(ShareCheckInput i)
    {
        var s = i.Settings ?? ShareSettings.Defaults;
        if (!s.SharingEnabled) return ShareCheck.No("Sharing outside the company is switched off for your company.");
        if (!s.EveryoneMayShare && !i.Actor.IsManager)
            return ShareCheck.No("In your company only the managers and the owner share outside the company.");
        string full;
        try { full = Path.GetFullPath(i.FullPath).TrimEnd('\\'); }
        catch { return ShareCheck.No("That is not a file or folder Syderio can share."); }
        if (i.PersonalStorage.Any(p => Under(full, p)))
            return ShareCheck.No("That is in your own cloud storage. Only company files are shared from here.");
        var rel = CleanOwnerPath(full, i.DriveLetter);
        var local = i.CompanyFoldersHere.FirstOrDefault(c => Under(full, c));
        if (local != null)
            rel = FloSyncAccess.Join(Path.GetFileName(local.TrimEnd('\\')), full.Length > local.TrimEnd('\\').Length ? full[(local.TrimEnd('\\').Length + 1)..] : "");
        if (rel.Length == 0)
            return ShareCheck.No("Only files and folders on the company drive (" + i.DriveLetter + ":) can be shared.");
        var facts = i.Disk(full);
        if (!facts.Exists) return ShareCheck.No("That file or folder is not there any more.");
        if (facts.HiddenOrSystem) return ShareCheck.No("Hidden and system files are not shared.");
        if (facts.LinkOnTheWay) return ShareCheck.No("That is reached through a shortcut or a linked folder. Share the real folder.");
        var never = s.NeverSharePaths.FirstOrDefault(n => FloSyncAccess.Covers(n, rel));
        if (never != null) return ShareCheck.No("Your company never shares " + never + ".");
        var kind = facts.IsFolder ? ShareKinds.Folder : ShareKinds.File;
        if (!facts.IsFolder)
        {
            var ext = Path.GetExtension(full).TrimStart('.');
            if (ext.Length > 0 && s.BlockedExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase))
                return ShareCheck.No("Files of type ." + ext.ToLowerInvariant() + " are not shared outside the company.");
        }
        return new ShareCheck(true, "", kind, rel, Path.GetFileName(full));
    }
}

/// <summary>When a link ends: in a number of days, on a chosen day, or never.</summary>
public sealed record ShareExpiryChoice(int? Days, DateTime? LocalDate, bool NoEnd)
{
    public static ShareExpiryChoice Never { get; } = new(null, null, true);

    public static ShareExpiryChoice InDays(int days) => new(Math.Max(1, days), null, false);

    public static ShareExpiryChoice OnDate(DateTime localDate) => new(null, localDate.Date, false);

    /// <summary>The end time in UTC; null for no end. A chosen day ends at the close of that day.</summary>
    public DateTime? EndUtc(DateTime nowUtc) =>
        NoEnd ? null
        : Days is { } d ? nowUtc.AddDays(d)
        : LocalDate is { } day ? DateTime.SpecifyKind(day.Date.AddDays(1), DateTimeKind.Local).ToUniversalTime()
        : null;
}

/// <summary>One change to a link, as the fields of the cloud row it sets.</summary>
public sealed class ShareLinkChange
{
    private readonly JsonObject _fields;

    private ShareLinkChange(JsonObject fields) => _fields = fields;

    public static ShareLinkChange Expiry(DateTime? endUtc) => new(new JsonObject { ["expires_at"] = SupabaseRow.IsoOrNull(endUtc) });

    public static ShareLinkChange Password(string? hash) => new(new JsonObject { ["password_hash"] = hash });

    public static ShareLinkChange Uploads(bool on) => new(new JsonObject { ["allow_upload"] = on });

    public static ShareLinkChange StopNow(DateTime nowUtc, Guid? by) =>
        new(new JsonObject { ["stopped_at"] = SupabaseRow.Iso(nowUtc), ["stopped_by"] = by?.ToString() });

    /// <summary>The fields to send.</summary>
    public JsonObject ToJson() => (JsonObject)_fields.DeepClone();
}

/// <summary>The share rows as the cloud keeps them, and back.</summary>
public static class ShareJson
{
    private static JsonArray Texts(IEnumerable<string> items) => new(items.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());

    private static IReadOnlyList<string>? TextsOf(JsonNode? n) =>
        n is JsonArray a ? a.Select(x => { try { return x?.GetValue<string>(); } catch { return null; } }).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!).ToList() : null;

    public static long? LongOrNull(JsonNode? n)
    {
        try { return n is JsonValue v ? (v.TryGetValue<long>(out var l) ? l : long.TryParse(v.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) ? p : null) : null; }
        catch { return null; }
    }

    private static int? IntOrNull(JsonNode? n) => LongOrNull(n) is { } l && l is >= int.MinValue and <= int.MaxValue ? (int)l : null;

    public static ShareSettings SettingsOf(JsonObject row)
    {
        var d = ShareSettings.Defaults;
        return new ShareSettings
        {
            SharingEnabled = row["sharing_enabled"] is null ? d.SharingEnabled : SupabaseRow.Bool(row, "sharing_enabled"),
            WhoMayShare = SupabaseRow.StrOrNull(row, "who_may_share") is "everyone" ? "everyone" : "managers",
            DefaultExpiryDays = IntOrNull(row["default_expiry_days"]) ?? d.DefaultExpiryDays,
            MaxExpiryDays = IntOrNull(row["max_expiry_days"]),
            AllowNoExpiry = row["allow_no_expiry"] is null ? d.AllowNoExpiry : SupabaseRow.Bool(row, "allow_no_expiry"),
            PasswordRequired = SupabaseRow.Bool(row, "password_required"),
            UploadsDefault = row["uploads_default"] is null ? d.UploadsDefault : SupabaseRow.Bool(row, "uploads_default"),
            MaxFileBytes = LongOrNull(row["max_file_bytes"]) ?? d.MaxFileBytes,
            MaxLinkBytes = LongOrNull(row["max_link_bytes"]) ?? d.MaxLinkBytes,
            PerLinkMbit = IntOrNull(row["per_link_mbit"]) ?? d.PerLinkMbit,
            TotalMbit = IntOrNull(row["total_mbit"]) ?? d.TotalMbit,
            BlockedExtensions = TextsOf(row["blocked_extensions"]) ?? d.BlockedExtensions,
            PublicHost = SupabaseRow.Str(row, "public_host"),
            NeverSharePaths = TextsOf(row["never_share_paths"]) ?? d.NeverSharePaths,
            RowExists = true,
        };
    }

    public static JsonObject SettingsBody(ShareSettings s, Guid tenant) => new()
    {
        ["tenant_id"] = tenant.ToString(),
        ["sharing_enabled"] = s.SharingEnabled,
        ["who_may_share"] = s.WhoMayShare,
        ["default_expiry_days"] = s.DefaultExpiryDays,
        ["max_expiry_days"] = s.MaxExpiryDays,
        ["allow_no_expiry"] = s.AllowNoExpiry,
        ["password_required"] = s.PasswordRequired,
        ["uploads_default"] = s.UploadsDefault,
        ["max_file_bytes"] = s.MaxFileBytes,
        ["max_link_bytes"] = s.MaxLinkBytes,
        ["per_link_mbit"] = s.PerLinkMbit,
        ["total_mbit"] = s.TotalMbit,
        ["blocked_extensions"] = Texts(s.BlockedExtensions),
        ["public_host"] = s.PublicHost ?? "",
        ["never_share_paths"] = Texts(s.NeverSharePaths),
    };

    public static JsonObject DraftBody(ShareLinkDraft d, Guid? tenant) => new()
    {
        ["tenant_id"] = tenant?.ToString(),
        ["kind"] = d.Kind,
        ["path"] = d.Path,
        ["display_name"] = d.DisplayName,
        ["token_hash"] = d.TokenHash,
        ["password_hash"] = d.PasswordHash,
        ["allow_upload"] = d.AllowUpload,
        ["expires_at"] = SupabaseRow.IsoOrNull(d.ExpiresUtc),
        ["created_by_name"] = d.CreatedByName,
        ["created_on_pc"] = d.CreatedOnPc,
    };

    public static ShareLink? LinkOf(JsonNode? node)
    {
        if (node is not JsonObject r || SupabaseRow.Uuid(r, "id") is not { } id) return null;
        var kind = SupabaseRow.Str(r, "kind");
        if (!ShareKinds.IsValid(kind)) return null;
        return new ShareLink(id, kind, SupabaseRow.Str(r, "path"), SupabaseRow.Str(r, "display_name"),
            !string.IsNullOrEmpty(SupabaseRow.StrOrNull(r, "password_hash")), SupabaseRow.Bool(r, "allow_upload"),
            SupabaseRow.Time(r, "expires_at"), SupabaseRow.Time(r, "stopped_at"),
            SupabaseRow.Uuid(r, "created_by"), SupabaseRow.StrOrNull(r, "created_by_name"), SupabaseRow.Time(r, "created_at"))
        {
            CreatedOnPc = SupabaseRow.Str(r, "created_on_pc"),
            OpenCount = IntOrNull(r["open_count"]) ?? 0,
            DownloadCount = IntOrNull(r["download_count"]) ?? 0,
            UploadCount = IntOrNull(r["upload_count"]) ?? 0,
            UploadBytesUsed = LongOrNull(r["upload_bytes_used"]) ?? 0,
            LastAccessUtc = SupabaseRow.Time(r, "last_access_at"),
            ServerSeenUtc = SupabaseRow.Time(r, "server_seen_at"),
        };
    }

    public static ShareEvent? EventOf(JsonNode? node)
    {
        if (node is not JsonObject r || LongOrNull(r["id"]) is not { } id || SupabaseRow.Uuid(r, "share_id") is not { } share
            || SupabaseRow.Time(r, "at") is not { } at)
            return null;
        return new ShareEvent(id, share, at, SupabaseRow.Str(r, "action"), SupabaseRow.StrOrNull(r, "file_name"),
            LongOrNull(r["bytes"]), SupabaseRow.StrOrNull(r, "client_ip"), SupabaseRow.StrOrNull(r, "user_agent"),
            SupabaseRow.StrOrNull(r, "uploader_name"), SupabaseRow.StrOrNull(r, "uploader_email"), SupabaseRow.StrOrNull(r, "detail"));
    }
}
