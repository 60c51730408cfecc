/*
 * Reminds the current user about due Planner tasks by checking the database once a minute. Start
 * starts the timer and runs one check straight away, and each later tick runs another. A check
 * filters the tasks, tries an email first and falls back to a tray balloon, then marks the task
 * and reminder date as shown so later checks skip that pair. Any exception during a check is
 * logged as a warning and is not rethrown. Dispose stops the timer and disposes the mail client.
 */
using System.Windows.Threading;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Modules.Planner.Models;
using Syderio.Services;
using WinForms = System.Windows.Forms;

namespace Syderio.Services;

public sealed class PlannerToastService : IDisposable
{
    private readonly SyderioDatabase _db;
    private readonly string _currentUser;
    private readonly string _userEmail;
    private readonly WinForms.NotifyIcon _tray;
    private readonly DispatcherTimer _timer;
    private readonly MailjetService _mail = new();

    public PlannerToastService(SyderioDatabase db, string currentUserName, string userEmail, WinForms.NotifyIcon tray)
    {
        _db = db;
        _currentUser = currentUserName;
        // A null address becomes empty, which Check treats as having no mailbox, so no email is
        // attempted.
        _userEmail = userEmail ?? "";
        _tray = tray;

        // DispatcherTimer raises Tick on the dispatcher of the thread that builds the service, so
        // Check and the balloon calls run on that thread.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _timer.Tick += (_, _) => Check();
    }

    public void Start()
    {
        _timer.Start();
        // Runs a check at once instead of waiting for the first one-minute tick.
        Check();
    }

    public void Stop() => _timer.Stop();

    /// <summary>
    /// As an async void handler, it yields back to the timer at the first await; exceptions from
    /// the awaited send come back inside the try and are logged.
    /// </summary>
    private async void Check()
    {
        try
        {
            var today = DateOnly.FromDateTime(DateTime.Today);
            foreach (var t in _db.GetAllPlannerTasks())
            {
                // A task passes only if it is New or Waiting, has a reminder requested, has a
                // reminder date on or before today, is assigned to this user (case-insensitive)
                // and has no shown mark for that date. For example, a date of yesterday passes and
                // a date of tomorrow is skipped.
                if (t.Status != PlannerStatus.New && t.Status != PlannerStatus.Waiting) continue;
                if (!t.ReminderRequested) continue;
                if (t.ReminderDate is not DateOnly rd || rd > today) continue;
                if (!string.Equals(t.AssignedTo, _currentUser, StringComparison.OrdinalIgnoreCase)) continue;
                if (_db.HasShownReminder(t.Id, rd)) continue;

                bool sent = false;
                if (!string.IsNullOrWhiteSpace(_userEmail))
                {
                    sent = await SendEmailAsync(t);
                }

                if (!sent)
                {
                    // Email unavailable (no mailbox address or delivery failed) — fall back to the
                    // balloon tip, but only outside quiet hours, so off-hours reminders never
                    // interrupt the user.
                    if (QuietHoursHelper.IsQuietHoursActive()) continue;

                    var when = t.Status == PlannerStatus.Waiting ? "due to resume" : "due";
                    // The first argument is the balloon timeout in milliseconds.
                    _tray.ShowBalloonTip(10_000, "Planner reminder",
                        $"\"{t.Title}\" is {when} on {t.StartBy:MMM d}.",
                        WinForms.ToolTipIcon.Info);
                }

                // Reached only after an email was accepted or a balloon was shown; a quiet-hours
                // skip leaves the pair unmarked, so a later check tries it again.
                _db.MarkReminderShown(t.Id, rd);
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("Planner reminder check failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Sends the reminder by email. Returns true only if Mailjet accepted it.
    /// </summary>
    private async Task<bool> SendEmailAsync(PlannerTask t)
    {
        // A task with no StartBy reads "soon" in both bodies.
        var dueStr = t.StartBy?.ToString("dddd, d MMM yyyy") ?? "soon";
        var projectStr = string.IsNullOrWhiteSpace(t.ProjectName) ? "(no project)" : t.ProjectName;

        bool waiting = t.Status == PlannerStatus.Waiting;
        string intro = waiting
            ? "A task you set to Waiting is now due to resume."
            : "A task is due soon.";
        string introHtml = waiting
            ? "A task you set to <b>Waiting</b> is now due to resume."
            : "A task is due soon.";
        string dueLabel = waiting ? "Resume" : "Due";

        // Surface up to two notes so the reminder shows what the task is about.
        var recentNotes = t.Notes.Take(2).ToList();
        // The subject uses the project name when there is one and a generic title otherwise.
        string subject = string.IsNullOrWhiteSpace(t.ProjectName) ? "Syderio: Planner reminder" : $"Syderio: {t.ProjectName}";

        // The singular heading is used only when there is exactly one note.
        string noteHeadText = recentNotes.Count == 1 ? "Latest note" : "Latest notes";

        string text =
            $"{projectStr}\n" +
            intro + "\n\n" +
            $"Task: {t.Title}\n" +
            (recentNotes.Count > 0
                ? $"{noteHeadText}:\n" + string.Join("\n", recentNotes.Select(n => $"  {n.Date}: {n.Text}")) + "\n"
                : "") +
            $"{dueLabel}: {dueStr}\n\n" +
            "Sent automatically by Syderio.";

        // User text goes through Escape, while introHtml and dueLabel are fixed strings with
        // intended markup, so they are inserted as they are.
        string html =
            $"<h3 style='margin:0 0 8px'>{Escape(projectStr)}</h3>" +
            $"<p style='margin:0 0 12px'>{introHtml}</p>" +
            "<table style='border-collapse:collapse;font-family:sans-serif;font-size:14px'>" +
            $"<tr><td style='padding:2px 12px 2px 0;color:#666;vertical-align:top'>Task</td><td>{Escape(t.Title)}</td></tr>" +
            (recentNotes.Count > 0
                ? $"<tr><td style='padding:2px 12px 2px 0;color:#666;vertical-align:top'>{noteHeadText}</td><td>" +
                  string.Join("<br/>", recentNotes.Select(n => $"<span style='color:#7C3AED;font-weight:bold'>{Escape(n.Date)}</span>&nbsp;{Escape(n.Text)}")) +
                  "</td></tr>"
                : "") +
            $"<tr><td style='padding:2px 12px 2px 0;color:#666'>{dueLabel}</td><td>{Escape(dueStr)}</td></tr>" +
            "</table>" +
            "<p style='color:#999;font-size:12px;margin-top:16px'>Sent automatically by Syderio.</p>";

        // A false here means "use the toast instead".
        var ok = await _mail.SendAsync(_userEmail, _currentUser, subject, htmlBody: html, textBody: text);
        if (!ok)
        {
            // LastError may be null, so a placeholder reason is logged instead.
            Logger.Warn($"Planner reminder email failed for task {t.Id} ({_mail.LastError ?? "no reason given"}); falling back to toast.");
        }
        return ok;
    }

    /// <summary>
    /// Null becomes empty text. The ampersand is replaced first so the entities added by the later
    /// replacements are not escaped again; for example, "&lt;" becomes "&amp;lt;", not
    /// "&amp;amp;lt;".
    /// </summary>
    private static string Escape(string s) =>
        (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    public void Dispose()
    {
        // The timer is stopped before the mail client is disposed, so no further tick starts a
        // send through a disposed client.
        Stop();
        _mail.Dispose();
    }
}
