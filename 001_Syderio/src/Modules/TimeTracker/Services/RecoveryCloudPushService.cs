using System;
using System.Collections.Generic;
using Syderio.Models;

namespace Syderio.Modules.TimeTracker.Services
{
    /// <summary>
    /// One row of a merged recovery day, as pushed to the cloud.
    /// </summary>
    public sealed record RecoveryCloudRow(
        string Date, string Start, string End, string ProjectId,
        string Lane = "main", string Machine = null, string Source = null)
    {
        /// <summary>True when the row's Source is "phone" (case-insensitive,
        /// trimmed).</summary>
        public bool IsPhone =>
            string.Equals((Source ?? "").Trim(), "phone",
                          StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// What the cloud push wrote, or how it failed. <see cref="Transient"/>
    /// marks a failure that may be retried.
    /// </summary>
    public sealed record RecoveryCloudPushResult(
        int Pushed, int Rejected, bool Transient,
        IReadOnlyList<TimeBlock> RejectedBlocks = null);
}
