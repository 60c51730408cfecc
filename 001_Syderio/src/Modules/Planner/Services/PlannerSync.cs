using System.Globalization;
using System.Text;
using System.Text.Json;
using Syderio.Data;
using Syderio.Helpers;
using Syderio.Modules.Planner.Models;

namespace Syderio.Modules.Planner.Services;

/// <summary>
/// The shared Planner. Every change is one PlannerEvent appended to this user's own
/// Personel\&lt;user&gt;\planner.jsonl in the shared data folder; every machine reads all the
/// people's planner.jsonl files from its saved byte cursor and folds the new events into the
/// local PlannerTasks table, so all PCs hold the same task list. The cloud, when attached, mirrors
/// the local table.
/// </summary>
public sealed class PlannerSync : IDisposable
{
    private const string PlannerFileName = "planner.jsonl";
    private static readonly TimeSpan WatchDebounce = TimeSpan.FromSeconds(2);

    private readonly string _dataFolder;
    private readonly SyderioDatabase _db;
    private readonly object _gate = new();
    private PlannerCloudSync? _cloud;
    private string? _cloudUserName;
    private FileSystemWatcher? _watcher;
    private Timer? _watchTimer;

    /// <summary>The person this machine writes Planner changes as.</summary>
    public string CurrentUser { get; }

    /// <summary>Raised after a refresh or a change altered the stored tasks; may fire off the UI thread.</summary>
    public event EventHandler? TasksChanged;

    /// <summary>What the last read of the shared files found incomplete; complete until the first read.</summary>
    public PlannerSourceHealth SourceHealth { get; private set; } = new(Array.Empty<PlannerSourceIssue>());

    public PlannerSync(string dataFolder, string userName, SyderioDatabase db)
    {
        _dataFolder = dataFolder;
        CurrentUser = userName;
        _db = db;
    }

    private string PersonnelFolder => Path.Combine(_dataFolder, "Personel");
    private string OwnFile => Path.Combine(PersonnelFolder, CurrentUser, PlannerFileName);

    // ─── Changes ───

    public PlannerTask CreateTask(string title, string? projectName, string? assignedTo, DateOnly? dueDate,
        string? notes, bool notifyAssignee = false)
    {
        var now = DateTime.UtcNow;
        var task = new PlannerTask
        {
            Id = Guid.NewGuid(),
            Title = title.Trim(),
            ProjectName = string.IsNullOrWhiteSpace(projectName) ? null : projectName.Trim(),
            AssignedTo = string.IsNullOrWhiteSpace(assignedTo) ? null : assignedTo.Trim(),
            StartBy = dueDate,
            Status = PlannerStatus.New,
            CreatedAt = now,
            CreatedBy = CurrentUser,
            UpdatedAt = now,
            // The assignee is reminded the day before the due date; without a date there is
            // nothing to remind of.
            ReminderRequested = notifyAssignee && dueDate is not null,
            ReminderDate = notifyAssignee ? dueDate?.AddDays(-1) : null,
        };
        if (!string.IsNullOrWhiteSpace(notes)) task.Notes.Add(NewNote(notes, now));
        Write(PlannerEventKind.Create, task.Id, JsonSerializer.SerializeToElement(task, PlannerEvent.JsonOptions), now);
        return _db.GetPlannerTask(task.Id) ?? task;
    }

    public void UpdateStatus(Guid taskId, PlannerStatus status)
        => Update(taskId, new Dictionary<string, object?> { ["status"] = status.ToString() });

    /// <summary>Waiting for <paramref name="waitDays"/> days: the task resurfaces on that day,
    /// with a reminder the day before when asked.</summary>
    public void SetWaiting(Guid taskId, int waitDays, bool remind)
    {
        var resumesOn = DateOnly.FromDateTime(DateTime.Today).AddDays(waitDays);
        Update(taskId, new Dictionary<string, object?>
        {
            ["status"] = PlannerStatus.Waiting.ToString(),
            ["start_by"] = DateText(resumesOn),
            ["reminder_requested"] = remind,
            ["reminder_date"] = remind ? DateText(resumesOn.AddDays(-1)) : null,
        });
    }

