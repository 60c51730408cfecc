using System.Globalization;
using Syderio.Data;
using Syderio.Models;

namespace Syderio.Services;

/// <summary>
/// The learned allocation rules, kept in the AllocationMemory table and cached here: app rules
/// (tag and signal to project), meeting titles and codes, chat projects, Private work marks and
/// folder overrides, plus the per-day overrides of DailyAllocationOverrides. A rule that has not
/// been confirmed within its lapse window is not used; chat project rules never lapse. A Private
/// work mark or folder override taught once is pending: it applies but keeps its block amber until
/// a kept block confirms it.
/// </summary>
public sealed class AllocationMemory
{
    /// <summary>One Private work mark: the signal it covers.</summary>
    public sealed record PrivateWorkRule(string Signal, int Hits, DateTime? LastConfirmedUtc);

    /// <summary>One folder override: the folder it covers and the project it books to.</summary>
    public sealed record FolderOverrideRule(string Signal, string Project, int Hits, DateTime? LastConfirmedUtc);

    private sealed class Rule
    {
        public string Tag = "";
        public string Signal = "";
        public string Project = "";
        public int Hits = 1;
        public DateTime? LastConfirmedUtc;
    }

    private readonly SyderioDatabase _db;
    private readonly object _lock = new();

    /// <summary>Keyed by the trimmed, lowercased tag and signal joined by \x01.</summary>
    private readonly Dictionary<string, Rule> _rules = new(StringComparer.Ordinal);

    /// <summary>Per date, the exact process, window and detail of an activity to its project.</summary>
    private readonly Dictionary<string, Dictionary<string, string>> _daily = new(StringComparer.Ordinal);

    public AllocationMemory(SyderioDatabase db)
    {
        _db = db;
        var stamps = db.LoadAllocations();
        foreach (var (tag, signal, project, hits) in db.GetAllocationRows())
        {
            var key = Key(tag, signal);
            _rules[key] = new Rule
            {
                Tag = tag, Signal = signal, Project = project, Hits = hits,
                LastConfirmedUtc = stamps.TryGetValue(key, out var stamp) ? stamp.LastConfirmedUtc : null
            };
        }
        foreach (var (date, matchKey, project) in db.LoadDailyAllocations())
            DayOf(date)[matchKey] = project;
    }

    /// <summary>The number of learned rules.</summary>
    public int Count { get { lock (_lock) return _rules.Count; } }

    private static string Key(string tag, string signal)
        => (tag ?? "").Trim().ToLowerInvariant() + "\x01" + (signal ?? "").Trim().ToLowerInvariant();

    private static string MatchKey(string processName, string windowTitle, string detail)
        => (processName ?? "").Trim().ToLowerInvariant() + "\x01" + (windowTitle ?? "").Trim() + "\x01" + (detail ?? "").Trim();

    private Dictionary<string, string> DayOf(string date)
    {
        if (!_daily.TryGetValue(date, out var day))
            _daily[date] = day = new Dictionary<string, string>(StringComparer.Ordinal);
        return day;
    }

