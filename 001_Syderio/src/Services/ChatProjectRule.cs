using System;
using System.Collections.Generic;
using System.Linq;
using Syderio.Models;
using Syderio.Modules.AiAssistant.Services;

namespace Syderio.Services;

/// <summary>The Chat·project rule: a project chosen in a tracked AI chat wins this tracker.
/// Pure. Manual and cleared rows are never overwritten, and idle never
/// becomes a chat bucket.</summary>
public static class ChatProjectRule
{
    public const string Tag = "ChatProject";

    /// <summary>
    /// Matched case-insensitively by IsValidSignal, so "claude|x" is accepted even though SignalOf
    /// keeps the app text as given.
    /// </summary>
    public static readonly IReadOnlyList<string> Apps = new[] { "Claude", "ChatGPT" };

    /// <summary>The stored signal, with the app PRESERVED: "Claude|&lt;project&gt;" / "ChatGPT|&lt;project&gt;".</summary>
    public static string SignalOf(string app, string chatProject) => app.Trim() + "|" + chatProject.Trim();

    /// <summary>A signal the watcher may apply: the "App|project" shape, a known app, and a real project (never a
    /// scratch row named like the app, never "(home)").</summary>
    public static bool IsValidSignal(string signal)
    {
        // Null counts as empty. A bar at index 0 (no app) or at the very end (no project) is
        // rejected before any slicing.
        var trimmed = (signal ?? "").Trim();
        int bar = trimmed.IndexOf('|');
        if (bar <= 0 || bar == trimmed.Length - 1)
            return false;
        string app = trimmed[..bar].Trim();
        string project = trimmed[(bar + 1)..].Trim();
        if (!Apps.Any(a => a.Equals(app, StringComparison.OrdinalIgnoreCase)))
            return false;
        // A project beginning with "(" is a placeholder such as "(home)". A project equal to the
        // app name is the app's own scratch row, not a real project.
        return project.Length > 0 && !project.StartsWith('(') && !project.Equals(app, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>"Claude|&lt;proj&gt;" / "ChatGPT|&lt;proj&gt;" when a detail names a remembered project.</summary>
    public static (string App, string Project)? ChatProjectOf(string? detail)
    {
        var d = (detail ?? "").TrimStart();
        if (d.StartsWith("[ChatGPT]", StringComparison.OrdinalIgnoreCase))
        {
            // Only the first half of the split signal is used, so "[ChatGPT]" followed by nothing
            // yields an empty project and returns null.
            var project = CodexContextProvider.SplitSignal(d["[ChatGPT]".Length..]).Item1;
            return project.Length > 0 && !project.StartsWith('(') ? ("ChatGPT", project) : null;
        }
        if (d.StartsWith("[Claude]", StringComparison.OrdinalIgnoreCase))
        {
            // Unlike the ChatGPT branch, the "(" filter is not applied here, so whatever
            // ClaudeProjectOf returns is taken as it is.
            var project = ClaudeProjectCarry.ClaudeProjectOf(d);
            if (project != null) return ("Claude", project);
        }
        return null;
    }

    /// <summary>The project a record should carry per the rule, or null when nothing should
    /// change. Idle rows stay idle (idle must not turn into a chat bucket).</summary>
    public static string? Restamp(ActivityRecord a, string? ruleProject, string today, bool userAction,
        Func<string, bool> isKnownProject)
    {
        // Order matters: idle, Cleared and Manual rows return null before any project comparison,
        // so a rule can never overwrite them.
        if (a.IsIdle || string.IsNullOrWhiteSpace(ruleProject)) return null;
        if (TimeBlockPolicy.IsUserClearedActivityConfidence(a.Confidence)) return null; // never override Cleared
        if (string.Equals(a.Confidence, "Manual", StringComparison.OrdinalIgnoreCase)) return null;
        bool same = string.Equals((a.ProjectName ?? "").Trim(), ruleProject.Trim(), StringComparison.OrdinalIgnoreCase);
        // Already on the rule project and Learned means nothing changes. Same project with any
        // other confidence still returns the project, so the row gets re-stamped as Learned.
        if (same && string.Equals(a.Confidence, "Learned", StringComparison.OrdinalIgnoreCase)) return null;
        bool keptProject = !string.IsNullOrWhiteSpace(a.ProjectName) && isKnownProject(a.ProjectName.Trim());
        // A row already filed under a different known project may be protected by the past-day
        // guard. An unknown or blank project is always replaceable.
        if (!same && keptProject && PastDayActivityGuard.KeepsStampedProject(a, today, userAction)) return null;
        return ruleProject.Trim();
    }

    /// <summary>The rows an import-time scan should re-stamp as (id, project, confidence).</summary>
    public static List<(long Id, string Project, string Confidence)> Restamps(
        IEnumerable<ActivityRecord> activities, Func<string, string?> lookup, string today, bool userAction,
        Func<string, bool> isKnownProject)
    {
        var rows = new List<(long, string, string)>();
        foreach (var a in activities)
        {
            // Idle rows are skipped before lookup. Restamp would reject them anyway, but this
            // saves the lookup call.
            if (a.IsIdle) continue;
            var pair = lookup(a.Detail);
            // The looked-up project must itself be known, so a remembered name for a deleted
            // project never gets stamped.
            if (pair == null || !isKnownProject(pair)) continue;
            var stamped = Restamp(a, pair, today, userAction, isKnownProject);
            if (stamped != null) rows.Add((a.Id, stamped, "Learned"));
        }
        return rows;
    }
}
