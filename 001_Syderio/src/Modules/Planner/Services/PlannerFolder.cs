/*
 * Folds planner events into a dictionary of tasks keyed by task id. Fold sorts the events and
 * feeds each one to Apply, which switches on the event kind. For every kind except Create, Apply
 * looks up the existing task, changes a clone of it, and stores the clone back under the same key.
 * Update events route their JSON payload through ApplyUpdateDelta. Events whose task is not
 * already in the state are dropped.
 */
using System.IO;
using System.Text.Json;
using Syderio.Modules.Planner.Models;

namespace Syderio.Modules.Planner.Services;

/// <summary>
/// Pure fold: applies an ordered sequence of events to a projection state, producing
/// the current task list. No IO, no randomness, deterministic. This is the single way
/// every machine computes the same shared state from the same events.
/// </summary>
public static class PlannerFolder
{
    /// <summary>Fold an unordered event set into a fresh state. Events are applied in (At, Id) order.</summary>
    public static Dictionary<Guid, PlannerTask> Fold(IEnumerable<PlannerEvent> events)
    {
        // Sorting by At and then Id makes the result independent of input order. For two events
        // with the same At, the one with the smaller Id is applied first, so the larger Id wins
        // any field both events set.
        var ordered = events.OrderBy(e => e.At).ThenBy(e => e.Id).ToList();
        var state = new Dictionary<Guid, PlannerTask>();
        foreach (var ev in ordered)
            Apply(state, ev);
        return state;
    }

    /// <summary>Apply a single event to <paramref name="state"/> in place.</summary>
    public static void Apply(Dictionary<Guid, PlannerTask> state, PlannerEvent ev)
    {
        // A kind not listed here leaves the state unchanged.
        switch (ev.Kind)
        {
            case PlannerEventKind.Create:
            {
                // A second Create for the same TaskId overwrites the earlier task entirely. A
                // payload that deserializes to null throws and aborts the whole Fold.
                var task = JsonSerializer.Deserialize<PlannerTask>(ev.Payload,
                               PlannerEvent.JsonOptions)
                           ?? throw new InvalidDataException("Create payload null");
                task.UpdatedAt = ev.At;
                state[ev.TaskId] = task;
                break;
            }

            case PlannerEventKind.Update:
            {
                // An Update sorted before its Create is dropped here as well, not only one that
                // follows a delete.
                if (!state.TryGetValue(ev.TaskId, out var existing)) return; // orphan: task was deleted
                // The edit goes to a clone, which then replaces the dictionary entry, rather than
                // to the stored object itself.
                var updated = existing.Clone();
                ApplyUpdateDelta(updated, ev);
                updated.UpdatedAt = ev.At;
                state[ev.TaskId] = updated;
                break;
            }

            case PlannerEventKind.AddNote:
            {
                if (!state.TryGetValue(ev.TaskId, out var existing)) return;
                var updated = existing.Clone();
                var note = JsonSerializer.Deserialize<PlannerNote>(ev.Payload,
                    PlannerEvent.JsonOptions);
                // New notes go to the front, so the list reads newest first. A null note still
                // bumps UpdatedAt.
                if (note is not null) updated.Notes.Insert(0, note);
                updated.UpdatedAt = ev.At;
                state[ev.TaskId] = updated;
                break;
            }

            case PlannerEventKind.Delete:
            {
                if (!state.TryGetValue(ev.TaskId, out var existing)) return;
                var updated = existing.Clone();
                // Deletion is soft: the task stays in the state, so a later Restore or Update
                // still finds it.
                updated.Status = PlannerStatus.Deleted;
                updated.DeletedAt = ev.At;
                updated.DeletedBy = ev.By;
                updated.UpdatedAt = ev.At;
                state[ev.TaskId] = updated;
                break;
            }

            case PlannerEventKind.Restore:
            {
                if (!state.TryGetValue(ev.TaskId, out var existing)) return;
                var updated = existing.Clone();
                // Restore returns the task to New and clears both the deletion fields and the
                // completion fields.
                updated.Status = PlannerStatus.New;
                updated.DeletedAt = null;
                updated.DeletedBy = null;
                updated.CompletionDate = null;
                updated.MarkedDoneBy = null;
                updated.UpdatedAt = ev.At;
                state[ev.TaskId] = updated;
                break;
            }
        }
    }

    private static void ApplyUpdateDelta(PlannerTask task, PlannerEvent ev)
    {
        // Only properties present in the payload change, and unrecognised names are ignored.
        // Properties are applied in payload order.
        foreach (var prop in ev.Payload.EnumerateObject())
        {
            switch (prop.Name)
            {
                case "title":
                    // A JSON null title keeps the current title, while a null project_name clears
                    // it.
                    task.Title = prop.Value.GetString() ?? task.Title;
                    break;

                case "project_name":
                    task.ProjectName = prop.Value.GetString();
                    break;

                case "assigned_to":
                    task.AssignedTo = prop.Value.ValueKind == JsonValueKind.Null
                        ? null
                        : prop.Value.GetString();
                    break;

                case "start_by":
                    // A null or empty string clears the date. Any other text goes to
                    // DateOnly.Parse, which throws if the text is not a date.
                    task.StartBy = prop.Value.ValueKind == JsonValueKind.Null ||
                                   string.IsNullOrEmpty(prop.Value.GetString())
                        ? null
                        : DateOnly.Parse(prop.Value.GetString()!);
                    break;

                case "status":
                    // The status name is matched case-insensitively and a JSON null becomes New.
                    // Completed stamps the completion fields from the event, New and Waiting clear
                    // the completion and deletion fields, and any other status leaves them
                    // unchanged.
                    task.Status = Enum.Parse<PlannerStatus>(
                        prop.Value.GetString() ?? "New", ignoreCase: true);
                    if (task.Status == PlannerStatus.Completed)
                    {
                        task.CompletionDate = ev.At;
                        task.MarkedDoneBy = ev.By;
                    }
                    else if (task.Status is PlannerStatus.New or PlannerStatus.Waiting)
                    {
                        task.CompletionDate = null;
                        task.MarkedDoneBy = null;
                        task.DeletedAt = null;
                        task.DeletedBy = null;
                    }
                    break;

                case "reminder_date":
                    task.ReminderDate = prop.Value.ValueKind == JsonValueKind.Null ||
                                        string.IsNullOrEmpty(prop.Value.GetString())
                        ? null
                        : DateOnly.Parse(prop.Value.GetString()!);
                    break;

                case "reminder_requested":
                    task.ReminderRequested = prop.Value.GetBoolean();
                    break;

                case "notes":
                    // A notes property replaces the whole note list. A JSON null keeps the
                    // existing list.
                    task.Notes = JsonSerializer.Deserialize<List<PlannerNote>>(
                        prop.Value, PlannerEvent.JsonOptions) ?? task.Notes;
                    break;
            }
        }
    }
}
