using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Syderio.Helpers;

namespace Syderio.Services;

/// <summary>
/// Watches what Syderio can see when it reads ChatGPT and Claude.
///
/// - ChatGPT gets its project from two sources: the chat window on screen
///   and the recorded chats on disk.
/// - Claude is counted as either identified or not.
///
/// A capture that names no project ends up as unattributed time. That looks,
/// very reasonably, like a day off. This counts how often each source saw
/// something, per local day, and warns exactly once the day it has left a
/// run of captures blind. It is an observation of the capture, not a guess
/// at the answer: a busy day where every chat was recognised never warns.
/// </summary>
public static class AiCaptureHealth
{
    /// <summary>
    /// How many captures must have been seen today before a source that
    /// resolved nothing is reported. It stops a slow day - a few chats over
    /// several hours - from being misread as a broken installation.
    /// </summary>
    internal const int MinimumCaptures = 60;

    /// <summary>
    /// Raised at most once per warning code per local day, on the capture
    /// thread, after the warning has been logged.
    /// </summary>
    public static event Action<Warning>? WarningRaised;

    public sealed record Warning(string App, string Code, string Title, string Text);

    public sealed record DaySnapshot(
        string Date,
        int ChatGptWithTitle,           // captures where ChatGPT was recognised at all
        int ChatGptProjectFromScreen,   // ...the chat window named the project
        int ChatGptProjectFromFiles,    // ...a recorded chat on disk named it
        int ChatGptProjectFromAny,      // ...either one did
        int ChatGptNoTitle,             // captures where ChatGPT was in front but its title could not be read
        int ClaudeIdentified,           // captures where Claude was recognised at all
        int ClaudeNotIdentified,        // ...but which project or chat was unknown
        IReadOnlyList<string> Notes);   // warnings and notes raised so far today, in ordinal order

    static readonly object Gate = new object();

    static string _date = "";
    static int _gptTitled;
    static int _gptScreen;
    static int _gptFiles;
    static int _gptAny;
    static int _gptNoTitle;
    static int _claudeYes;
    static int _claudeNo;
    static readonly HashSet<string> RaisedToday = new(StringComparer.Ordinal);
    static readonly HashSet<string> LoggedToday = new(StringComparer.Ordinal);

    /// <summary>
    /// A capture where ChatGPT was recognised, with whether the window and
    /// the recorded chats on disk each named the project.
    /// </summary>
    public static void RecordChatGpt(bool fromScreen, bool fromFiles, DateTime localNow)
    {
        Warning? w; string? note;
        lock (Gate)
        {
            RollDay(localNow);
            _gptTitled++;
            if (fromScreen) _gptScreen++;
            if (fromFiles) _gptFiles++;
            if (fromScreen || fromFiles) _gptAny++;
            // Judge and QuietSourceNote run inside the lock, so the counts they read and the
            // once-a-day sets they update stay consistent across capture threads.
            w = Judge();
            note = QuietSourceNote();
        }
        // Publish runs outside the lock, so logging, event handlers and the dispatcher call never
        // hold Gate or run while another capture waits on it.
        Publish(w, note);
    }

    /// <summary>
    /// ChatGPT was the foreground window but its title could not be read,
    /// so no chat was read at all.
    /// </summary>
    public static void RecordChatGptNoTitle(DateTime localNow)
    {
        Warning? w;
        lock (Gate) { RollDay(localNow); _gptNoTitle++; w = Judge(); }
        Publish(w, null);
    }

    public static void RecordClaude(bool identified, DateTime localNow)
    {
        Warning? w;
        lock (Gate)
        {
            RollDay(localNow);
            if (identified) _claudeYes++; else _claudeNo++;
            w = Judge();
        }
        Publish(w, null);
    }

    public static DaySnapshot Snapshot()
    {
        // Notes merges both once-a-day sets and sorts them ordinally, so snapshots list codes in a
        // stable order whatever order they fired in.
        lock (Gate)
            return new DaySnapshot(_date, _gptTitled, _gptScreen, _gptFiles, _gptAny,
                _gptNoTitle, _claudeYes, _claudeNo,
                LoggedToday.Concat(RaisedToday).OrderBy(x => x, StringComparer.Ordinal).ToList());
    }

    internal static void ResetForTests()
    {
        lock (Gate)
        {
            _date = ""; _gptTitled = _gptScreen = _gptFiles = _gptAny =
            _gptNoTitle = _claudeYes = _claudeNo = 0;
            RaisedToday.Clear(); LoggedToday.Clear();
        }
    }

