/*
 * Reads the company's list of computers from a cloud function, keeps the last result in memory for
 * each tenant, and falls back to a copy saved on disk when the cloud cannot be read. Read decides
 * whether the remembered result is still fresh enough to reuse. If it is not, ReadNow checks the
 * tenant and whether the company uses FloSync, then calls the function and saves the rows it gets
 * back. Any rows, whether fresh or from the disk copy, go through FromRows to become one sorted
 * entry per computer. The remembered result, its time and its tenant are shared state and are
 * guarded by _lock.
 */
using System.Net.Http;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>The outcome of one read of the company's computers.</summary>
public sealed record CloudDeviceRead(CloudDeviceStatus Status, IReadOnlyList<FloSyncDeviceEntry> Cards, bool FromCache, string Reason)
{
    /// <summary>
    /// A shared empty result for companies that do not use FloSync, so it carries no reason.
    /// </summary>
    public static CloudDeviceRead Off { get; } =
        new CloudDeviceRead(CloudDeviceStatus.Off, Array.Empty<FloSyncDeviceEntry>(), false, "");
}

/// <summary>
/// The company's computers, read from the cloud.
///
/// A read is reused for a while before asking again. When the cloud cannot be read, this falls
/// back to the last copy this machine saw rather than treating silence as the company no longer
/// having those computers.
/// </summary>
public sealed class SupabaseCloudDevices : SupabaseTableStore, ICloudDeviceSource
{
    /// <summary>How long a successful read is reused before asking again.</summary>
    public static readonly TimeSpan ReadEvery = TimeSpan.FromMinutes(2);

    /// <summary>Short, so a momentary blip doesn't strand the list until the next read.</summary>
    public static readonly TimeSpan RetryAfterFailure = TimeSpan.FromMinutes(1);

    public const string Function = "rpc/flosync_company_devices";
    /// <summary>
    /// The key under which returned rows are saved to and loaded from the disk cache, per tenant.
    /// </summary>
    public const string CacheName = "flosync_company_devices";

    /// <summary>A computer that calls itself the server without being marked as one.</summary>
    public const string NotVerifiedServerName = "Server (not verified)";

    private readonly ICompanyEngineSource? _engine;
    /// <summary>
    /// A clock that, when set, overrides the time passed to Read.
    /// </summary>
    private readonly Func<DateTime>? _now;

    /// <summary>
    /// The last result, when it was taken and for which tenant; it is reused only while the tenant
    /// is unchanged.
    /// </summary>
    private CloudDeviceRead? _last;
    private DateTime _lastAt;
    private Guid? _lastTenant;
    private readonly object _lock = new();

    public SupabaseCloudDevices(SupabaseRest rest, Func<Guid?> tenant, ICompanyEngineSource? engine,
                                SupabaseStoreCache? cache = null, Func<DateTime>? now = null)
        : base(rest, tenant, cache)
    {
        _engine = engine;
        _now = now;
    }

    public static SupabaseCloudDevices ForDesktop(Func<HttpClient> http, string baseUrl,
                                                  Func<Guid?> tenant, FloSyncSite site,
                                                  Func<Task>? refreshSignIn = null)
    {
        var rest = new SupabaseRest(http, baseUrl, refreshSignIn);
        var cache = new SupabaseStoreCache(SupabaseStoreCache.FolderFor(site));
        // The device source and the company engine share one rest client and one disk cache.
        return new SupabaseCloudDevices(rest, tenant, new SupabaseCompanyEngine(rest, tenant, cache), cache);
    }

    public CloudDeviceRead Read(DateTime nowUtc)
    {
        var now = _now?.Invoke() ?? nowUtc;
        var tenant = SafeTenant();
        lock (_lock)
        {
            if (_last is not null && _lastTenant == tenant)
            {
                // With an Ok read at 10:00, a call at 10:01:30 gives 1:30, which is under the two
                // minutes, so the result is reused. An Unreadable read would be retried, since
                // 1:30 is not under one minute. A negative gap, from a clock moved back, always
                // reads again.
                var since = now - _lastAt;
                var every = _last.Status == CloudDeviceStatus.Unreadable ? RetryAfterFailure : ReadEvery;
                if (since >= TimeSpan.Zero && since < every) return _last;
            }
        }

        // The lock is not held during the network read, so callers arriving at once may each read;
        // whichever finishes last is stored.
        CloudDeviceRead read;
        try { read = ReadNow(now); }
        catch (Exception ex)
        {
            // An exception yields an empty Unreadable result without consulting the disk copy.
            read = new CloudDeviceRead(CloudDeviceStatus.Unreadable, Array.Empty<FloSyncDeviceEntry>(), false,
                "the list of computers could not be read: " + ex.Message);
        }

        // Failures are remembered too, so a failed read is retried after the shorter wait rather
        // than on every call.
        lock (_lock) { _last = read; _lastAt = now; _lastTenant = tenant; }
        return read;
    }

