/*
 * Decides for the current tenant whether the company runs on the Flosync or Resilio engine, by
 * reading the flosync_company table through the Supabase store. SupabaseCompanyEngine.Read keeps
 * its last result under a lock, keyed by tenant, and calls ReadNow only when that result has aged
 * out. ReadNow falls back to cached rows or an Unknown result when a fresh read fails.
 * FloSyncCompanyEngine turns the rows into an engine value, defaulting to Resilio.
 */
using System;
using System.Net.Http;
using System.Text.Json.Nodes;
namespace Syderio.Modules.FloSync.Services;
public sealed record CompanyEngineRead(
    CompanyEngine Engine,
    bool Known,
    bool FromCache,
    string Reason)
{
    public bool IsFlosync => Engine == CompanyEngine.Flosync;
    public static CompanyEngineRead ResilioKnown { get; } = new(CompanyEngine.Resilio, true, false, "");
    public static CompanyEngineRead Unknown(string reason) => new(CompanyEngine.Resilio, false, false, reason);
}
public static class FloSyncCompanyEngine
{
    public const string Table = "flosync_company";
    public const string ResilioName = "resilio";
    public const string FlosyncName = "flosync";
    /// <summary>
    /// Only a trimmed, case-insensitive "flosync" selects Flosync; null, empty or any other text
    /// gives Resilio.
    /// </summary>
    public static CompanyEngine Parse(string? text)
        => string.Equals((text ?? "").Trim(), FlosyncName, StringComparison.OrdinalIgnoreCase)
            ? CompanyEngine.Flosync
            : CompanyEngine.Resilio;
    public static CompanyEngine FromRows(JsonArray? rows, Guid tenant)
    {
        if (rows is null) return CompanyEngine.Resilio;
        foreach (var node in rows)
        {
            if (node is not JsonObject o) continue;
            // The first object row whose tenant_id matches decides; later matching rows are
            // ignored.
            if (SupabaseRow.Uuid(o, "tenant_id") != tenant) continue;
            return Parse(SupabaseRow.StrOrNull(o, "engine"));
        }
        return CompanyEngine.Resilio;
    }
}
public sealed class SupabaseCompanyEngine : SupabaseTableStore, ICompanyEngineSource
{
    public static readonly TimeSpan ReuseFor = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan RetryAfterFailure = TimeSpan.FromMinutes(1);
    private readonly object _lock = new();
    private CompanyEngineRead? _last;
    private DateTime _lastAt;
    private Guid? _lastTenant;
    public SupabaseCompanyEngine(SupabaseRest rest, Func<Guid?> tenant, SupabaseStoreCache? cache = null)
        : base(rest, tenant, cache) { }
    public static SupabaseCompanyEngine ForDesktop(
        Func<HttpClient> http, string baseUrl, Func<Guid?> tenant, FloSyncSite site,
        Func<System.Threading.Tasks.Task>? refreshSignIn = null)
        => new(new SupabaseRest(http, baseUrl, refreshSignIn), tenant,
               new SupabaseStoreCache(SupabaseStoreCache.FolderFor(site)));
    public CompanyEngineRead Read(DateTime nowUtc)
    {
        var tenant = SafeTenant();
        lock (_lock)
        {
            if (_last is not null && _lastTenant == tenant)
            {
                var age = nowUtc - _lastAt;
                // A known, fresh result is reused for five minutes; an unknown or cache-based one
                // only for one minute, so a failed read is retried sooner.
                var reuse = _last.Known && !_last.FromCache ? ReuseFor : RetryAfterFailure;
                // A negative age, where nowUtc is earlier than the stored time, forces a new read.
                if (age >= TimeSpan.Zero && age < reuse) return _last;
            }
        }
        // The fetch runs outside the lock, so concurrent callers may each read, and the last one
        // to store its result wins.
        CompanyEngineRead read;
        try { read = ReadNow(); }
        catch (Exception ex) { read = CompanyEngineRead.Unknown("the company switch could not be read: " + ex.Message); }
        lock (_lock) { _last = read; _lastAt = nowUtc; _lastTenant = tenant; }
        return read;
    }
    private CompanyEngineRead ReadNow()
    {
        var tenant = SafeTenant();
        if (tenant is null) return CompanyEngineRead.Unknown(CompanyUnknownMessage);
        var (rows, fresh) = ReadRows(FloSyncCompanyEngine.Table, "tenant_id.asc");
        if (fresh) return new CompanyEngineRead(FloSyncCompanyEngine.FromRows(rows, tenant.Value), true, false, "");
        // A missing table counts as a known Resilio answer, not a failure.
        if (SupabasePhoneStore.IsMissingTable(LastError)) return CompanyEngineRead.ResilioKnown;
        // Stale rows still give a known engine marked FromCache, with the error kept as the
        // reason; no rows at all gives Unknown.
        return rows is null
            ? CompanyEngineRead.Unknown(LastError)
            : new CompanyEngineRead(FloSyncCompanyEngine.FromRows(rows, tenant.Value), true, true, LastError);
    }
}