    /// <summary>A null <paramref name="remind"/> leaves the reminder as it is.</summary>
    public void UpdateTaskDetails(Guid taskId, string title, string? assignedTo, DateOnly? startBy, bool? remind = null)
    {
        var delta = new Dictionary<string, object?>
        {
            ["title"] = title,
            ["assigned_to"] = string.IsNullOrWhiteSpace(assignedTo) ? null : assignedTo.Trim(),
            ["start_by"] = startBy is { } d ? DateText(d) : null,
        };
        if (remind is { } r)
        {
            delta["reminder_requested"] = r && startBy is not null;
            delta["reminder_date"] = r && startBy is { } due ? DateText(due.AddDays(-1)) : null;
        }
        Update(taskId, delta);
    }

    public void AddNote(Guid taskId, string text)
    {
        var now = DateTime.UtcNow;
        Write(PlannerEventKind.AddNote, taskId, JsonSerializer.SerializeToElement(NewNote(text, now), PlannerEvent.JsonOptions), now);
    }

    public void SoftDelete(Guid taskId) => Write(PlannerEventKind.Delete, taskId, NoPayload, DateTime.UtcNow);

    public void Restore(Guid taskId) => Write(PlannerEventKind.Restore, taskId, NoPayload, DateTime.UtcNow);

    private static readonly JsonElement NoPayload = JsonDocument.Parse("{}").RootElement.Clone();

    private void Update(Guid taskId, Dictionary<string, object?> delta)
    {
        var now = DateTime.UtcNow;
        Write(PlannerEventKind.Update, taskId, JsonSerializer.SerializeToElement(delta, PlannerEvent.JsonOptions), now);
    }

    private PlannerNote NewNote(string text, DateTime atUtc)
        => new(atUtc.ToLocalTime().ToString("dd-MMM", CultureInfo.InvariantCulture), text.Trim(), atUtc, CurrentUser);

