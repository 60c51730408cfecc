using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Syderio.Modules.AiAssistant.Services;

namespace Syderio.Modules.TimeTracker.Services;

/// <summary>
/// Decides which foreground windows are a meeting client and which microphone users are meeting
/// apps — the shared presence rule behind both the timesheet "In meeting" lane and the
/// scratch-pad note capture (which is the same detection with the note trigger switched on).
///
/// The real signal is <i>whether the user is actually on a call</i>. The strongest one is the OS's
/// own record of which process holds the microphone/camera — and Teams runs as one <c>ms-teams</c>
/// process that holds the mic the whole time it's signed in, so the device-held signal alone would
/// mark every Teams window a call. The live-meeting title can tell meeting from idle, so the filter
/// stays explainable.
/// </summary>
public static class MeetingPresenceRule
{
    /// <summary>Sound Recorder — an app whose only business with us is what she records on it.</summary>
    public const string SoundRecorderApp = "In person (recorded)";

    /// <summary>Map one visible window to the app it counts as being in, or <c>null</c>.</summary>
    public static string? ClassifyWindow(MeetingWindowInfo window, IReadOnlyCollection<string> deviceUsers)
    {
        // A null process or title counts as empty; an empty title never classifies, whatever holds
        // the device.
        var process = (window.ProcessName ?? "").Trim().ToLowerInvariant();
        var title = (window.Title ?? "").Trim();
        if (title.Length == 0) return null;

        // Sound Recorder's title never changes while it is open. The mic is only open while it's
        // *recording*, so the device check happens when the probe is evaluated.
        if (IsSoundRecorderTitle(title)) return SoundRecorderApp;

        // Teams is checked before the WebView2 and browser branches, so its own exe never falls
        // through to them.
        if (process is "ms-teams" or "teams" or "msteams")
        {
            // ms-teams holds the mic for the entire signed-in session, and every identity's Teams
            // window lives in this one process — the title is the only thing that tells a call
            // window from an idle one. Take a window with a live-meeting title at face value (it
            // can survive the device-holder poll missing a short join); only a window that shows no
            // meeting takes the device signal, which here is a qualifier, not an opener.
            if (IsTeamsMeetingWindowTitle(title) || DeviceHeldBy("teams")) return "Teams";
            return null;
        }

        // Both conditions must hold here: a Teams suffix alone is a chat or toast, so WebView2
        // never falls back on the device signal.
        if (process == "msedgewebview2")
        {
            // Teams is the only app here whose call runs inside WebView2 rather than its own exe
            // (its chat window and notification toasts are webviews too).
            if (!title.EndsWith("| Microsoft Teams", StringComparison.OrdinalIgnoreCase) || !IsTeamsMeetingWindowTitle(title))
                return null;
            return "Teams";
        }
        // The title opens the window, or else the device signal does, so an idle Zoom window still
        // counts while Zoom holds the mic.
        if (process is "zoom" or "zoom.us" or "zoomworkplace")
        {
            // Zoom's management window (an idle "Zoom Workplace") is the same exe as the meeting one.
            if (!title.Contains("Zoom Meeting", StringComparison.OrdinalIgnoreCase)
                && !title.Contains("Zoom Webinar", StringComparison.OrdinalIgnoreCase)
                && !DeviceHeldBy("zoom"))
                return null;
            return "Zoom";
        }
        if (process is "webex" or "ciscocollabhost" or "webexmta" or "atmgr" or "ciscowebexstart")
        {
            // Any title containing "meeting" counts, in any case; otherwise one of the three Webex
            // processes must hold a device.
            if (!title.Contains("meeting", StringComparison.OrdinalIgnoreCase) && !DeviceHeldBy("webex", "ciscocollabhost", "atmgr"))
                return null;
            return "Webex";
        }

        // A browser tab has no device holder of its own to check against, so only the title
        // decides here.
        if (Browsers.Contains(process))
        {
            if (title.StartsWith("Meet - ", StringComparison.OrdinalIgnoreCase)
                || title.Contains("Google Meet", StringComparison.OrdinalIgnoreCase)
                || title.Contains("meet.google.com", StringComparison.OrdinalIgnoreCase)) return "Google Meet";
            if (title.Contains("Zoom Meeting", StringComparison.OrdinalIgnoreCase)) return "Zoom";
            if (title.Contains("Webex", StringComparison.OrdinalIgnoreCase)
                && title.Contains("meeting", StringComparison.OrdinalIgnoreCase)) return "Webex";
            return null;
        }

        // WhatsApp counts only on the device signal, since its window title does not show a call.
        if (CommunicationCallStateDetector.Family(process) == "whatsapp")
        {
            if (!DeviceHeldBy("whatsapp")) return null;
            return "WhatsApp call";
        }
        // Slack is the one client decided on title alone, with no device check.
        if (process == "slack" && title.Contains("Huddle", StringComparison.OrdinalIgnoreCase))
            return "Slack huddle";
        if (process is "skype" or "lync")
        {
            if (!DeviceHeldBy("skype", "lync")) return null;
            return "Skype";
        }
        return null;

        // Matching is by substring, so "teams" also matches "ms-teams" and "msteams" in the device
        // user list.
        bool DeviceHeldBy(params string[] names)
            => deviceUsers.Any(u => names.Any(n => u.Contains(n, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Whether a window title is Sound Recorder's.</summary>
    public static bool IsSoundRecorderTitle(string title)
        => (title ?? "").Trim().StartsWith("Sound Recorder", StringComparison.OrdinalIgnoreCase);

    /// <summary>Titles that name an actual Teams meeting surface — in-call, lobby, and the chat a call runs out of.</summary>
    public static bool IsTeamsMeetingWindowTitle(string title)
        => title.StartsWith("Meeting compact view", StringComparison.OrdinalIgnoreCase)
        || title.StartsWith("Meeting join", StringComparison.OrdinalIgnoreCase)
        || title.StartsWith("Meeting with", StringComparison.OrdinalIgnoreCase)
        || title.Contains("| Meeting", StringComparison.OrdinalIgnoreCase)
        || title.StartsWith("Call with", StringComparison.OrdinalIgnoreCase);

    /// <summary>Windows whose title carries no caller: the app's own name, a fresh tab, a settings page.</summary>
    private static readonly HashSet<string> GenericTitles = new(StringComparer.OrdinalIgnoreCase)
    {
        "meeting", "call", "teams", "microsoft teams", "microsoft teams meeting", "teams meeting", "microsoft teams call",
        "meeting compact view", "meeting join", "chat", "calendar", "calls", "activity", "shared content",
        "presentation media", "sharing control bar",
        "zoom", "zoom meeting", "zoom workplace",
        "webex", "google meet", "meet",
    };

    /// <summary>
    /// Compared against the trimmed, lower-cased process name, so entries must stay lower case.
    /// </summary>
    private static readonly string[] Browsers = { "chrome", "msedge", "firefox", "brave", "opera", "vivaldi", "arc" };

    private static readonly Regex TeamsPrefix = new(
        @"^(?:(?:Meeting compact view|Meeting join|Chat|Shared content|Presentation Media)\s*[|:\-]\s*|(?:Meeting with|Call with)\s+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex AppSuffix = new(
        @"\s*[|\-–—]\s*(Microsoft Teams|Pinned window|Google Chrome|Microsoft\s*Edge|Mozilla Firefox|Brave|Opera|Zoom( Workplace)?|Webex|Cisco Webex.*|Personal|Work|Profile \d+)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The app a probe says the user is in meeting with, or <c>null</c> when the print was taken
    /// outside one. <paramref name="now"/> is stamped on the returned presence.
    /// 
    /// When two clients look live at once, a window whose process holds a device wins, then one
    /// with a meeting title, then one whose title names something beyond the app, then the longest
    /// title.
    /// </summary>
    public static MeetingPresence? Evaluate(MeetingProbe probe, DateTime now)
    {
        // With neither device in use, nothing counts, however many meeting windows are open.
        if (!probe.MicrophoneInUse && !probe.CameraInUse) return null;

        // Order of the sort keys: device held, then meeting title, then a non-generic title, then
        // title length; only the first item is used.
        var candidates = probe.Windows
            .Select(w => (window: w, app: ClassifyWindow(w, probe.DeviceUsers)))
            .Where(c => c.app != null)
            // Sound Recorder's window outlives the recording — the mic closes the instant she hits
            // stop, so a window with no device holder behind it is just an app left open. Its window
            // can be hosted by ApplicationFrameHost, so the recorder's own name is matched too.
            .Where(c => c.app != SoundRecorderApp || (probe.MicrophoneInUse && (HeldByProcess(probe.DeviceUsers, c.window.ProcessName)
                || probe.DeviceUsers.Any(u => u.Contains("SoundRec", StringComparison.OrdinalIgnoreCase)))))
            // `named` marks a window whose title shows a meeting; `title` is that title with the
            // client's chrome stripped, or the app when nothing meaningful is left.
            .Select(c => (
                c.window, c.app,
                named: c.app != "Teams" || IsTeamsMeetingWindowTitle((c.window.Title ?? "").Trim()),
                title: c.app == SoundRecorderApp ? SoundRecorderApp : CleanTitle(c.app, c.window.Title),
                held: HeldByProcess(probe.DeviceUsers, c.window.ProcessName)))
            .Select(c => c.named
                // ms-teams keeps the microphone the whole time she's signed in, so a Teams window
                // with no meeting title carries no caller — the app name stands in for its title.
                ? c
                : (c.window, c.app, c.named, title: c.app, held: c.held))
            .OrderByDescending(c => c.held)
            .ThenByDescending(c => c.named)
            .ThenByDescending(c => !IsGenericTitle(c.title, c.app))
            .ThenByDescending(c => c.title.Length)
            .ToList();
        // Devices can be in use with no classifiable window, for example a mic used by an unlisted
        // app.
        if (candidates.Count == 0) return null;

        var top = candidates[0];
        return new MeetingPresence(top.app, top.title, now);
    }

    private static bool HeldByProcess(IEnumerable<string> deviceUsers, string? processName)
    {
        if (string.IsNullOrEmpty(processName)) return false;
        return deviceUsers.Any(u =>
            u.Contains(processName, StringComparison.OrdinalIgnoreCase)
            || processName.Contains(u, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Strip client chrome and present-mode prefixes from a window title so what's left is the
    /// meeting itself. <c>"Meeting compact view | Weekly sync | Microsoft Teams"</c> →
    /// <c>"Weekly sync"</c>. Falls back to the app name when nothing meaningful remains.
    /// </summary>
    public static string CleanTitle(string app, string? title)
    {
        var t = (title ?? "").Trim();
        // The loop repeats until a pass changes nothing, because stacked suffixes such as "| Work
        // | Microsoft Teams" peel off one at a time. Eight passes caps the work on an unusually
        // long title.
        for (var pass = 0; pass < 8; pass++)
        {
            var before = t;
            t = AppSuffix.Replace(t, "").Trim();
            t = TeamsPrefix.Replace(t, "").Trim();
            if (t == before) break;
        }
        // "Meet - Standup" / "Meet - Sprint review" — the room name lives after the known prefix.
        if (t.StartsWith("Meet - ", StringComparison.OrdinalIgnoreCase)) t = t[7..].Trim();
        // The Trim characters also take off separators left over once "Zoom Meeting" is removed
        // from the middle of a title.
        t = t.Replace("Zoom Meeting", "", StringComparison.OrdinalIgnoreCase).Trim(' ', '-', '|');
        // For example, "Meeting join | Microsoft Teams" strips to "Meeting join", which is
        // generic, so the result is "Teams".
        return t.Length == 0 || IsGenericTitle(t) ? app : t;
    }

    public static bool IsGenericTitle(string? title, string? app = null)
    {
        // Runs of whitespace collapse to one space before lookup, so "Microsoft  Teams" still
        // matches a generic entry.
        var t = Regex.Replace((title ?? "").Trim(), @"\s+", " ");
        return t.Length == 0 || GenericTitles.Contains(t) || (app != null && t.Equals(app, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>The client and meeting an AI print says the user is <em>in right now</em>.</summary>
public sealed class MeetingSession
{
    public MeetingSession(string app, string title, DateTime startedAt)
    {
        App = app;
        Title = title;
        StartedAt = startedAt;
        // A new session counts as seen at its start, so the end grace is measured from there until
        // a later probe arrives.
        LastSeen = startedAt;
    }

    /// <summary>The client — the chip colours by this.</summary>
    public string App { get; }
    public string Title { get; internal set; }
    public DateTime StartedAt { get; }
    public DateTime LastSeen { get; internal set; }
}
