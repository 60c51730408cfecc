using Syderio.Helpers;
using Syderio.Services;

namespace Syderio.Modules.AiAssistant.Services.Notices;

/// <summary>
/// Surfaces any working days in the last 20 where the signed-in user has no
/// logged time. The notice points the user to the Time tab's ⚠ Missing days
/// calendar popup to fill them in.
/// </summary>
public sealed class MissingDaysCheck : IFloCheck
{
    public string Key => FloNoticeKeys.MissingDays;
    public string Label => "Missing days";
    public string Description => "Tell me if I have working days with no logged time in the last 20 days.";

    // Fetch/auth failure is represented by a false result + reason; an empty
    // list is a successful empty result.
    private readonly Func<(bool Succeeded, List<DateTime>? Days, string? Error)> _readMissingDays;
    private readonly Func<string> _userName;

    public MissingDaysCheck(TimesheetSync sync)
    {
        ArgumentNullException.ThrowIfNull(sync);
        // 20 is the look-back in days; a false result carries the source's error text into the
        // failure message.
        _readMissingDays = () =>
        {
            var succeeded = sync.TryGetMissingDaysForCurrentUser(20, out var days, out var error);
            return (succeeded, days, error);
        };
        _userName = () => sync.UserName;
    }

    internal MissingDaysCheck(
        Func<List<DateTime>?> readMissingDays,
        Func<string>? userName = null)
    {
        ArgumentNullException.ThrowIfNull(readMissingDays);
        // Test path: a null list stands for a failed read, while an empty list means no missing
        // days.
        _readMissingDays = () =>
        {
            var days = readMissingDays();
            return days is null
                ? (false, null, "The timesheet source returned no result.")
                : (true, days, null);
        };
        _userName = userName ?? (() => "Test user");
    }

    public Task<FloCheckOutcome> CheckAsync()
    {
        try
        {
            // When capture is disabled by the owner the check reports Clear, not Failed, so no
            // notice and no error appear.
            if (App.Current is App { EffectiveCapture.CaptureDisabledByOwner: true })
                return Task.FromResult(FloCheckOutcome.Clear());
            if (string.IsNullOrWhiteSpace(_userName()))
                return Task.FromResult(FloCheckOutcome.Failed(
                    "The signed-in person is not known, so their timesheet days were not checked."));
            var read = _readMissingDays();
            // A null list is treated as failure even if Succeeded is true.
            if (!read.Succeeded || read.Days is null)
                return Task.FromResult(FloCheckOutcome.Failed(
                    "The timesheet source failed, so missing days were not checked"
                    + (string.IsNullOrWhiteSpace(read.Error) ? "." : $" ({read.Error}).")));
            var missing = read.Days;
            if (missing.Count == 0) return Task.FromResult(FloCheckOutcome.Clear());

            // Build a readable list, oldest first.
            var preview = string.Join(", ", missing
                .OrderBy(d => d)
                .Select(d => d.ToString("ddd d MMM")));

            // The person's own timesheet notices are attributed to the Admin project.
            var title = $"Missing days — {missing.Count} day{(missing.Count == 1 ? "" : "s")} unlogged";
            var project = FloNoticeKeys.AdminProject;
            // Example: three days give "3 working days", one day gives "1 working day".
            var note = $"You have {missing.Count} working day{(missing.Count == 1 ? "" : "s")} in the last 20 with no logged time:\n• {preview}\n\nOpen the Time tab and click ⚠ Missing days to fill them in.";

            return Task.FromResult(FloCheckOutcome.Found(new FloCheckResult(title, project, note)));
        }
        catch (Exception ex)
        {
            Logger.Warn($"[FloNotices] MissingDaysCheck failed: {ex.Message}");
            return Task.FromResult(FloCheckOutcome.Failed(
                $"The timesheet source failed while checking missing days ({ex.Message})."));
        }
    }
}
