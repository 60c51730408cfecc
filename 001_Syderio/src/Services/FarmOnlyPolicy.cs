using System;

namespace Syderio.Services;

/// <summary>
/// Decides the farm-only mode: a diary for one farm that signs in on its own, apart from the
/// company programme. It decides the mode, which login is remembered on the device, and what the
/// start-up screen shows while it waits on the cloud, with no interface or call of its own.
/// A login opens with no question when the cloud confirmed farm access, or, with the cloud
/// unable to answer, when it is the login this computer remembers.
/// Pure, so it is easy to test.
/// </summary>
public static class FarmOnlyPolicy
{
    /// <summary>Settings key, inside the device's own file, holding the one login that gets the farm-only mode.</summary>
    public const string RememberedUserIdSetting = "FarmOnly.UserId";

    /// <summary>How many times the start-up screen re-reads a farm-only setting the cloud could not read.</summary>
    public const int CloudReadAttempts = 3;

    /// <summary>How long the start-up screen waits for the cloud to connect.</summary>
    public static readonly TimeSpan CloudReadTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// True when the row meant a cloud account with a farm link and no company link, which is
    /// the whole point of farm-only.
    /// </summary>
    public static bool IsFarmOnly(bool hasFarmMembership, Guid? currentTenantId) =>
        hasFarmMembership && currentTenantId is null;

    /// <summary>
    /// Turns what the cloud read managed to work out into one answer. A company login when the
    /// read found a company, which always wins; Unknown when either read failed; farm access when
    /// the login is farm-only; otherwise no access.
    /// </summary>
    public static FarmOnlyDecision Decide(bool membershipRead, bool hasFarmMembership, bool tenantRead, Guid? currentTenantId)
    {
        // A confirmed tenant is checked first, so a company login wins even when the membership
        // read failed.
        if (tenantRead && currentTenantId.HasValue)
            return FarmOnlyDecision.Company;
        // Either read failing gives Unknown; NoAccess is returned only when both reads succeeded.
        if (!tenantRead || !membershipRead)
            return FarmOnlyDecision.Unknown;
        // Here the tenant read succeeded with no tenant, so the result turns on farm membership
        // alone.
        return IsFarmOnly(hasFarmMembership, currentTenantId)
            ? FarmOnlyDecision.FarmOnly
            : FarmOnlyDecision.NoAccess;
    }

    /// <summary>
    /// The mode to go into: farm-only when the cloud confirmed farm access, not farm-only when it
    /// confirmed a company or no access, and otherwise farm-only only for this device's remembered login.
    /// </summary>
    public static bool Resolve(FarmOnlyDecision decision, string? rememberedUserId, string? currentUserId) =>
        decision switch
        {
            FarmOnlyDecision.FarmOnly => true,
            FarmOnlyDecision.Company => false,
            FarmOnlyDecision.NoAccess => false,
            _ => IsRememberedFor(rememberedUserId, currentUserId)
        };

