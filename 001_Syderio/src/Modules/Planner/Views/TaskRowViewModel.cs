/*
 * Wraps a PlannerTask for one list row and derives display text, an overdue flag and a sort key
 * from the task on every read. Only StageShort is stored on the row and raises PropertyChanged, so
 * other properties show task changes only after a rebind. The comparer orders rows by its own
 * rank, then start date, then creation time.
 */
using System.ComponentModel;
using Syderio.Modules.Planner.Models;

namespace Syderio.Modules.Planner.Views;

public sealed class PlannerTaskRow : INotifyPropertyChanged
{
    private string _stageShort = "";

    public PlannerTask Task { get; }
    public PlannerTaskRow(PlannerTask t) { Task = t; }

    public Guid   Id          => Task.Id;
    public string Title       => Task.Title;
    public string ProjectName => Task.ProjectName;
    public string AssignedTo    => Task.AssignedTo;
    public string AssignedDisplay => Task.AssignedTo ?? "Unassigned";
    public PlannerStatus Status => Task.Status;
    public DateOnly? StartBy   => Task.StartBy;
    public string DueDisplay => Task.StartBy?.ToString("dd-MMM-yyyy") ?? "-";
    public string NotePreview
    {
        get
        {
            // The first entry in Notes is the one previewed, and an empty list gives "No notes.".
            var last = Task.Notes.FirstOrDefault();
            return last == null ? "No notes." : $"{last.Date}: {last.Text}";
        }
    }
    public List<PlannerNote> Notes => Task.Notes;

    /// <summary>
    /// A start date strictly before today counts, so a task starting today is not overdue.
    /// </summary>
    public bool IsOverdue =>
        Task.StartBy is { } d &&
        d < DateOnly.FromDateTime(DateTime.Today) &&
        Task.Status != PlannerStatus.Completed &&
        Task.Status != PlannerStatus.Deleted;

    public string StatusBadgeText => IsOverdue ? "OVERDUE" : Task.Status == PlannerStatus.New ? "NEW" : Task.Status.ToString().ToUpper();

    /// <summary>
    /// An overdue Waiting task gets 0 and sorts ahead of every New task.
    /// </summary>
    public int StatusSortKey =>
        IsOverdue                              ? 0 :
        Task.Status == PlannerStatus.New       ? 1 :
        Task.Status == PlannerStatus.Waiting   ? 2 :
        Task.Status == PlannerStatus.Completed ? 3 : 4;

    public string StageShort
    {
        get => _stageShort;
        set { if (_stageShort == value) return; _stageShort = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StageShort))); }
    }

    public event PropertyChangedEventHandler PropertyChanged;
}

internal sealed class PlannerTaskRowComparer : System.Collections.IComparer
{
    public int Compare(object a, object b)
    {
        // Both arguments are cast directly, so any object that is not a PlannerTaskRow throws
        // InvalidCastException.
        var x = (PlannerTaskRow)a; var y = (PlannerTaskRow)b;
        int cmp = Rank(x).CompareTo(Rank(y));
        if (cmp != 0) return cmp;
        // Dated rows come before undated ones, and equal dates or two undated rows fall through to
        // creation time.
        if (x.Task.StartBy is { } dx && y.Task.StartBy is { } dy) { cmp = dx.CompareTo(dy); if (cmp != 0) return cmp; }
        else if (x.Task.StartBy != null) return -1;
        else if (y.Task.StartBy != null) return 1;
        return x.Task.CreatedAt.CompareTo(y.Task.CreatedAt);
    }
    /// <summary>
    /// Unlike StatusSortKey, New outranks overdue here, so an overdue New task gets 0, and
    /// Completed and Deleted rows share rank 3.
    /// </summary>
    private static int Rank(PlannerTaskRow r) =>
        r.Task.Status == PlannerStatus.New ? 0 :
        r.IsOverdue                        ? 1 :
        r.Task.Status == PlannerStatus.Waiting ? 2 : 3;
}
