namespace Syderio.Modules.Planner.Models
{
    /// <summary>
    /// What a planner event did to an item.
    /// </summary>
    public enum PlannerEventKind { Create, Update, AddNote, Delete, Restore }

    /// <summary>
    /// Three destinations and a Deleted escape state.
    /// </summary>
    public enum PlannerStatus { New, Waiting, Completed, Deleted }
}