    /// <summary>
    /// The lapse window follows the activity date (see LearnedRuleLapsePolicy); with no date the
    /// 14-day window applies. Chat project rules never lapse.
    /// </summary>
    private static bool IsLapsed(Rule rule, string? allocationDate)
    {
        if (string.Equals(rule.Tag, ChatProjectRule.Tag, StringComparison.OrdinalIgnoreCase)) return false;
        int days = DateOnly.TryParseExact((allocationDate ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var day)
            ? LearnedRuleLapsePolicy.LapseDaysFor(day)
            : LearnedRuleLapsePolicy.LapseDays;
        return LearnedRuleLapsePolicy.IsLapsed(rule.LastConfirmedUtc, DateTime.UtcNow, days);
    }

    private void Store(string tag, string signal, string project)
    {
        var now = DateTime.UtcNow;
        var key = Key(tag, signal);
        if (_rules.TryGetValue(key, out var rule))
        {
            _db.LearnAllocation(rule.Tag, rule.Signal, project, now);
            rule.Project = project;
            rule.Hits++;
            rule.LastConfirmedUtc = now;
        }
        else
        {
            _db.LearnAllocation(tag.Trim(), signal.Trim(), project, now);
            _rules[key] = new Rule { Tag = tag.Trim(), Signal = signal.Trim(), Project = project, Hits = 1, LastConfirmedUtc = now };
        }
    }

    private bool Remove(string tag, string signal)
    {
        var key = Key(tag, signal);
        if (!_rules.TryGetValue(key, out var rule)) return false;
        _db.ForgetAllocation(rule.Tag, rule.Signal);
        _rules.Remove(key);
        return true;
    }

    private IEnumerable<Rule> RulesOf(string tag)
        => _rules.Values.Where(r => string.Equals(r.Tag, tag, StringComparison.OrdinalIgnoreCase));

    // ── App rules ────────────────────────────────────────────────────────────

    /// <summary>The project learned for the tag and signal, or null when none is or it has lapsed.</summary>
    public string? Lookup(string tag, string signal, string? allocationDate = null)
    {
        lock (_lock)
        {
            return _rules.TryGetValue(Key(tag, signal), out var rule) && !IsLapsed(rule, allocationDate)
                ? rule.Project
                : null;
        }
    }

    /// <summary>
    /// Remembers the project for the tag and signal; teaching it again counts a hit. Returns false
    /// when the pair may not hold a standing rule.
    /// </summary>
    public bool Learn(string tag, string signal, string project)
    {
        if (string.IsNullOrWhiteSpace(project) || !AppSignal.IsLearnableRule(tag, signal)) return false;
        lock (_lock) Store(tag, signal, project.Trim());
        return true;
    }

    /// <summary>Starts the rule's lapse window again, without counting a hit.</summary>
    public void Confirm(string tag, string signal)
    {
        lock (_lock)
        {
            if (!_rules.TryGetValue(Key(tag, signal), out var rule)) return;
            var now = DateTime.UtcNow;
            _db.ConfirmAllocation(rule.Tag, rule.Signal, now);
            rule.LastConfirmedUtc = now;
        }
    }

    public void Forget(string tag, string signal)
    {
        lock (_lock) Remove(tag, signal);
    }

    /// <summary>
    /// Renews the app rules behind a kept block: each detail whose tag and signal has a rule for
    /// the project. Returns how many rules were renewed.
    /// </summary>
    public int ConfirmFromDetails(IEnumerable<string?> details, string project)
    {
        var renewed = new HashSet<string>(StringComparer.Ordinal);
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            foreach (var detail in details)
            {
                if (AppSignal.Parse(detail ?? "") is not { } parsed) continue;
                var key = Key(parsed.Tag, parsed.Signal);
                if (renewed.Contains(key) || !_rules.TryGetValue(key, out var rule)
                    || !string.Equals(rule.Project.Trim(), project.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                _db.ConfirmAllocation(rule.Tag, rule.Signal, now);
                rule.LastConfirmedUtc = now;
                renewed.Add(key);
            }
        }
        return renewed.Count;
    }

    /// <summary>Every rule with its age, for the Learning tab, ordered by project, tag and signal.</summary>
    public List<LearnedRuleRow> AllWithAge()
    {
        var now = DateTime.UtcNow;
        lock (_lock)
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

    // ── Chat projects ────────────────────────────────────────────────────────

    /// <summary>
    /// Books every chat of the app's project (e.g. a Claude project) to the Syderio project. Returns
    /// false when the name cannot hold a rule.
    /// </summary>
    public bool LearnChatProject(string app, string chatProject, string project)
        => Learn(ChatProjectRule.Tag, ChatProjectRule.SignalOf(app ?? "", chatProject ?? ""), project);

    /// <summary>The project a chat window's detail is booked to by a chat project rule, or null.</summary>
    public string? LookupChatProject(string? detail)
        => ChatProjectRule.ChatProjectOf(detail) is { } chat
            ? Lookup(ChatProjectRule.Tag, ChatProjectRule.SignalOf(chat.App, chat.Project))
            : null;

    // ── Per-day overrides ────────────────────────────────────────────────────

    /// <summary>Books this exact activity (process, window and detail) to the project for the day.</summary>
    public void RememberForDate(string date, string processName, string windowTitle, string detail, string project)
    {
        if (string.IsNullOrWhiteSpace(date) || string.IsNullOrWhiteSpace(project)) return;
        var key = MatchKey(processName, windowTitle, detail);
        lock (_lock)
        {
            _db.SaveDailyAllocation(date, key, project.Trim());
            DayOf(date)[key] = project.Trim();
        }
    }

    public void ForgetForDate(string date, string processName, string windowTitle, string detail)
    {
        if (string.IsNullOrWhiteSpace(date)) return;
        var key = MatchKey(processName, windowTitle, detail);
        lock (_lock)
        {
            _db.ForgetDailyAllocation(date, key);
            if (_daily.TryGetValue(date, out var day)) day.Remove(key);
        }
    }

    public string? LookupForDate(string date, string processName, string windowTitle, string detail)
    {
        lock (_lock)
        {
            return _daily.TryGetValue(date ?? "", out var day)
                   && day.TryGetValue(MatchKey(processName, windowTitle, detail), out var project)
                ? project
                : null;
        }
    }

    // ── Private work ─────────────────────────────────────────────────────────

    /// <summary>Marks the signal as Private work; a second mark confirms it. False when the signal is not valid.</summary>
    public bool LearnPrivateWork(string signal)
    {
        if (!PrivateWork.IsValidSignal(signal)) return false;
        lock (_lock) Store(PrivateWork.Tag, signal, PrivateWork.Name);
        return true;
    }

    /// <summary>True when a mark for the signal was removed.</summary>
    public bool ForgetPrivateWork(string signal)
    {
        lock (_lock) return Remove(PrivateWork.Tag, signal);
    }

    /// <summary>Every Private work mark that covers at least one of the activities.</summary>
    public List<PrivateWorkRule> PrivateWorkRulesCovering(IEnumerable<ActivityRecord> activities)
    {
        var rows = activities.ToList();
        lock (_lock)
        {
            return RulesOf(PrivateWork.Tag)
                .Where(r => rows.Any(a => PrivateWork.Covers(r.Signal, a)))
                .Select(r => new PrivateWorkRule(r.Signal, r.Hits, r.LastConfirmedUtc))
                .ToList();
        }
    }

    /// <summary>
    /// The Private work mark that covers the window, or null. A folder mark covers every file
    /// inside it; the deepest folder wins.
    /// </summary>
    public PrivateWorkRule? LookupPrivateWork(string windowTitle, string detail, string? allocationDate)
    {
        lock (_lock)
        {
            var rule = RulesOf(PrivateWork.Tag)
                .Where(r => !IsLapsed(r, allocationDate) && PrivateWork.Covers(r.Signal, windowTitle, detail))
                .OrderByDescending(r => r.Signal.Length)
                .FirstOrDefault();
            return rule is null ? null : new PrivateWorkRule(rule.Signal, rule.Hits, rule.LastConfirmedUtc);
        }
    }

    /// <summary>True when the mark covering the window was taught but not yet confirmed.</summary>
    public bool IsPendingPrivateWork(string windowTitle, string detail, string? allocationDate)
        => LookupPrivateWork(windowTitle, detail, allocationDate) is { } rule && rule.Hits < PrivateWork.ConfirmedHits;

    /// <summary>A kept Private work block confirms the marks behind its activities. Returns how many.</summary>
    public int ConfirmPrivateWork(IEnumerable<ActivityRecord> activities)
    {
        var rules = PrivateWorkRulesCovering(activities);
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            foreach (var covering in rules)
                if (_rules.TryGetValue(Key(PrivateWork.Tag, covering.Signal), out var rule)) CountHit(rule, now);
        }
        return rules.Count;
    }

    private void CountHit(Rule rule, DateTime now)
    {
        _db.ConfirmAllocationCountingHit(rule.Tag, rule.Signal, now);
        rule.Hits++;
        rule.LastConfirmedUtc = now;
    }

    // ── Folder overrides ─────────────────────────────────────────────────────

    /// <summary>
    /// Books everything under the folder to the project. A different project at the same folder is
    /// replaced and starts pending again. False when the folder is not a rooted path.
    /// </summary>
    public bool LearnFolderOverride(string signal, string project)
    {
        if (string.IsNullOrWhiteSpace(project) || !AppSignal.IsLearnableRule(FolderOverrideLearning.Tag, signal)) return false;
        var folder = signal.Trim().Replace('/', '\\').TrimEnd('\\');
        lock (_lock)
        {
            if (_rules.TryGetValue(Key(FolderOverrideLearning.Tag, folder), out var existing)
                && !string.Equals(existing.Project, project.Trim(), StringComparison.OrdinalIgnoreCase))
                Remove(FolderOverrideLearning.Tag, folder);
            Store(FolderOverrideLearning.Tag, folder, project.Trim());
        }
        return true;
    }

    public bool ForgetFolderOverride(string signal)
    {
        lock (_lock) return Remove(FolderOverrideLearning.Tag, (signal ?? "").Trim().Replace('/', '\\').TrimEnd('\\'));
    }

    /// <summary>Every folder override whose folder holds at least one of the paths.</summary>
    public List<FolderOverrideRule> FolderOverridesCovering(IEnumerable<string> paths)
    {
        var list = paths.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        lock (_lock)
        {
            return RulesOf(FolderOverrideLearning.Tag)
                .Where(r => list.Any(p => FolderOverrideLearning.Covers(r.Signal, p)))
                .Select(r => new FolderOverrideRule(r.Signal, r.Project, r.Hits, r.LastConfirmedUtc))
                .ToList();
        }
    }

    /// <summary>The override of the deepest folder holding the path, or null.</summary>
    public FolderOverrideRule? LookupFolderOverride(string path, string? allocationDate)
    {
        lock (_lock)
        {
            var rule = RulesOf(FolderOverrideLearning.Tag)
                .Where(r => !IsLapsed(r, allocationDate) && FolderOverrideLearning.Covers(r.Signal, path))
                .OrderByDescending(r => r.Signal.Length)
                .FirstOrDefault();
            return rule is null ? null : new FolderOverrideRule(rule.Signal, rule.Project, rule.Hits, rule.LastConfirmedUtc);
        }
    }

    /// <summary>True when the override that books the path to the project was taught but not yet confirmed.</summary>
    public bool IsPendingFolderOverride(string path, string project, string? allocationDate)
        => LookupFolderOverride(path, allocationDate) is { } rule
           && string.Equals(rule.Project, (project ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
           && rule.Hits < FolderOverrideLearning.ConfirmedHits;

    /// <summary>A kept block confirms the overrides to its project behind its folder matches. Returns how many.</summary>
    public int ConfirmFolderOverrides(IEnumerable<string> paths, string project)
    {
        var rules = FolderOverridesCovering(paths)
            .Where(r => string.Equals(r.Project, (project ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            .ToList();
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            foreach (var covering in rules)
                if (_rules.TryGetValue(Key(FolderOverrideLearning.Tag, covering.Signal), out var rule)) CountHit(rule, now);
        }
        return rules.Count;
    }
}
