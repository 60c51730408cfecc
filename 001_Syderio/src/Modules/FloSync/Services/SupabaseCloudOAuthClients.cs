/*
 * Loads the cloud provider sign-in client rows for the current tenant and lets For pick one per
 * provider through CloudOAuthClients.Pick. RowsFor keeps the last result in memory per tenant: for
 * 5 minutes after a good read, or 1 minute after a failed one. A good read is also saved to the
 * disk cache, which serves as the fallback when the cloud cannot be read.
 */
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

public sealed class SupabaseCloudOAuthClients : SupabaseTableStore
{
    public static readonly TimeSpan ReuseFor = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan RetryAfterFailure = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The last rows and their tenant, whether that read succeeded, and when it happened; accessed
    /// only under _lock.
    /// </summary>
    private JsonArray? _rows;
    private Guid? _rowsTenant;
    private bool _lastFresh;
    private readonly object _lock = new object();
    private DateTime _lastAt = DateTime.MinValue;
    /// <summary>
    /// Can be injected; it supplies the times used for the reuse window.
    /// </summary>
    private readonly Func<DateTime> _clock;

    public SupabaseCloudOAuthClients(SupabaseRest rest, Func<Guid?> tenant, SupabaseStoreCache? cache = null, Func<DateTime>? clock = null) : base(rest, tenant, cache)
    {
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    public static SupabaseCloudOAuthClients ForDesktop(Func<System.Net.Http.HttpClient?> http, string? baseUrl, Func<Guid?> tenant, FloSyncSite site, Func<System.Threading.Tasks.Task>? refreshSignIn = null) =>
        new SupabaseCloudOAuthClients(new SupabaseRest(http, baseUrl, refreshSignIn), tenant, new SupabaseStoreCache(SupabaseStoreCache.FolderFor(site)));

    /// <summary>
    /// Returns null on any exception, after one quiet log line.
    /// </summary>
    public CloudOAuthClient? For(CloudProvider p)
    {
        try
        {
            Guid? t = SafeTenant();
            return CloudOAuthClients.Pick(RowsFor(t), p, t);
        }
        catch (Exception e)
        {
            LogQuiet("oauth-clients", "[FloSync] the cloud sign-in key could not be read (" + e.Message + "): rclone's own key is used.");
            return null;
        }
    }

    private JsonArray? RowsFor(Guid? tenant)
    {
        DateTime now = _clock();
        lock (_lock)
        {
            TimeSpan age = now - _lastAt;
            // a failed read is not remembered for as long as a good one
            TimeSpan reuse = _lastFresh ? ReuseFor : RetryAfterFailure;
            // The age >= 0 check makes a clock that went backwards trigger a fresh read.
            if (_rowsTenant == tenant && age >= TimeSpan.Zero && age < reuse) return _rows;
        }

        // With a tenant, both the shared rows (null tenant) and the tenant's own rows are read;
        // without one, only the shared rows.
        string tenantFilter = tenant is null ? "tenant_id=is.null" : "or=(tenant_id.is.null,tenant_id.eq." + tenant.Value + ")";
        // The disk cache files the no-tenant case under Guid.Empty.
        Guid key = tenant ?? Guid.Empty;
        SupabaseRows r = Rest.GetAll("cloud_oauth_clients", tenantFilter, "provider.asc,client_id.asc");
        if (r.Ok)
        {
            Cache.Save("cloud_oauth_clients", key, r.Rows, DateTime.UtcNow);
        }
        JsonArray? got;
        bool slot;
        if (r.Ok)
        {
            got = r.Rows;
            slot = true;
        }
        else if (SupabasePhoneStore.IsMissingTable(r.Error))
        {
            got = null;
            slot = false;
        }
        else
        {
            var saved = Cache.Load("cloud_oauth_clients", key);
            got = saved?.Item1;
            slot = false;
            LogQuiet("read-cloud_oauth_clients",
                "[FloSync] the cloud list cloud_oauth_clients could not be read (" + r.Error + "): "
                + (saved is not null ? "going on with this computer's copy." : "no copy on this computer yet, rclone's own key is used."));
        }

        // Stored even after a failure, so the next try comes after RetryAfterFailure rather than
        // on every call.
        lock (_lock) { _rows = got; _rowsTenant = tenant; _lastFresh = slot; _lastAt = now; }
        return got;
    }
}
