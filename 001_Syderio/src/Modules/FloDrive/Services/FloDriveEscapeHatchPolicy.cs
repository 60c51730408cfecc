using System;

namespace Syderio.Modules.FloDrive.Services;

/// <summary>
/// Decision logic for the auto-popup escape hatch, based on captured timestamps.
/// </summary>
internal static class FloDriveEscapeHatchPolicy
{
    /// <summary>Backing absent for at least this long counts as confirmed absent.</summary>
    public static readonly TimeSpan BackingAbsentThreshold = TimeSpan.FromMinutes(2);

    /// <summary>Unhealthy for at least this long counts as recovery taking too long.</summary>
    public static readonly TimeSpan RecoveryTimeout = TimeSpan.FromMinutes(10);

    /// <summary>Minimum gap between auto-offers (re-arm).</summary>
    public static readonly TimeSpan ReArmInterval = TimeSpan.FromMinutes(10);

    /// <summary>
    /// A null timestamp never counts as absent; exactly two minutes already qualifies.
    /// </summary>
    public static bool IsBackingConfirmedAbsent(DateTimeOffset now, DateTimeOffset? backingAbsentSinceUtc)
        => backingAbsentSinceUtc is { } since && now - since >= BackingAbsentThreshold;

    public static bool IsRecoveryTakingTooLong(DateTimeOffset now, DateTimeOffset? firstUnhealthyUtc)
        => firstUnhealthyUtc is { } since && now - since >= RecoveryTimeout;

    public static bool ShouldOfferEscapeHatch(
        DateTimeOffset now,
        DateTimeOffset? firstUnhealthyUtc,
        DateTimeOffset? backingAbsentSinceUtc,
        DateTimeOffset? lastShownUtc)
    {
        // Either signal triggers the offer. For example, unhealthy for 10 minutes with backing
        // present is enough.
        var signal = IsBackingConfirmedAbsent(now, backingAbsentSinceUtc)
                     || IsRecoveryTakingTooLong(now, firstUnhealthyUtc);
        if (!signal)
        {
            return false;
        }

        // Re-arm: an unknown last-shown time always passes.
        return lastShownUtc is not { } shown || now - shown >= ReArmInterval;
    }

    /// <summary>
    /// True only in VHD mode when the VHD file is missing while the backing root still exists.
    /// </summary>
    public static bool BackingLooksConfirmedAbsent(bool isVhdMode, bool vhdFileExists, bool backingRootExists)
        => isVhdMode && !vhdFileExists && backingRootExists;
}
