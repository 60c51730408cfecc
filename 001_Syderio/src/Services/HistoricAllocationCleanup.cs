using System;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Modules.TimeTracker.Views;

namespace Syderio.Services;

/// <summary>
/// The one-off pass over the days stored before today: once the project-folder index is built,
/// each day's captures of a file still without a project go to the project that file's path
/// resolves to that day (the same-file, same-day rule the timeline applies to the day it loads).
/// It runs until it has gone through every day once, then its setting marks it done.
/// </summary>
internal static class HistoricAllocationCleanup
{
    internal const string DoneSettingKey = "HistoricAllocationCleanup_Done";

    internal static void RunIfPending(SyderioDatabase db) =>
        RunIfPending(db, MainWindow.ResolvePathProject, DateTime.Today);

    internal static int RunIfPending(SyderioDatabase db, Func<string, string?> resolvePathProject, DateTime today)
    {
        if (string.Equals(db.GetSetting(DoneSettingKey), "true", StringComparison.OrdinalIgnoreCase)) return 0;
        // Without the folder index nothing resolves, and the pass would be marked done for nothing.
        if (!ProjectResolver.ProjectFoldersLoaded) return 0;
        int applied = 0;
        string todayText = today.ToString("yyyy-MM-dd");
        foreach (string date in db.GetAllDatesWithActivities())
        {
            if (string.CompareOrdinal(date, todayText) >= 0) continue;
            var plan = SameFileAllocationPolicy.Plan(db.GetActivitiesForDate(date), resolvePathProject);
            if (plan.Count > 0) applied += db.ApplySameFileAllocations(plan);
        }
        db.SetSetting(DoneSettingKey, "true");
        Logger.Info($"[Alloc] historic same-file pass placed {applied} earlier capture(s).");
        return applied;
    }
}