    static void RollDay(DateTime localNow)
    {
        // The day key is the caller's local date as text, so comparing it to _date rolls the
        // counters over at local midnight. For example, 2024-03-01 23:59 and 2024-03-02 00:00 give
        // different keys.
        var d = localNow.ToString("yyyy-MM-dd");
        // An empty _date never equals a formatted date, so the first capture after startup or
        // ResetForTests always begins a fresh day.
        if (d == _date) return;
        _date = d;
        _gptTitled = _gptScreen = _gptFiles = _gptAny = 0;
        _gptNoTitle = _claudeYes = _claudeNo = 0;
        RaisedToday.Clear(); LoggedToday.Clear();
    }

    // A source that has answered nothing all day is either broken or this is
    // simply not the kind of day it should have been reading. That is what
    // MinimumCaptures is for.
    static Warning? Judge()
    {
        // RaisedToday.Add is evaluated last, so a warning code is only marked as raised once its
        // counts actually qualify, and a false Add stops it from firing twice in a day.
        if (_gptTitled >= MinimumCaptures && _gptAny == 0
            && RaisedToday.Add("chatgpt-no-project"))
            return new Warning("ChatGPT", "chatgpt-no-project",
                "Syderio cannot see your ChatGPT projects",
                "Syderio sees the names of your ChatGPT chats today, but not which "
                + "ChatGPT project or folder they belong to. Your ChatGPT time may "
                + "stay red until this is fixed. Please tell the person who looks "
                + "after Syderio.");

        // This warning only fires on days when no title was ever read. A single titled capture
        // suppresses it for the rest of the day.
        if (_gptNoTitle >= MinimumCaptures && _gptTitled == 0
            && RaisedToday.Add("chatgpt-no-title"))
            return new Warning("ChatGPT", "chatgpt-no-title",
                "Syderio cannot read the ChatGPT window",
                "Syderio could not read which chat is open in ChatGPT today. "
                + "Your ChatGPT time may stay red until this is fixed. "
                + "Please tell the person who looks after Syderio.");

        // One identified Claude capture keeps this warning from firing that day, however many
        // unidentified captures follow.
        if (_claudeNo >= MinimumCaptures && _claudeYes == 0
            && RaisedToday.Add("claude-no-chat"))
            return new Warning("Claude", "claude-no-chat",
                "Syderio cannot read the Claude window",
                "Syderio could not read which Claude project or chat is open today. "
                + "Your Claude time may stay red until this is fixed. "
                + "Please tell the person who looks after Syderio.");

        return null;
    }

    /// <summary>
    /// One of ChatGPT's two project sources has been silent all day while the
    /// other is answering. That is not a failure - Syderio is still using the
    /// other one - but it is worth one log line, once a day, so that it can be
    /// noticed early. It is too slight a thing to warn the user about.
    /// </summary>
    static string? QuietSourceNote()
    {
        // The source notes only apply when ChatGPT is being read and at least one source has named
        // a project. When both are silent, Judge raises the stronger chatgpt-no-project warning
        // instead.
        if (_gptTitled < MinimumCaptures || _gptAny == 0) return null;

        // Files are checked before the screen, so one call returns at most one note. If both could
        // somehow qualify, the screen note follows on the next capture.
        if (_gptFiles == 0 && LoggedToday.Add("chatgpt-files-silent"))
            return "chatgpt-files-silent";
        if (_gptScreen == 0 && LoggedToday.Add("chatgpt-screen-silent"))
            return "chatgpt-screen-silent";
        return null;
    }

    static void Publish(Warning? warning, string? note)
    {
        if (note is not null)
        {
            try
            {
                Logger.Warn($"[AiCaptureHealth] {note}: one ChatGPT project source gave "
                    + "nothing today; the other still answers. "
                    + "Check it before the next ChatGPT update.");
            }
            catch { }
        }

        if (warning is null) return;

        // Each step sits in its own try, so a failing logger or event handler cannot stop the tray
        // balloon, and none of them can throw back into the capture path.
        try { Logger.Warn($"[AiCaptureHealth] {warning.Code}: {warning.Text}"); } catch { }

        try { WarningRaised?.Invoke(warning); } catch { }

        try
        {
            // Dispatcher.BeginInvoke queues the balloon tip on the UI thread without blocking the
            // capture thread. When no WPF Application exists, as in tests, nothing is shown.
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                (Application.Current as App)?.TrayIcon?.ShowBalloonTip(
                    20_000, warning.Title, warning.Text,
                    System.Windows.Forms.ToolTipIcon.Warning);
            });
        }
        catch { }
    }
}