    /// <summary>True when two login ids are the same login; different letter case is not a different login.</summary>
    public static bool IsRememberedFor(string? rememberedUserId, string? currentUserId)
    {
        // A blank id on either side never matches, so a cleared setting ("" after a company login)
        // remembers nobody.
        if (string.IsNullOrWhiteSpace(rememberedUserId) || string.IsNullOrWhiteSpace(currentUserId))
            return false;
        // Two GUIDs compare by value, so "{A...}" and "a..." match; if either is not a GUID, the
        // trimmed strings are compared ignoring case.
        return Guid.TryParse(rememberedUserId, out var remembered) && Guid.TryParse(currentUserId, out var current)
            ? remembered == current
            : string.Equals(rememberedUserId.Trim(), currentUserId.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The value to keep in the device's own file: the login id when this session is farm-only,
    /// empty when the cloud confirmed a company login, and otherwise the value already there.
    /// </summary>
    public static string? RememberAfter(FarmOnlyDecision decision, bool farmOnly, string? currentUserId, string? rememberedUserId) =>
        farmOnly && !string.IsNullOrWhiteSpace(currentUserId)
            ? currentUserId.Trim()
            : decision == FarmOnlyDecision.Company
                ? ""
                : rememberedUserId;

    /// <summary>
    /// Whether the start-up screen checks a sign-in before it shows the company programme screen:
    /// true when a farm-only login is remembered, or when the company programme is not set up on
    /// this computer.
    /// </summary>
    public static bool ShouldCheckBeforeCompanyStartUp(string? rememberedUserId, bool companySetupOnThisComputer) =>
        !string.IsNullOrWhiteSpace(rememberedUserId) || !companySetupOnThisComputer;

    /// <summary>
    /// What the start-up screen shows next. A remembered farm-only login opens at once; a login
    /// whose mode has not been answered yet asks whether to try again or exit; an answered one
    /// opens farm-only or continues the company start-up.
    /// </summary>
    public static FarmOnlyStartStep NextStartStep(bool remembered, bool answered, bool farmOnly)
    {
        // A remembered login opens at once even when the cloud has not answered, which is how an
        // offline farm-only device still starts.
        if (remembered) return FarmOnlyStartStep.OpenFarmOnly;
        // An unanswered mode never falls through to the company start-up; the user has to choose
        // to retry or exit.
        if (!answered) return FarmOnlyStartStep.AskTryAgainOrExit;
        return farmOnly ? FarmOnlyStartStep.OpenFarmOnly : FarmOnlyStartStep.ContinueCompanyStartUp;
    }

    /// <summary>
    /// The screen to show while the start-up screen waits for the cloud: Connecting while a
    /// connection attempt runs, Offline when there is a signed-in or stored session to open with,
    /// and otherwise the sign-in screen.
    /// </summary>
    public static FarmOnlyConnectState WaitingState(bool connecting, bool signedIn, bool storedSession) =>
        connecting ? FarmOnlyConnectState.Connecting :
        signedIn || storedSession ? FarmOnlyConnectState.Offline :
        FarmOnlyConnectState.NeedsSignIn;

    /// <summary>The words above the app icon on that screen, one sentence per reason.</summary>
    public static string WaitingMessage(FarmOnlyConnectState state) => state switch
    {
        FarmOnlyConnectState.NeedsSignIn => "Sign in to open the farm diary. Use the same phone number and password as on your phone.",
        FarmOnlyConnectState.NoFarmAccess => "This login has no farm access at the moment. Ask the farm owner to add you again, or sign out and sign in with another login.",
        FarmOnlyConnectState.Connecting => "Connecting to the farm diary. This can take a moment on a slow connection.",
        _ => "Syderio cannot reach the farm diary yet. It keeps trying every minute, and FarmGent opens by itself as soon as the internet is back."
    };

    /// <summary>
    /// Reads the answer to the cloud's tenant lookup. A UUID, optionally quoted, is a tenant; an
    /// explicit <c>null</c> means the read worked and there is no tenant. Anything else, an empty
    /// body included, counts as not read.
    /// </summary>
    public static bool TryReadTenantAnswer(string? body, out Guid? tenantId)
    {
        // tenantId stays null on every path that is not a parsed GUID, including the explicit null
        // answer.
        tenantId = null;
        // Trims space, then quotes, then space again, so a quoted JSON string like " \"abc\" " is
        // read by its inner text.
        var text = (body ?? "").Trim().Trim('"').Trim();
        if (Guid.TryParse(text, out var id)) { tenantId = id; return true; }
        // Only the literal null, in any case, counts as a successful read with no tenant; an empty
        // body returns false.
        return text.Equals("null", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>What the cloud read told us about this login, for <see cref="FarmOnlyPolicy.Decide"/>.</summary>
public enum FarmOnlyDecision
{
    /// <summary>The cloud could not answer.</summary>
    Unknown,
    /// <summary>Farm access with no company, confirmed by the cloud.</summary>
    FarmOnly,
    /// <summary>A company link was confirmed, so this is a company login.</summary>
    Company,
    /// <summary>The cloud confirmed there is neither farm access nor a company link.</summary>
    NoAccess
}

/// <summary>What the start-up screen shows next, for <see cref="FarmOnlyPolicy.NextStartStep"/>.</summary>
public enum FarmOnlyStartStep
{
    /// <summary>Open the diary now, with no question.</summary>
    OpenFarmOnly,
    /// <summary>Ask whether to try again or exit, because the login's mode is not known yet.</summary>
    AskTryAgainOrExit,
    /// <summary>Continue with the company programme start-up.</summary>
    ContinueCompanyStartUp
}

/// <summary>What the start-up screen shows while it waits on the cloud, for <see cref="FarmOnlyPolicy.WaitingState"/> and <see cref="FarmOnlyPolicy.WaitingMessage"/>.</summary>
public enum FarmOnlyConnectState
{
    /// <summary>Connected: the farm login and its membership are in hand.</summary>
    Ready,
    /// <summary>There is no stored or signed-in session, so the user has to sign in.</summary>
    NeedsSignIn,
    /// <summary>The login has no farm access.</summary>
    NoFarmAccess,
    /// <summary>A connection to the cloud is being made.</summary>
    Connecting,
    /// <summary>The cloud cannot be reached yet; the diary opens as soon as it connects.</summary>
    Offline,
    /// <summary>The login belongs to a company, so the full programme starts instead.</summary>
    CompanyLogin,
    /// <summary>Another connect is running, or the app is not farm-only or is closing; the screen ignores it.</summary>
    Busy
}
