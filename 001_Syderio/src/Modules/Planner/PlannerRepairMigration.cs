using System.IO;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Modules.Planner.Services;

namespace Syderio.Modules.Planner;

/// <summary>
/// One-time local rebuild of the planner's Supabase task list from the shared
/// Planner/*.jsonl files.
///
/// The data folder is a synchronised shared-drive folder, so the repair marker
/// in Global/ and the repaired planner.jsonl can arrive on this machine a moment
/// after Syderio starts. The gate defers instead of failing in that window. Once
/// the repair source is present and non-empty, the full refold runs once and the
/// settings flag is recorded.
/// </summary>
public static class PlannerRepairMigration
{
    /// <summary>Settings key recording that the repair has already been applied on this machine.</summary>
    public const string FlagSetting = "PlannerRepairRefold20260904";

    /// <summary>Global/ marker file name signalling that the repair is available.</summary>
    public const string MarkerFileName = "planner-repair-2026-09-04.txt";

    /// <summary>Subfolder under a partition folder holding the repaired planner.jsonl.</summary>
    public const string RepairSourceFolder = "_system";

    /// <summary>Full path of the repair marker file under the data folder's Global/.</summary>
    public static string MarkerPath(string dataFolder)
        => Path.Combine(dataFolder, "Global", MarkerFileName);

    /// <summary>Full path of the shared repaired planner.jsonl under the data folder's Personel/_system/.</summary>
    public static string RepairSourcePath(string dataFolder)
        => Path.Combine(dataFolder, "Personel", RepairSourceFolder, "planner.jsonl");

    /// <summary>The repair's current state on this machine.</summary>
    public enum Gate
    {
        /// <summary>The repair flag was already set for this machine.</summary>
        AlreadyDone,
        /// <summary>The shared marker has not reached this computer yet.</summary>
        MarkerMissing,
        /// <summary>The repaired planner file is not visible to this computer.</summary>
        RepairSourceMissing,
        /// <summary>The repaired planner file is visible but not yet locally available.</summary>
        RepairSourceNotDownloaded,
        /// <summary>The repaired planner file exists but contains no source data yet.</summary>
        RepairSourceEmpty,
        /// <summary>The marker exists, the file exists, and the file is non-empty.</summary>
        Ready,
    }

    /// <summary>
    /// Whether the repair should run now. Pure file-state checks only. Any
    /// IO failure while checking reads as RepairSourceMissing (i.e. "not ready
    /// yet"), so a transient shared-drive blip on this pass does not prevent a
    /// later pass from succeeding.
    /// </summary>
    public static Gate Evaluate(bool flagAlreadySet, string markerPath, string repairSourcePath)
    {
        // The flag is checked before touching the file system, so a machine that has already
        // repaired never waits on the shared drive again.
        if (flagAlreadySet) return Gate.AlreadyDone;
        try
        {
            // The marker is checked before the source file, so a repaired file that arrives on its
            // own does not start the refold.
            if (!File.Exists(markerPath)) return Gate.MarkerMissing;
            if (!File.Exists(repairSourcePath))
            {
                // Placeholder files with these suffixes beside a missing source mean the file is
                // known to the sync client but not yet stored locally.
                bool hasCloudOnlyRsl = File.Exists(repairSourcePath + ".rsls")
                                    || File.Exists(repairSourcePath + ".rsl");
                return hasCloudOnlyRsl
                    ? Gate.RepairSourceNotDownloaded
                    : Gate.RepairSourceMissing;
            }
            // A zero-length file counts as not ready, so a file still being written is not
            // refolded into an empty list.
            return new FileInfo(repairSourcePath).Length <= 0
                ? Gate.RepairSourceEmpty
                : Gate.Ready;
        }
        catch (Exception ex)
        {
            Logger.Info($"[PlannerSync] planner repair gate could not be checked: {ex.Message}");
            // Any failure maps to a "not ready" state, which TryRun treats as deferral, leaving
            // the flag unset for the next launch.
            return Gate.RepairSourceMissing;
        }
    }

    /// <summary>Human-readable reason for a gate state, for log lines.</summary>
    public static string Describe(Gate gate) => gate switch
    {
        Gate.AlreadyDone => "it has already run on this computer",
        Gate.MarkerMissing => "the repair has not reached this computer yet",
        Gate.RepairSourceMissing => "the repaired task list is not on this computer yet",
        Gate.RepairSourceNotDownloaded => "the repaired task list is still downloading",
        Gate.RepairSourceEmpty => "the repaired task list is still empty",
        Gate.Ready => "everything it needs is available",
        _ => "the state of the repair could not be determined",
    };

    /// <summary>
    /// Run the repair if it has not already run here and its shared source files
    /// have arrived. Returns true only when the repair actually ran AND its
    /// completion flag was recorded. A deferred or withheld pass returns false
    /// leaving the flag unset, so the next launch tries again. A flag-read failure
    /// returns false without starting the potentially destructive refold.
    /// </summary>
    public static bool TryRun(SyderioDatabase db, PlannerSync sync, string dataFolder)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(sync);

        bool flagAlreadySet;
        try
        {
            // Only the exact string "true" counts as done; a missing or other value lets the
            // repair run.
            flagAlreadySet = db.GetSetting(FlagSetting) == "true";
        }
        catch (Exception ex)
        {
            Logger.Warn($"{FlagSetting} could not be read (non-fatal): {ex.Message}");
            // If the flag cannot be read, the run stops here, so the refold never risks running a
            // second time on a machine that already did it.
            return false;
        }

        var gate = Evaluate(flagAlreadySet, MarkerPath(dataFolder), RepairSourcePath(dataFolder));
        if (gate != Gate.Ready)
        {
            // AlreadyDone is not logged, keeping a repaired machine's log quiet on every start.
            if (gate != Gate.AlreadyDone)
                Logger.Info($"[PlannerSync] {FlagSetting} not run: {Describe(gate)}.");
            return false;
        }

        // The flag is written only after a successful refold, so a refused or failed refold is
        // retried on the next launch.
        if (!sync.TryFullRefoldFromVerifiedSources())
        {
            Logger.Info("[PlannerSync] " + FlagSetting + " withheld this time; it will be tried again on the next launch.");
            return false;
        }

        // If saving fails, the refold has already run but the flag stays unset, so it will run
        // once more on the next launch.
        try { db.SetSetting(FlagSetting, "true"); }
        catch (Exception ex) { Logger.Warn($"{FlagSetting} could not be saved: {ex.Message}"); return false; }

        Logger.Info($"[PlannerSync] {FlagSetting} complete - recovered task list rebuilt from every verified shared Planner file.");
        return true;
    }
}
