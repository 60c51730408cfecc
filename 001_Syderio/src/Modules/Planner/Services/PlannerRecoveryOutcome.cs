using Syderio.Models;
using Syderio.Modules.Planner.Models;
using Syderio.Services;
using Microsoft.Data.Sqlite;

namespace Syderio.Modules.Planner.Services
{
    /// <summary>
    /// Only Completed ends recovery for good. DeferredSourceIncomplete lets it run again later.
    /// </summary>
    public enum PlannerRecoveryOutcome
    {
        /// <summary>The recovery is finished: recorded, or shown to contain nothing. Never asked again.</summary>
        Completed,

        /// <summary>The source is readable but unfinished — a file still syncing, or one the library could not
        /// open yet. The attempt may come round again.</summary>
        DeferredSourceIncomplete,

        /// <summary>No cloud database folder is configured (or it has vanished).</summary>
        SkippedNoCloud
    }
}
