/*
 * Inputs that RunOnce gathers for one QDriveLockDecision.Evaluate call, built in this order there.
 */
using System;
using Syderio.Modules.FloSync.QDriveLock;

namespace Syderio.Modules.FloDrive.Services.QDriveLock
{
    public sealed record QDriveLockFacts(
        bool Enrolled,
        QDriveLease Lease,
        bool HasServerShare,
        DateTime? CodeAllowanceUntilUtc,
        DateTime? HighWaterUtc,
        DateTime NowUtc,
        bool SyderioInteractive);
}