    private static string DateText(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Appends the event to this user's own file, then reads it back like any other change, so the
    /// local table takes it exactly once through the cursor.
    /// </summary>
    private void Write(PlannerEventKind kind, Guid taskId, JsonElement payload, DateTime atUtc)
    {
        var ev = new PlannerEvent { Id = Guid.NewGuid(), TaskId = taskId, Kind = kind, At = atUtc, By = CurrentUser, Payload = payload };
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(OwnFile)!);
            File.AppendAllText(OwnFile, ev.ToJsonLine() + "\n", new UTF8Encoding(false));
        }
        RefreshFromDisk();
        if (_cloud is { } cloud && _db.GetPlannerTask(taskId) is { } task)
            _ = cloud.PushAsync(task);
    }

    // ─── Reading the shared files ───

    /// <summary>Folds every event added to the shared files since the last read.</summary>
    public void RefreshFromDisk()
    {
        bool changed = false;
        lock (_gate)
        {
            var state = _db.GetAllPlannerTasks().ToDictionary(t => t.Id);
            var touched = new HashSet<Guid>();
            var issues = new List<PlannerSourceIssue>();
            foreach (var (key, path) in SourceFiles())
            {
                var cursor = _db.GetPlannerCursor(key);
                var read = ReadFrom(key, path, cursor);
                foreach (var ev in read.Events)
                {
                    PlannerFolder.Apply(state, ev);
                    touched.Add(ev.TaskId);
                }
                if (read.Issue is not null) issues.Add(read.Issue);
                if (read.SafeCursor != cursor) _db.SetPlannerCursor(key, read.SafeCursor);
            }
            foreach (var id in touched)
            {
                if (!state.TryGetValue(id, out var task)) continue;
                _db.UpsertPlannerTask(task);
                changed = true;
            }
            SourceHealth = new PlannerSourceHealth(issues);
        }
        if (changed) TasksChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Rebuilds the task list from every event in the shared files, whatever their state.</summary>
    public void FullRefold() => Refold(verified: false);

    /// <summary>
    /// Rebuilds the task list from every event, replacing it wholly, but only when every shared
    /// file reads complete; otherwise nothing is written and false is returned.
    /// </summary>
    public bool TryFullRefoldFromVerifiedSources() => Refold(verified: true);

    private bool Refold(bool verified)
    {
        lock (_gate)
        {
            var events = new List<PlannerEvent>();
            var cursors = new List<(string Key, long Cursor)>();
            var issues = new List<PlannerSourceIssue>();
            foreach (var (key, path) in SourceFiles())
            {
                var read = ReadFrom(key, path, 0);
                events.AddRange(read.Events);
                cursors.Add((key, read.SafeCursor));
                if (read.Issue is not null) issues.Add(read.Issue);
            }
            SourceHealth = new PlannerSourceHealth(issues);
            if (verified && issues.Count > 0)
            {
                Logger.Info($"[PlannerSync] full refold refused: {issues.Count} shared Planner file(s) incomplete.");
                return false;
            }

            var state = PlannerFolder.Fold(events);
            foreach (var task in state.Values) _db.UpsertPlannerTask(task);
            // Only a verified rebuild drops tasks no file holds; an incomplete read may simply not
            // have reached their events.
            if (verified)
                foreach (var stale in _db.GetAllPlannerTasks().Where(t => !state.ContainsKey(t.Id)))
                    _db.DeletePlannerTaskHard(stale.Id);
            foreach (var (key, cursor) in cursors) _db.SetPlannerCursor(key, cursor);
        }
        TasksChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>Every person's planner.jsonl under Personel, keyed by its path below the data folder.</summary>
    private IEnumerable<(string Key, string Path)> SourceFiles()
    {
        if (!Directory.Exists(PersonnelFolder)) yield break;
        foreach (var dir in Directory.EnumerateDirectories(PersonnelFolder).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
        {
            var file = Path.Combine(dir, PlannerFileName);
            if (!File.Exists(file)) continue;
            yield return (Path.GetRelativePath(_dataFolder, file).Replace('\\', '/'), file);
        }
    }

    /// <summary>
    /// Reads whole lines from <paramref name="cursor"/> on. The cursor only moves past lines that
    /// were read: an unfinished last line (the file is still arriving) or a line that does not
    /// parse stops the read there and is reported, so it is read again next time.
    /// </summary>
    internal static PlannerFileReadResult ReadFrom(string key, string path, long cursor)
    {
        var events = new List<PlannerEvent>();
        byte[] bytes;
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (fs.Length < cursor)
                return new(key, cursor, events, Issue(key, cursor, "the file is shorter than the point already read"));
            fs.Seek(cursor, SeekOrigin.Begin);
            bytes = new byte[fs.Length - cursor];
            int read = 0;
            while (read < bytes.Length)
            {
                int n = fs.Read(bytes, read, bytes.Length - read);
                if (n == 0) break;
                read += n;
            }
            if (read < bytes.Length) Array.Resize(ref bytes, read);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new(key, cursor, events, Issue(key, cursor, "the file could not be read: " + ex.Message));
        }

        long safe = cursor;
        int start = 0;
        while (start < bytes.Length)
        {
            int end = Array.IndexOf(bytes, (byte)'\n', start);
            if (end < 0)
                return new(key, safe, events, Issue(key, safe, "the last line is unfinished"));
            var line = Encoding.UTF8.GetString(bytes, start, end - start).Trim();
            if (line.Length > 0)
            {
                try { events.Add(PlannerEvent.FromJsonLine(line)); }
                catch (Exception ex) when (ex is JsonException or InvalidDataException)
                {
                    return new(key, safe, events, Issue(key, safe, "a line could not be read: " + ex.Message));
                }
            }
            safe = cursor + end + 1;
            start = end + 1;
        }
        return new(key, safe, events, null);
    }

    private static PlannerSourceIssue Issue(string key, long offset, string reason)
        => new(key, offset, reason, DateTimeOffset.UtcNow);

    /// <summary>Refreshes whenever a shared planner file changes, once the writes settle.</summary>
    public void StartWatching()
    {
        if (_watcher is not null || !Directory.Exists(PersonnelFolder)) return;
        _watchTimer = new Timer(_ =>
        {
            try { RefreshFromDisk(); }
            catch (Exception ex) { Logger.Warn("[PlannerSync] refresh after a file change failed: " + ex.Message); }
        });
        _watcher = new FileSystemWatcher(PersonnelFolder, PlannerFileName)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName,
        };
        FileSystemEventHandler onChange = (_, _) => _watchTimer?.Change(WatchDebounce, Timeout.InfiniteTimeSpan);
        _watcher.Changed += onChange;
        _watcher.Created += onChange;
        _watcher.Renamed += (_, _) => _watchTimer?.Change(WatchDebounce, Timeout.InfiniteTimeSpan);
        _watcher.EnableRaisingEvents = true;
    }

    // ─── Cloud ───

    /// <summary>
    /// Mirrors changes to the cloud from now on. <paramref name="cloudUserName"/> is the owner the
    /// cloud recovery looks for; null means <see cref="CurrentUser"/>.
    /// </summary>
    public void AttachCloudSync(PlannerCloudSync cloud, string? cloudUserName)
    {
        _cloud = cloud;
        _cloudUserName = cloudUserName;
    }

    /// <summary>
    /// Brings back this user's active cloud tasks that no shared file holds, by writing them as
    /// new events. Waits while a shared file is still incomplete: its unread lines may hold them.
    /// </summary>
    public async Task<PlannerRecoveryResult> RecoverMissingCloudTasksAsync(CancellationToken ct)
    {
        if (_cloud is null || !Directory.Exists(_dataFolder))
            return new PlannerRecoveryResult(0, 0, PlannerRecoveryOutcome.SkippedNoCloud);
        RefreshFromDisk();
        if (!SourceHealth.IsComplete)
            return new PlannerRecoveryResult(0, 0, PlannerRecoveryOutcome.DeferredSourceIncomplete);

        var candidates = await _cloud.GetActiveTasksForRecoveryAsync(_cloudUserName ?? CurrentUser, ct).ConfigureAwait(false);
        var known = _db.GetAllPlannerTasks().Select(t => t.Id).ToHashSet();
        int recovered = 0, skipped = 0;
        foreach (var task in candidates)
        {
            if (known.Contains(task.Id)) { skipped++; continue; }
            Write(PlannerEventKind.Create, task.Id, JsonSerializer.SerializeToElement(task, PlannerEvent.JsonOptions),
                task.UpdatedAt != default ? task.UpdatedAt : DateTime.UtcNow);
            recovered++;
        }
        if (recovered > 0) Logger.Info($"[PlannerSync] recovered {recovered} task(s) from the cloud.");
        return new PlannerRecoveryResult(recovered, skipped, PlannerRecoveryOutcome.Completed, candidates.Count);
    }

    /// <summary>Upserts every local task to the cloud, so a write that failed once catches up.</summary>
    public async Task ReconcileAllToCloudAsync(CancellationToken ct)
    {
        if (_cloud is null) return;
        await _cloud.ReconcileAllAsync(_db.GetAllPlannerTasks(), ct).ConfigureAwait(false);
    }

    public void Dispose()
    {
        _watcher?.Dispose();
        _watcher = null;
        _watchTimer?.Dispose();
        _watchTimer = null;
    }
}
