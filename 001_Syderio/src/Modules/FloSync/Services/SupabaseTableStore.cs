using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Shared machinery for the stores that keep their list in a plain table next to the company,
/// and tenant every row with the current company.
/// </summary>
public abstract class SupabaseTableStore
{
    /// <summary> This message means the company is not known yet, not that the row is wrong. </summary>
    public const string CompanyUnknownMessage = "The company is not known yet. Try again in a minute.";

    protected readonly SupabaseRest Rest;
    protected readonly Func<Guid?> Tenant;
    protected readonly SupabaseStoreCache Cache;
    private readonly object _logLock = new();
    private readonly Dictionary<string, DateTime> _logged = new(StringComparer.Ordinal);

    /// <summary> Message from the last failed call. Empty after a success. </summary>
    public string LastError { get; private set; } = "";

    protected SupabaseTableStore(SupabaseRest rest, Func<Guid?> tenant, SupabaseStoreCache cache)
    {
        Rest = rest ?? throw new ArgumentNullException(nameof(rest));
        Tenant = tenant ?? throw new ArgumentNullException(nameof(tenant));
        // A null cache becomes SupabaseStoreCache.None, so Cache is never null and the reads below
        // need no null checks.
        Cache = cache ?? SupabaseStoreCache.None;
    }

    /// <summary>
    /// Whether the last read came off the copy on this computer instead of off the cloud.
    /// </summary>
    public bool LastReadFromCache { get; private set; }

    /// <summary> When the copy in LastReadFromCache was made. Only set when that read came off the copy. </summary>
    public DateTime? LastCacheReadUtc { get; private set; }

    /// <summary>Per-company filter for tables that carry tenant_id. Null when the company is not known, so the caller does not offer the query.</summary>
    protected string? TenantFilter()
    {
        var t = SafeTenant();
        return t == null ? null : SupabaseRest.Eq("tenant_id", t.Value.ToString());
    }

