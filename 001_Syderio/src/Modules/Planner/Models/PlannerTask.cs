using System;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Modules.Planner.Models
{
    /// <summary>
    /// One shared Planner task, as folded from the events and stored in the PlannerTasks table.
    /// Written into a Create event's payload with PlannerEvent.JsonOptions, so the JSON names are
    /// the snake-case forms of these properties.
    /// </summary>
    public sealed class PlannerTask
    {
        public Guid Id { get; set; }
        public Guid TenantId { get; set; }
        public string? ProjectName { get; set; }
        public string Title { get; set; } = "";
        public string? AssignedTo { get; set; }
        public DateOnly? StartBy { get; set; }
        public PlannerStatus Status { get; set; } = PlannerStatus.New;

        /// <summary>Newest first.</summary>
        public List<PlannerNote> Notes { get; set; } = new();

        public DateTime CreatedAt { get; set; }
        public string? CreatedBy { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime? CompletionDate { get; set; }
        public string? MarkedDoneBy { get; set; }
        public DateTime? DeletedAt { get; set; }
        public string? DeletedBy { get; set; }
        public DateOnly? ReminderDate { get; set; }
        public bool ReminderRequested { get; set; }

        /// <summary>
        /// A copy with its own notes list; the notes themselves are records and are shared.
        /// </summary>
        public PlannerTask Clone()
        {
            var copy = (PlannerTask)MemberwiseClone();
            copy.Notes = Notes.ToList();
            return copy;
        }
    }
}