    private CloudDeviceRead ReadNow(DateTime now)
    {
        var tenant = SafeTenant();
        if (tenant is null)
            return new CloudDeviceRead(CloudDeviceStatus.Unreadable, Array.Empty<FloSyncDeviceEntry>(), false, CompanyUnknownMessage);

        // Nothing to list when the company does not use FloSync.
        if (_engine is not null && !_engine.Read(now).IsFlosync)
            return CloudDeviceRead.Off;

        var reply = Rest.Insert(Function, new JsonObject { ["p_tenant"] = tenant.Value.ToString() },
                                SupabaseConflict.Fail, null, true);
        if (reply.Ok)
        {
            var data = reply.Rows();
            if (data is null) return Failed(tenant.Value, "the cloud sent something that is not a list of computers");
            // Rows are saved before they are converted, so the next failure can fall back to them.
            Cache.Save(CacheName, tenant.Value, data, now);
            return new CloudDeviceRead(CloudDeviceStatus.Ok, FromRows(data), false, "");
        }

        // A missing table means NotSetUp, with no disk fallback.
        if (SupabasePhoneStore.IsMissingTable(reply.Reason))
            return new CloudDeviceRead(CloudDeviceStatus.NotSetUp, Array.Empty<FloSyncDeviceEntry>(), false,
                "the cloud list of computers is not set up yet");

        return Failed(tenant.Value, reply.Denied ? "the cloud did not allow reading the list of computers" : reply.Reason);
    }

    private CloudDeviceRead Failed(Guid tenant, string why)
    {
        // When a copy exists its rows are returned with FromCache set; otherwise the list is
        // empty. Either way the reason is kept.
        var copy = Cache.Load(CacheName, tenant);
        LogQuiet("cloud-devices", $"[FloSync] the cloud list of computers could not be read ({why}): " +
                                  (copy is null ? "no copy on this computer yet" : $"going on with this computer's copy of {copy.Value.ReadUtc:d MMM HH:mm} UTC") +
                                  ", no computer is removed.");
        return new CloudDeviceRead(CloudDeviceStatus.Unreadable, copy is null ? Array.Empty<FloSyncDeviceEntry>() : FromRows(copy.Value.Rows), copy is not null, why);
    }

    /// <summary>
    /// One entry a computer, kept by whichever of its lines was written last.
    /// </summary>
    public static IReadOnlyList<FloSyncDeviceEntry> FromRows(JsonArray? rows)
    {
        // Rows are skipped if they are not objects, have an invalid id, have an empty machine name
        // after clipping, or have no seen_at.
        var machines = new Dictionary<string, FloSyncDeviceEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in rows ?? new JsonArray())
        {
            if (node is not JsonObject o) continue;
            var deviceId = FloSyncAccess.NormalizeDevice(SupabaseRow.Str(o, "device_id"));
            if (!FloSyncRegistry.IsValidDeviceId(deviceId)) continue;
            var machine = Clip(SupabaseRow.Str(o, "machine"), 64);
            if (machine.Length == 0) continue;
            if (SupabaseRow.Time(o, "seen_at") is not { } updated) continue;

            var isServer = SupabaseRow.Bool(o, "is_server");
            var named = Clip(SupabaseRow.Str(o, "user_label"), 128);
            // Only a row flagged is_server is labelled "Server"; any other row naming itself
            // "server", in any case, gets NotVerifiedServerName.
            var userLabel = isServer ? "Server"
                          : string.Equals(named, "Server", StringComparison.OrdinalIgnoreCase) ? NotVerifiedServerName
                          : named;

            var entry = new FloSyncDeviceEntry(deviceId, machine, userLabel, updated,
                null, null, false, false, null, null, isServer ? "server" : null, null,
                null, null, null, null, 0, SupabaseRow.Bool(o, "is_owner_device"), null);

            // The strict comparison means that on equal times the first row seen is kept.
            if (!machines.TryGetValue(deviceId, out var existing) || entry.UpdatedUtc > existing.UpdatedUtc)
                machines[deviceId] = entry;
        }
        // Sorting by machine and then by id keeps the order stable between reads.
        return machines.Values.OrderBy(e => e.Machine, StringComparer.OrdinalIgnoreCase)
                              .ThenBy(e => e.DeviceId, StringComparer.Ordinal).ToList();
    }

    private static string Clip(string? s, int max)
    {
        // Control characters are removed before trimming, so "  PC\t01  " becomes "PC01". The
        // result is then cut to max characters.
        var clean = new string((s ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        return clean.Length <= max ? clean : clean[..max];
    }
}
