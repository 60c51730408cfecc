using System.Text;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Services;

// One place builds the "Back up project emails" run. The PC's own Outlook
// is read and the mail is written to the linked project folders.
namespace Syderio.Modules.EmailArchive.Services;

public static class EmailArchiveRunService
{
    /// <summary>
    /// Success is true only for a clean pass; Result is null when the run threw before any folder
    /// was read.
    /// </summary>
    public sealed record Outcome(bool Success, string Message, ArchiveResult? Result = null);

    // This PC could have it run twice at once (the nightly timer and
    // somebody pressing the button). Outlook then ends up with two
    // sessions opening the same files, so a second run is turned away.
    internal static async Task<Outcome> RunExclusiveAsync(Func<Task<Outcome>> action)
    {
        // WaitAsync(0) never queues: a second caller gets the "already running" outcome at once
        // instead of waiting behind the first run.
        if (!await RunGate.WaitAsync(0))
            return new Outcome(false,
                "An email backup is already running on this PC. Let it finish, then try again.");
        // The gate is released in finally, so a run that throws still frees it for the next one.
        try { return await action(); }
        finally { RunGate.Release(); }
    }
    private static readonly SemaphoreSlim RunGate = new(1, 1);

    public static async Task<Outcome> RunAsync(SyderioDatabase db,
        IReadOnlyCollection<FolderMapping>? mappings = null, string? projectName = null)
    {
        // Say the PC cannot talk to Outlook: nothing gets marked as tried,
        // so the run can fire again once Outlook is open.
        if (!OutlookArchiver.IsOutlookRunning())
            return new Outcome(false,
                "Outlook isn't open on this PC. Open Outlook, then run the email backup again.");

        return await RunExclusiveAsync(async () =>
        {
            try
            {
                // With no mappings passed, every link in the database is tried, and that is the
                // only case that can move the cut-off below.
                var candidates = (mappings ?? db.GetAllFolderMappings()).ToList();
                var archived = await ArchivedProjectEmailLinks.LoadAsync(db, candidates);
                // Links whose Outlook path belongs to an archived project are dropped before
                // Outlook is opened, so they never count as processed.
                var toRun = candidates.Where(m => !archived.Contains(m.OutlookPath)).ToList();
                if (archived.Count > 0)
                    Logger.Info($"[EmailArchiveManual] {archived.Count} link(s) of archived projects left out.");

                // The Outlook work runs on a worker thread, and the archiver is disposed there
                // too, so its session ends before the result is used.
                var result = await Task.Run(() =>
                {
                    using var archiver = new OutlookArchiver(db);
                    archiver.Connect(attachRetries: 3, launchIfNotRunning: false);
                    return archiver.ArchiveMappings(toRun);
                });

                // The last-run time is written even for a run that then reports failure, so it
                // records an attempt, not a success.
                db.SetSetting("EmailArchiveLastRun", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                // Nothing on this PC's Outlook could be read at all, so
                // there is nothing to back up from here. Stop short: no
                // cut-off date and no completed date.
                if (result.FoldersProcessed == 0)
                {
                    Logger.Warn("[EmailArchiveManual] No working project email links were found on this PC. " +
                                "Open Settings > Email backup to set them up.");
                    return new Outcome(false,
                        "No working project email links were found on this PC. Open Settings > Email backup to set them up.",
                        result);
                }

                // Both counts are checked, since item errors can be listed without being added to
                // Errors.
                var clean = result.Errors == 0 && result.ErrorMessages.Count == 0;

                // Only a clean pass over every link on this PC moves the
                // cut-off and marks the backup as completed today. One
                // project asked for on its own does not.
                if (mappings == null && clean)
                {
                    // Round-trip "O" format in UTC is kept for the next cut-off; the completed
                    // date is local and day-only.
                    db.SetSetting("EmailArchiveLastSuccessfulRunUtc", DateTime.UtcNow.ToString("O"));
                    db.SetSetting("EmailArchiveCompletedDate", DateTime.Today.ToString("yyyy-MM-dd"));
                }

                var scope = string.IsNullOrWhiteSpace(projectName)
                    ? $"across {result.FoldersProcessed} linked project(s)"
                    : $"for {projectName}";
                var summary = BuildSummary(result, scope, clean);
                Logger.Info("[EmailArchiveManual] " + summary);
                if (result.ErrorMessages.Count > 0)
                    Logger.Warn($"[EmailArchiveManual] Item errors: " +
                                string.Join(" | ", result.ErrorMessages.Take(5)));
                return new Outcome(clean, summary, result);
            }
            catch (Exception ex)
            {
                // Any exception becomes a failed outcome without a result, so callers never have
                // to catch.
                Logger.Warn("[EmailArchiveManual] " + ex.Message);
                return new Outcome(false, "Email backup failed: " + ex.Message);
            }
        });
    }

    // Says, up front, that a blank count after the inbox is normal. Older
    // mail that has not changed since the last backup is not opened again
    // (see EmailBackupScanPlan): a run with nothing new says "not
    // checked", not "0 of 0 saved". The weekly full check, and the run
    // right after an update, read every email again all the same.
    internal static string BuildSummary(ArchiveResult result, string scope, bool clean)
    {
        var summary = new StringBuilder();
        summary.Append($"Email backup finished {scope}. ");
        summary.Append($"{result.Saved} new email(s) saved");
        if (result.SavedFromSentItems > 0)
            summary.Append($" ({result.SavedFromSentItems} of them your replies from Sent Items)");
        summary.Append($", {result.AlreadyOnDisk} already on disk");
        if (result.NotChecked > 0)
            summary.Append($", {result.NotChecked} older email(s) not opened again because they have not changed " +
                           "since the last backup");
        // Errors and the message list can disagree, so the larger of the two is reported; with 2
        // and 3 it says 3.
        summary.Append(clean ? "." : $", {Math.Max(result.Errors, result.ErrorMessages.Count)} error(s) that will retry.");
        if (result.FullChecks > 0)
            summary.Append(" Every email was checked in " +
                $"{result.FullChecks} folder(s) this time (the first run after an update, or the weekly full check).");
        return summary.ToString();
    }
}

// Reminders about unlinked projects come back two days after being
// dismissed, and can be turned off project by project.
public static class EmailBackupReminderPreferences
{
    public static readonly TimeSpan ReminderInterval = TimeSpan.FromDays(2);
    internal const string NextReminderUtcKey = "EmailBackup.Unlinked.NextReminderUtc";
    internal const string DisabledProjectsKey = "EmailBackup.Unlinked.DisabledProjects";

