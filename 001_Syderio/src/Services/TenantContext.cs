using System;
using System.Collections.Generic;
using System.Threading;

namespace Syderio.Services;

/// <summary>
/// Thrown by <see cref="TenantContext.Require"/> when called before a partner is known.
/// </summary>
public sealed class NoCompanyException : System.InvalidOperationException
{
    public NoCompanyException()
        : base("Not signed in to a company yet. Sign in (or wait for the connection) and try again.")
    {
    }
}

/// <summary>
/// The running application's current organisation, read from <c>App.CurrentTenantId</c>
/// unless a test override is active.
/// </summary>
public static class TenantContext
{
    private static readonly AsyncLocal<Holder?> _testOverride = new();

    /// <summary>
    /// The current partner's id, or <c>null</c> ("unknown") when none is bound yet.
    /// Use <see cref="Require"/> to turn "unknown" into an exception instead.
    /// </summary>
    public static Guid? Current
    {
        get
        {
            var holder = _testOverride.Value;
            // An active override wins even when its tenant is null, so tests can simulate "not
            // signed in" while the app has a tenant.
            var tenant = holder is not null
                ? holder.Tenant
                : AppTenant();
            // An empty GUID from either source reads as unknown, so Current is never Guid.Empty.
            return tenant is { } g && g != Guid.Empty ? g : null;
        }
    }

    /// <summary>
    /// The app's tenant, read in a method of its own so Current compiles without loading WPF when
    /// a test override answers first.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static Guid? AppTenant() => (System.Windows.Application.Current as App)?.CurrentTenantId;

    /// <summary>Whether a partner is known yet — true iff <see cref="Current"/> is non-null.</summary>
    public static bool IsKnown => Current is not null;

    /// <summary>
    /// <see cref="Current"/> without the throw: an unknown tenant reads as
    /// <see cref="Guid.Empty"/>, which never matches a real id.
    /// </summary>
    public static Guid ReadFilter => Current ?? Guid.Empty;

    public static Guid Require()
    {
        // Throws NoCompanyException when no partner is known; callers that can proceed without one
        // should read ReadFilter instead.
        var v = Current ?? throw new NoCompanyException();
        return v;
    }

    /// <summary>Whether <see cref="Current"/> is the Prilebex company itself.</summary>
    public static bool IsPrilebexCompany => IsPrilebexTenant(Current);

    /// <summary>
    /// Whether <paramref name="tenantId"/> is Prilebex's — a null id is simply not the owner.
    /// </summary>
    public static bool IsPrilebexTenant(Guid? tenantId) =>
        tenantId is { } t && t == AppConstants.PrilebexTenantId;

    // ---- one-shot warning dedup -------------------------------------------
    // Keys already logged in this process, guarded by a lock on the set itself.
    private static readonly HashSet<string> _logged =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Logs <c>[Tenant] {what} skipped: not signed in to a company yet (will retry later).</c> at
    /// Warn level the first time this <paramref name="key"/> is seen this process, and stays
    /// silent on every repeat after that.
    /// </summary>
    public static void LogDeferredOnce(string key, string what)
    {
        lock (_logged)
        {
            // Add returns false for a key already seen, so only the first caller per key logs; the
            // write happens outside the lock.
            if (!_logged.Add(key)) return;
        }
        Helpers.Logger.Warn("[Tenant] " + what + " skipped: not signed in to a company yet (will retry later).");
    }

    /// <summary>
    /// Test-only scoped override: inside <c>using (TenantContext.UseForTests(tid))</c>,
    /// <see cref="Current"/> reads <paramref name="tenant"/> for the current async flow
    /// instead of <c>App.CurrentTenantId</c>. Disposing restores the previous override.
    /// </summary>
    internal static IDisposable UseForTests(Guid? tenant)
    {
        // Keeping the previous holder lets nested overrides unwind in order.
        var previous = _testOverride.Value;
        // AsyncLocal keeps the override to this async flow, so parallel tests do not see each
        // other's tenant.
        _testOverride.Value = new Holder { Tenant = tenant };
        return new Restore(previous);
    }

    private sealed class Holder { public Guid? Tenant; }
    private sealed class Restore : IDisposable
    {
        private readonly Holder? _previous;
        public Restore(Holder? previous) { _previous = previous; }
        /// <summary>
        /// Restores whatever was active before, which is null for the outermost scope.
        /// </summary>
        public void Dispose() => _testOverride.Value = _previous;
    }
}
