using System;
using System.Threading.Tasks;

namespace Syderio.Services;

/// <summary>The Clean-PC ordering across an in-progress web identity: complete it at the transactional
/// fulfil endpoint first, then do the company screens, then read the binding fresh. Every step is injected.
/// Extracted from `TryCleanPcWebSignupAsync`.</summary>
internal static class CleanPcCompanyStep
{
    /// <summary>The company screens run only when the farm-only decision says they are needed (`NoAccess`);
    /// every other shape proceeds straight to the binding read.</summary>
    public static bool NeedsCompanyScreens(FarmOnlyDecision decision) => decision == FarmOnlyDecision.NoAccess;

    public static async Task<Guid?> RunAsync(Func<Task<Guid?>> completeWebSignup, Func<Task<CompanyJoin.NoCompanyOutcome>> runCompanyScreens, Func<Task<Guid?>> readTenant)
    {
        try
        {
            // A non-empty company from the fulfil step ends the flow at once. Empty or null falls
            // through to the company screens.
            if (await completeWebSignup() is { } cleanPcCompany && cleanPcCompany != Guid.Empty)
                return cleanPcCompany;

            var outcome = await runCompanyScreens();
            // Any screen outcome except CompanyReady means no binding exists yet, so readTenant is
            // never called.
            if (outcome != CompanyJoin.NoCompanyOutcome.CompanyReady)
                return null;

            var tenant = await readTenant();
            return tenant is { } t && t != Guid.Empty ? t : null;
        }
        catch
        {
            // Every failure in any injected step becomes null, the same answer as "no company", so
            // callers cannot tell the two apart.
            return null;
        }
    }
}
