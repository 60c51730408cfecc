using System;
using System.Threading.Tasks;
using Syderio.Modules.FloDrive.Services;

namespace Syderio.Services;

/// <summary>The fresh-install decision made from the cloud, before anything writes a config. A legacy
/// tracker found on this machine, or the legacy tenant, stays on the legacy route; a signed-out start,
/// a missing tenant or an engine that cannot be read waits for the cloud; otherwise the first run joins.</summary>
internal static class CloudJoinGate
{
    /// <summary>
    /// The full decision the startup loop enacts: sign-in → resolve the tenant → read its engine
    /// fresh → one route. Any failure answers <c>WaitForCloud</c>.
    /// </summary>
    public static async Task<FirstRunRoute> DecideAsync(
        bool qExists, bool qDataFolderValid, string? detected, bool floDriveConfiguredHere,
        Func<Task<bool>> ensureSignedIn, Func<Task<Guid?>> findTenant, Func<Guid, Task<CompanyEngineAnswer>> readEngine,
        Action<Guid, CompanyEngineAnswer>? remember = null)
    {
        try
        {
            // Uses non-short-circuit "|", but both operands are plain values, so the result is the
            // same as "||". Either legacy sign routes Legacy before any sign-in prompt.
            if (!string.IsNullOrWhiteSpace(detected) | qDataFolderValid)
                return FirstRunRoute.Legacy;
            if (!await ensureSignedIn())
                return FirstRunRoute.WaitForCloud;

            var tenant = await findTenant();
            if (tenant is not { } company || company == Guid.Empty)
                return FirstRunRoute.WaitForCloud;
            // The legacy tenant is checked only after it has been resolved, so a signed-out start
            // waits for the cloud rather than going Legacy.
            if (TenantContext.IsPrilebexTenant(company))
                return FirstRunRoute.Legacy;

            var engine = await readEngine(company);
            if (!engine.Known)
                return FirstRunRoute.WaitForCloud;
            // Called only once the answer is Known, so nothing is remembered for a failed or
            // unknown engine read.
            remember?.Invoke(company, engine);
            return FirstRunRoute.CloudJoin;
        }
        catch { return FirstRunRoute.WaitForCloud; }   // best effort: unknown is not "joinable"
    }

    /// <summary>True when this first run should join the cloud: the bootstrap policy allows it, the user is
    /// signed in, the tenant is known and its engine answer still routes to a cloud join.</summary>
    public static async Task<bool> ShouldJoinAsync(
        bool qExists, bool qDataFolderValid, string? detected, bool floDriveConfiguredHere,
        Func<Task<bool>> ensureSignedIn, Func<Task<Guid?>> findTenant, Func<Guid, Task<CompanyEngineAnswer>> readEngine,
        Action<Guid, CompanyEngineAnswer>? remember = null,
        Func<CompanyEngineAnswer, (bool, bool, bool)>? factsAfterAnswer = null)
    {
        try
        {
            // The first policy pass uses the fixed engine "flosync" as an optimistic pre-check;
            // the real engine is only known after sign-in.
            if (FirstRunBootstrapPolicy.ChooseFirstRun("flosync", qExists, qDataFolderValid, detected, true, floDriveConfiguredHere)
                != FirstRunBootstrapPolicy.FirstRunPath.CloudJoin)
                return false;
            if (!await ensureSignedIn())
                return false;

            var tenant = await findTenant();
            if (tenant is not { } company || company == Guid.Empty)
                return false;

            var engine = await readEngine(company);
            if (!engine.Known)
                return false;
            remember?.Invoke(company, engine);

            // Local facts are refreshed only for a FloSync answer, because the engine may have
            // changed what is present on disk since the pre-check.
            if (factsAfterAnswer != null && engine.IsFloSync)
                (qExists, qDataFolderValid, floDriveConfiguredHere) = factsAfterAnswer(engine);

            // The final decision reruns the same policy with the engine actually read, so both
            // passes must agree on CloudJoin.
            return FirstRunBootstrapPolicy.ChooseFirstRun(engine.Engine, qExists, qDataFolderValid, detected, true, floDriveConfiguredHere)
                == FirstRunBootstrapPolicy.FirstRunPath.CloudJoin;
        }
        catch { return false; }
    }
}