    /// <summary>The current company, or null when it is not known. A failure reading it counts as not known.</summary>
    protected Guid? SafeTenant()
    {
        try
        {
            var t = Tenant();
            // Guid.Empty is treated the same as no company, so no query is ever filtered by it.
            return t == Guid.Empty ? null : t;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The read every list shares: when the company is not known yet, nothing is read. When the
    /// cloud cannot be read, the copy on this computer is used instead, if there is one.
    /// </summary>
    protected (JsonArray? rows, bool fresh) ReadRows(string table, string order)
    {
        var t = SafeTenant();
        if (t == null)
        {
            LastError = CompanyUnknownMessage;
            LastReadFromCache = false;
            LastCacheReadUtc = null;
            return (null, false);
        }
        var r = Rest.GetAll(table, SupabaseRest.Eq("tenant_id", t.Value.ToString()), order, 1000);
        if (r.Ok)
        {
            // The copy is written only after a successful read, stamped with the time of that
            // read, so the copy's savedUtc is always the time of the last good cloud read.
            Cache.Save(table, t.Value, r.Rows, DateTime.UtcNow);
            LastError = "";
            LastReadFromCache = false;
            LastCacheReadUtc = null;
            return (r.Rows, true);
        }
        // LastError keeps the cloud error even when the copy is then used, so a caller can tell
        // that the list may be stale.
        LastError = r.Error;
        // A failed read is no reason to throw the list away: what the last successful read
        // wrote out is the list this computer has.
        var c = Cache.Load(table, t.Value);
        LogQuiet("read-" + table, "[FloSync] the cloud list " + table + " could not be read ("
            + r.Error + "): " + (c == null ? "no copy on this computer yet" : "going on with this computer's copy of " + c.Value.ReadUtc.ToString("d MMM HH:mm") + " UTC") + ", nothing is removed.");
        // With no copy, the result is (null, false), the same shape as an unknown company. Callers
        // tell the two apart by LastError and LastReadFromCache.
        LastReadFromCache = c != null;
        LastCacheReadUtc = c?.ReadUtc;
        return (c?.Rows, false);
    }

    /// <summary> Adds a line to the main sync log, at most once an hour per key. Warnings only. </summary>
    protected void LogQuiet(string key, string message)
    {
        lock (_logLock)
        {
            // The check and the stamp happen under one lock, so two threads with the same key log
            // only once. The write itself runs outside the lock.
            if (_logged.TryGetValue(key, out var last) && DateTime.UtcNow - last < TimeSpan.FromHours(1)) return;
            // The key is stamped before the write, so a failing write still mutes that key for an
            // hour.
            _logged[key] = DateTime.UtcNow;
        }
        FloSyncLog.WriteWarn(message);
    }

    /// <summary>
    /// Caps a caller label at 128 characters. A label holding control characters reads as empty.
    /// </summary>
    protected static string CleanBy(string by)
    {
        var c = by ?? "";
        // Only the first 128 characters are checked for control characters, so a control character
        // beyond that point is cut off rather than emptying the label.
        if (c.Length > 128) c = c[..128];
        return c.Any(char.IsControl) ? "" : c;
    }
}

/// <summary>Reads a value out of a row the server returned as JSON.</summary>
public static class SupabaseRow
{
    /// <summary>Every column is read defensively: an absent column or an unexpected type reads as empty, never throws.</summary>
    public static string Str(JsonObject row, string column) => StrOrNull(row, column) ?? "";

    public static string? StrOrNull(JsonObject row, string column)
    {
        // A column that is absent, JSON null, or not a string reads as null. The catch covers a
        // row whose shape makes the indexer throw.
        try { return row?[column] is JsonValue v && v.TryGetValue<string?>(out var s) ? s : null; }
        catch { return null; }
    }

    public static bool Bool(JsonObject row, string column)
    {
        try { return row?[column] is JsonValue v && v.TryGetValue<bool>(out var b) && b; }
        catch { return false; }
    }

    /// <summary>A timestamptz column, as Supabase serves it ("2026-11-20T14:02:11.123456+00:00" is the usual shape).</summary>
    public static DateTime? Time(JsonObject row, string column)
    {
        // A string without an offset is read as UTC. SpecifyKind makes the Kind Utc even when
        // parsing left it otherwise.
        var s = StrOrNull(row, column);
        return s != null && DateTime.TryParse(s, null,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
            ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : null;
    }

    public static Guid? Uuid(JsonObject row, string column)
        => Guid.TryParse(StrOrNull(row, column), out var g) ? g : null;

    /// <summary>Formats an instant the way timestamptz accepts it.</summary>
    public static string Iso(DateTime utc) => utc.ToUniversalTime().ToString("o");

    /// <summary>For an optional instant: the formatted time, or JSON null. Never an empty string, which timestamptz rejects.</summary>
    public static JsonNode? IsoOrNull(DateTime? utc) =>
        utc.HasValue ? JsonValue.Create(Iso(utc.Value)) : null;
}

/// <summary>
/// The ids the access store accepts as targets: a device, or a cloud backend.
/// </summary>
public static class SupabaseAccessTargets
{
    /// <summary>Map to what the cloud lock is keyed by: a device's FloSyncId, or a CLOUD:&lt;provider&gt; key.</summary>
    public static string Normalize(string id) => (id ?? "").Trim().ToUpperInvariant();

    public static bool IsValid(string id)
    {
        var n = Normalize(id);
        // The id is normalised once, so both the device check and the ordinal cloud lookup see the
        // trimmed, upper-case form.
        return FloSyncRegistry.IsValidDeviceId(n) || Clouds.Contains(n, StringComparer.Ordinal);
    }

    /// <summary>Cloud targets arrive as CLOUD:&lt;provider&gt;, with the full backend id as the provider.</summary>
    public static readonly string[] Clouds = { "CLOUD:GOOGLEDRIVE", "CLOUD:ONEDRIVE", "CLOUD:NAS" };
}
