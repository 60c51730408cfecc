using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Syderio.Data;
using Syderio.Models;

namespace Syderio.Services;

/// <summary>
/// What the person has taught the allocation: standing rules in the AllocationMemory table, one
/// per app tag and signal (app signals, meeting titles and codes, chat projects, private work
/// marks, folder overrides), and the per-day overrides in DailyAllocationOverrides. Held in
/// memory after one load and written through to the database.
/// </summary>
public sealed class AllocationMemory
{
    /// <summary>A private work mark: the signal it covers and how often it was confirmed.</summary>
    public sealed record PrivateWorkRule(string Signal, int Hits, DateTime? LastConfirmedUtc)
    {
        /// <summary>Placed as amber until confirmed enough times.</summary>
        public bool IsPending => Hits < PrivateWork.ConfirmedHits;
    }

    /// <summary>A folder override: everything under the folder goes to the project.</summary>
    public sealed record FolderOverrideRule(string Signal, string Project, int Hits, DateTime? LastConfirmedUtc)
    {
        public bool IsPending => Hits < FolderOverrideLearning.ConfirmedHits;
    }

    private sealed class Rule
    {
        public string Tag = "";
        public string Signal = "";
        public string Project = "";
        public int Hits;
        public DateTime? LastConfirmedUtc;
    }

    private readonly SyderioDatabase _db;
    private readonly object _gate = new();
    private readonly Dictionary<string, Rule> _rules = new(StringComparer.Ordinal);
    private readonly Dictionary<(string Date, string MatchKey), string> _daily = new();

    public AllocationMemory(SyderioDatabase db)
    {
        _db = db;
        var confirmed = db.LoadAllocations();
        foreach (var (tag, signal, project, hits) in db.GetAllocationRows())
        {
            var key = Key(tag, signal);
            _rules[key] = new Rule
            {
                Tag = tag, Signal = signal, Project = project, Hits = hits,
                LastConfirmedUtc = confirmed.TryGetValue(key, out var c) ? c.LastConfirmedUtc : null,
            };
        }
        foreach (var (date, matchKey, project) in db.LoadDailyAllocations())
            _daily[(date, matchKey)] = project;
    }

    /// <summary>The number of standing rules.</summary>
    public int Count { get { lock (_gate) return _rules.Count; } }

    private static string Key(string tag, string signal)
        => (tag ?? "").Trim().ToLowerInvariant() + "\x01" + (signal ?? "").Trim().ToLowerInvariant();

    private static string MatchKey(string? processName, string? windowTitle, string? detail)
        => string.Join("\x01", (processName ?? "").Trim().ToLowerInvariant(), (windowTitle ?? "").Trim(), (detail ?? "").Trim());

