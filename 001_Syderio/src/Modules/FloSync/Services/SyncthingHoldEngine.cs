using System;
using System.Threading;
using System.Threading.Tasks;

namespace Syderio.Modules.FloSync.Services;

// Passes the engine's three hold calls straight through to the Syncthing API client.
public sealed class SyncthingHoldEngine(SyncthingApiClient api) : IFloSyncHoldEngine
{
    public Task<FloSyncEngineHold> GetHoldAsync(CancellationToken ct) => api.GetHoldAsync(ct);
    /// <summary>
    /// Whatever the client returns or throws reaches the caller unchanged; this type adds no retry
    /// or catch.
    /// </summary>
    public Task<FloSyncEngineHold> SetHoldAsync(DateTime untilUtc, CancellationToken ct) => api.SetHoldAsync(untilUtc, ct);
    public Task<FloSyncEngineHold> EndHoldAsync(CancellationToken ct) => api.EndHoldAsync(ct);
}