    public static bool IsDue(SyderioDatabase db, DateTime utcNow)
        => !DateTime.TryParse(db.GetSetting(NextReminderUtcKey),
               System.Globalization.CultureInfo.InvariantCulture,
               System.Globalization.DateTimeStyles.RoundtripKind,
               out var nextUtc)
           || utcNow >= nextUtc.ToUniversalTime();

    public static void Snooze(SyderioDatabase db, DateTime utcNow)
        => db.SetSetting(NextReminderUtcKey, utcNow.Add(ReminderInterval).ToString("O"));

    public static bool IsDisabled(SyderioDatabase db, string projectName)
        => LoadDisabledProjects(db).Contains(projectName);

    public static void SetDisabled(SyderioDatabase db, string projectName, bool disabled)
    {
        // Blank names are ignored rather than stored as an entry that would match nothing.
        if (string.IsNullOrWhiteSpace(projectName)) return;
        var disabledProjects = LoadDisabledProjects(db);
        if (disabled) disabledProjects.Add(projectName.Trim());
        else disabledProjects.Remove(projectName.Trim());
        // The list is saved sorted, case-insensitively, so the same set always gives the same
        // text.
        db.SetSetting(DisabledProjectsKey,
            System.Text.Json.JsonSerializer.Serialize(disabledProjects.OrderBy(x => x,
                StringComparer.OrdinalIgnoreCase)));
    }

    private static HashSet<string> LoadDisabledProjects(SyderioDatabase db)
    {
        try
        {
            var raw = db.GetSetting(DisabledProjectsKey);
            var names = string.IsNullOrWhiteSpace(raw)
                ? null
                : System.Text.Json.JsonSerializer.Deserialize<List<string>>(raw);
            // Names compare ignoring case, so "Alpha" and "alpha" are one project.
            return new HashSet<string>(names ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        }
        catch { return new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
    }
}