    /// <summary>
    /// A rule stops being used once it went unconfirmed for longer than the lapse for the
    /// activity's date; chat project rules are set by hand and never lapse.
    /// </summary>
    private static bool IsLapsed(Rule rule, string? activityDate)
    {
        if (string.Equals(rule.Tag, ChatProjectRule.Tag, StringComparison.OrdinalIgnoreCase)) return false;
        var day = DateOnly.TryParseExact((activityDate ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) ? d : DateOnly.FromDateTime(DateTime.Today);
        return LearnedRuleLapsePolicy.IsLapsed(rule.LastConfirmedUtc, DateTime.UtcNow, LearnedRuleLapsePolicy.LapseDaysFor(day));
    }

    private IEnumerable<Rule> RulesOf(string tag)
        => _rules.Values.Where(r => string.Equals(r.Tag, tag, StringComparison.OrdinalIgnoreCase)).ToList();

    // ─── App rules ───

    /// <summary>The project learned for this tag and signal, or null when none is in force.</summary>
    public string? Lookup(string tag, string signal, string? allocationDate = null)
    {
        lock (_gate)
            return _rules.TryGetValue(Key(tag, signal), out var rule) && !IsLapsed(rule, allocationDate) ? rule.Project : null;
    }

    /// <summary>Records a standing rule; false when the pair may not be a rule.</summary>
    public bool Learn(string tag, string signal, string project)
    {
        if (string.IsNullOrWhiteSpace(project) || !AppSignal.IsLearnableRule(tag, signal)) return false;
        var t = tag.Trim();
        var s = signal.Trim();
        var p = project.Trim();
        var now = DateTime.UtcNow;
        lock (_gate)
        {
            _db.LearnAllocation(t, s, p, now);
            var key = Key(t, s);
            if (_rules.TryGetValue(key, out var rule))
            {
                rule.Project = p;
                rule.Hits++;
                rule.LastConfirmedUtc = now;
            }
            else _rules[key] = new Rule { Tag = t, Signal = s, Project = p, Hits = 1, LastConfirmedUtc = now };
        }
        return true;
    }

    /// <summary>Renews a rule's age without counting a hit.</summary>
    public void Confirm(string tag, string signal)
    {
        var now = DateTime.UtcNow;
        lock (_gate)
        {
            if (!_rules.TryGetValue(Key(tag, signal), out var rule)) return;
            _db.ConfirmAllocation(rule.Tag, rule.Signal, now);
            rule.LastConfirmedUtc = now;
        }
    }

    public void Forget(string tag, string signal)
    {
        lock (_gate)
        {
            if (!_rules.Remove(Key(tag, signal), out var rule)) return;
            _db.ForgetAllocation(rule.Tag, rule.Signal);
        }
    }

    /// <summary>
    /// A confirmed block renews the app rules behind its captures that point at its project.
    /// Returns how many rules were renewed.
    /// </summary>
    public int ConfirmFromDetails(IEnumerable<string?> details, string project)
    {
        int renewed = 0;
        var now = DateTime.UtcNow;
        lock (_gate)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var detail in details)
            {
                if (AppSignal.Parse(detail ?? "") is not { } signal) continue;
                var key = Key(signal.Tag, signal.Signal);
                if (!seen.Add(key) || !_rules.TryGetValue(key, out var rule)) continue;
                if (!string.Equals(rule.Project, project, StringComparison.OrdinalIgnoreCase)) continue;
                _db.ConfirmAllocation(rule.Tag, rule.Signal, now);
                rule.LastConfirmedUtc = now;
                renewed++;
            }
        }
        return renewed;
    }

    /// <summary>Every rule with its age, for the Learning tab.</summary>
    public List<LearnedRuleRow> AllWithAge()
    {
        var now = DateTime.UtcNow;
        lock (_gate)
        {
            return _rules.Values
                .OrderBy(r => r.Project, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.Tag, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.Signal, StringComparer.OrdinalIgnoreCase)
                .Select(r => new LearnedRuleRow(r.Tag, r.Signal, r.Project, r.Hits, r.LastConfirmedUtc,
                    IsLapsed(r, null), LearnedRuleLapsePolicy.DaysUntilLapse(r.LastConfirmedUtc, now)))
                .ToList();
        }
    }

    // ─── Chat projects ───

    /// <summary>The project set for the chat project a capture names, or null.</summary>
    public string? LookupChatProject(string? detail)
    {
        if (ChatProjectRule.ChatProjectOf(detail) is not { } chat) return null;
        return Lookup(ChatProjectRule.Tag, ChatProjectRule.SignalOf(chat.App, chat.Project));
    }

    public bool LearnChatProject(string app, string chatProject, string project)
        => Learn(ChatProjectRule.Tag, ChatProjectRule.SignalOf(app ?? "", chatProject ?? ""), project);

    // ─── Per-day overrides ───

    public string? LookupForDate(string date, string? processName, string? windowTitle, string? detail)
    {
        lock (_gate)
            return _daily.TryGetValue((date, MatchKey(processName, windowTitle, detail)), out var project) ? project : null;
    }

    public void RememberForDate(string date, string? processName, string? windowTitle, string? detail, string project)
    {
        var key = MatchKey(processName, windowTitle, detail);
        lock (_gate)
        {
            _db.SaveDailyAllocation(date, key, project);
            _daily[(date, key)] = project;
        }
    }

    public void ForgetForDate(string date, string? processName, string? windowTitle, string? detail)
    {
        var key = MatchKey(processName, windowTitle, detail);
        lock (_gate)
        {
            if (!_daily.Remove((date, key))) return;
            _db.ForgetDailyAllocation(date, key);
        }
    }

    // ─── Private work ───

    private List<PrivateWorkRule> PrivateWorkRules()
        => RulesOf(PrivateWork.Tag).Select(r => new PrivateWorkRule(r.Signal, r.Hits, r.LastConfirmedUtc)).ToList();

    /// <summary>Marks a signal as private work; false when it is not a usable signal or already marked.</summary>
    public bool LearnPrivateWork(string? signal)
    {
        var s = (signal ?? "").Trim();
        if (!PrivateWork.IsValidSignal(s)) return false;
        lock (_gate)
            if (_rules.ContainsKey(Key(PrivateWork.Tag, s))) return false;
        return Learn(PrivateWork.Tag, s, PrivateWork.Name);
    }

    public bool ForgetPrivateWork(string? signal)
    {
        lock (_gate)
        {
            if (!_rules.Remove(Key(PrivateWork.Tag, signal ?? ""), out var rule)) return false;
            _db.ForgetAllocation(rule.Tag, rule.Signal);
            return true;
        }
    }

    /// <summary>The private work mark in force for this window, or null.</summary>
    public PrivateWorkRule? LookupPrivateWork(string? windowTitle, string? detail, string? allocationDate)
    {
        lock (_gate)
        {
            return RulesOf(PrivateWork.Tag)
                .Where(r => !IsLapsed(r, allocationDate) && PrivateWork.Covers(r.Signal, windowTitle, detail))
                .Select(r => new PrivateWorkRule(r.Signal, r.Hits, r.LastConfirmedUtc))
                .FirstOrDefault();
        }
    }

    public bool IsPendingPrivateWork(string? windowTitle, string? detail, string? date)
        => LookupPrivateWork(windowTitle, detail, date) is { IsPending: true };

    public List<PrivateWorkRule> PrivateWorkRulesCovering(IEnumerable<ActivityRecord> activities)
    {
        var rows = activities.ToList();
        lock (_gate)
            return PrivateWorkRules().Where(r => rows.Any(a => PrivateWork.Covers(r.Signal, a))).ToList();
    }

    /// <summary>A kept private work block counts a hit on each mark behind its captures.</summary>
    public int ConfirmPrivateWork(IEnumerable<ActivityRecord> activities) => CountHits(PrivateWork.Tag,
        PrivateWorkRulesCovering(activities).Select(r => r.Signal));

    // ─── Folder overrides ───

    public bool LearnFolderOverride(string signal, string project)
        => Learn(FolderOverrideLearning.Tag, (signal ?? "").Trim().Replace('/', '\\').TrimEnd('\\'), project);

    public bool ForgetFolderOverride(string signal)
    {
        lock (_gate)
        {
            var key = Key(FolderOverrideLearning.Tag, (signal ?? "").Trim().Replace('/', '\\').TrimEnd('\\'));
            if (!_rules.Remove(key, out var rule)) return false;
            _db.ForgetAllocation(rule.Tag, rule.Signal);
            return true;
        }
    }

    /// <summary>Every folder override whose folder holds one of the paths.</summary>
    public List<FolderOverrideRule> FolderOverridesCovering(IEnumerable<string> paths)
    {
        var list = paths.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        lock (_gate)
        {
            return RulesOf(FolderOverrideLearning.Tag)
                .Where(r => list.Any(p => FolderOverrideLearning.Covers(r.Signal, p)))
                .Select(r => new FolderOverrideRule(r.Signal, r.Project, r.Hits, r.LastConfirmedUtc))
                .ToList();
        }
    }

    /// <summary>The innermost folder override in force for the path, or null.</summary>
    public FolderOverrideRule? LookupFolderOverride(string? path, string? allocationDate)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        lock (_gate)
        {
            return RulesOf(FolderOverrideLearning.Tag)
                .Where(r => !IsLapsed(r, allocationDate) && FolderOverrideLearning.Covers(r.Signal, path))
                .OrderByDescending(r => r.Signal.Length)
                .Select(r => new FolderOverrideRule(r.Signal, r.Project, r.Hits, r.LastConfirmedUtc))
                .FirstOrDefault();
        }
    }

    public bool IsPendingFolderOverride(string? path, string project, string? date)
        => LookupFolderOverride(path, date) is { IsPending: true } rule
           && string.Equals(rule.Project, project, StringComparison.OrdinalIgnoreCase);

    /// <summary>A kept block counts a hit on each override of its project behind its paths.</summary>
    public int ConfirmFolderOverrides(IEnumerable<string> paths, string project) => CountHits(FolderOverrideLearning.Tag,
        FolderOverridesCovering(paths)
            .Where(r => string.Equals(r.Project, project, StringComparison.OrdinalIgnoreCase))
            .Select(r => r.Signal));

    private int CountHits(string tag, IEnumerable<string> signals)
    {
        int counted = 0;
        var now = DateTime.UtcNow;
        lock (_gate)
        {
            foreach (var signal in signals.Distinct(StringComparer.OrdinalIgnoreCase).ToList())
            {
                if (!_rules.TryGetValue(Key(tag, signal), out var rule)) continue;
                _db.ConfirmAllocationCountingHit(rule.Tag, rule.Signal, now);
                rule.Hits++;
                rule.LastConfirmedUtc = now;
                counted++;
            }
        }
        return counted;
    }
}
