using System.Text.Json;
using System.Text.Json.Nodes;
using Syderio.Data;
using Syderio.Modules.Planner.Models;
using Syderio.Modules.Planner.Services;
using Syderio.Services;
using Xunit;

namespace Syderio.Tests;

public class PlannerTests
{
    private static readonly Guid TaskId = Guid.Parse("11111111-1111-1111-1111-111111111111");
    private static readonly DateTime Monday = new(2026, 3, 2, 8, 0, 0, DateTimeKind.Utc);

    // One event as it travels in a person's planner.jsonl: written as a line and read back.
    private static PlannerEvent Line(PlannerEventKind kind, DateTime at, object payload, string by = "anna")
        => PlannerEvent.FromJsonLine(new PlannerEvent
        {
            Id = Guid.NewGuid(), TaskId = TaskId, Kind = kind, At = at, By = by,
            Payload = JsonSerializer.SerializeToElement(payload, PlannerEvent.JsonOptions),
        }.ToJsonLine());

    private static PlannerEvent Created(DateTime at) => Line(PlannerEventKind.Create, at, new PlannerTask
    {
        Id = TaskId, Title = "Send the Velddrif drawings", ProjectName = "Bergrivier - Velddrif",
        AssignedTo = "Ben", StartBy = new DateOnly(2026, 3, 6), CreatedBy = "anna",
    });

    [Fact]
    public void AddedTaskReadsBackWithItsNotesAndCompletion()
    {
        var state = PlannerFolder.Fold(new[]
        {
            Line(PlannerEventKind.AddNote, Monday.AddHours(2), new PlannerNote("02-Mar", "Called the client", Monday.AddHours(2), "ben")),
            Created(Monday),
            Line(PlannerEventKind.Update, Monday.AddHours(3), new Dictionary<string, object?> { ["status"] = "Completed" }, "ben"),
        });

        var task = state[TaskId];
        Assert.Equal("Send the Velddrif drawings", task.Title);
        Assert.Equal("Bergrivier - Velddrif", task.ProjectName);
        Assert.Equal(new DateOnly(2026, 3, 6), task.StartBy);
        Assert.Equal("Called the client", Assert.Single(task.Notes).Text);
        Assert.Equal(PlannerStatus.Completed, task.Status);
        Assert.Equal(Monday.AddHours(3), task.CompletionDate);
        Assert.Equal("ben", task.MarkedDoneBy);
    }

    [Fact]
    public void DeleteRestoreAndReopenClearTheTerminalStampsAndAnOrphanChangesNothing()
    {
        var restored = PlannerFolder.Fold(new[]
        {
            Created(Monday),
            Line(PlannerEventKind.Delete, Monday.AddHours(1), new { }),
            Line(PlannerEventKind.Restore, Monday.AddHours(2), new { }),
        })[TaskId];
        Assert.Equal(PlannerStatus.New, restored.Status);
        Assert.Null(restored.DeletedAt);

        var reopened = PlannerFolder.Fold(new[]
        {
            Created(Monday),
            Line(PlannerEventKind.Update, Monday.AddHours(1), new Dictionary<string, object?> { ["status"] = "Completed" }),
            Line(PlannerEventKind.Update, Monday.AddHours(2), new Dictionary<string, object?> { ["status"] = "Waiting", ["start_by"] = null }),
        })[TaskId];
        Assert.Equal(PlannerStatus.Waiting, reopened.Status);
        Assert.Null(reopened.CompletionDate);
        Assert.Null(reopened.StartBy);

        // An update for a task no file created is dropped, not queued.
        Assert.Empty(PlannerFolder.Fold(new[] { Line(PlannerEventKind.Update, Monday, new Dictionary<string, object?> { ["title"] = "x" }) }));
    }

    [Fact]
    public void ATaskAddedOnOnePcReadsBackOnAnotherAndItsCompletionComesBack()
    {
        var shared = Path.Combine(Path.GetTempPath(), "syderio-planner-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(shared);
        try
        {
            using var annaDb = new SyderioDatabase(Path.Combine(shared, "anna.db"));
            using var benDb = new SyderioDatabase(Path.Combine(shared, "ben.db"));
            using var anna = new PlannerSync(shared, "anna", annaDb);
            using var ben = new PlannerSync(shared, "ben", benDb);

            var added = anna.CreateTask(" Send the Velddrif drawings ", "Bergrivier - Velddrif", "ben",
                new DateOnly(2026, 3, 6), "Call the client first", notifyAssignee: true);
            ben.RefreshFromDisk();
            ben.RefreshFromDisk();

            var seen = Assert.Single(benDb.GetAllPlannerTasks());
            Assert.Equal((added.Id, "Send the Velddrif drawings", "Bergrivier - Velddrif", "ben", "anna"),
                (seen.Id, seen.Title, seen.ProjectName, seen.AssignedTo, seen.CreatedBy));
            Assert.Equal((new DateOnly(2026, 3, 6), true, new DateOnly(2026, 3, 5)), (seen.StartBy, seen.ReminderRequested, seen.ReminderDate));
            Assert.Equal("Call the client first", Assert.Single(seen.Notes).Text);

            ben.UpdateStatus(seen.Id, PlannerStatus.Completed);
            anna.RefreshFromDisk();
            var done = annaDb.GetPlannerTask(added.Id)!;
            Assert.Equal((PlannerStatus.Completed, "ben", true), (done.Status, done.MarkedDoneBy, done.CompletionDate is not null));
        }
        finally
        {
            Directory.Delete(shared, true);
        }
    }

    [Fact]
    public void AnUnfinishedLineIsReadOnceItArrivesAndBlocksTheVerifiedRefoldMeanwhile()
    {
        var shared = Path.Combine(Path.GetTempPath(), "syderio-planner-" + Guid.NewGuid().ToString("N"));
        var benFile = Path.Combine(shared, "Personel", "ben", "planner.jsonl");
        Directory.CreateDirectory(Path.GetDirectoryName(benFile)!);
        try
        {
            using var db = new SyderioDatabase(Path.Combine(shared, "anna.db"));
            using var anna = new PlannerSync(shared, "anna", db);
            var done = Line(PlannerEventKind.Update, Monday.AddHours(1), new Dictionary<string, object?> { ["status"] = "Completed" }, "ben").ToJsonLine();
            File.WriteAllText(benFile, Created(Monday).ToJsonLine() + "\n" + done[..20]);

            anna.RefreshFromDisk();
            Assert.Equal(PlannerStatus.New, db.GetPlannerTask(TaskId)!.Status);
            Assert.Equal(("Personel/ben/planner.jsonl", "the last line is unfinished"),
                (Assert.Single(anna.SourceHealth.Issues).FileKey, anna.SourceHealth.Issues[0].Reason));
            Assert.False(anna.TryFullRefoldFromVerifiedSources());

            File.AppendAllText(benFile, done[20..] + "\n");
            anna.RefreshFromDisk();
            Assert.True(anna.SourceHealth.IsComplete);
            Assert.Equal(PlannerStatus.Completed, db.GetPlannerTask(TaskId)!.Status);
        }
        finally
        {
            Directory.Delete(shared, true);
        }
    }

    [Fact]
    public async Task AnAddedTaskIsUpsertedToTheCompanysCloudTable()
    {
        Guid alpha = Guid.NewGuid(), ben = Guid.NewGuid(), tenant = Guid.NewGuid();
        var shared = Directory.CreateTempSubdirectory("syderio-planner-").FullName;
        var cloud = new CloudReplies(path => path switch
        {
            "/rest/v1/projects" => $"[{{\"id\":\"{alpha}\",\"name\":\"Alpha\"}}]",
            "/rest/v1/staff" => $"[{{\"profile_id\":\"{ben}\",\"name\":\"Ben\"}}]",
            _ => "[]",
        });
        using var db = new SyderioDatabase(Path.Combine(shared, "anna.db"));
        using var supabase = await cloud.SignedIn(db, Guid.NewGuid());
        using var _ = CloudFake.Tenant(tenant);
        using var planner = new PlannerSync(shared, "anna", db);
        planner.AttachCloudSync(new PlannerCloudSync(supabase), null);

        var task = planner.CreateTask("Send the drawings", "Alpha", "Ben", new DateOnly(2026, 3, 6), null, notifyAssignee: true);

        // The push runs in the background.
        for (int i = 0; i < 500 && !cloud.Seen.Any(s => s.Uri.AbsolutePath == "/rest/v1/planner_tasks"); i++) await Task.Delay(20);
        var (uri, body) = cloud.Seen.Single(s => s.Uri.AbsolutePath == "/rest/v1/planner_tasks");
        Assert.Equal(new Uri(SupabaseClient.SupabaseUrl).Host, uri.Host);
        var row = JsonNode.Parse(body)!.AsArray().Single()!;
        Assert.Equal(new[] { task.Id.ToString(), tenant.ToString(), alpha.ToString(), ben.ToString(), "New", "2026-03-06", "2026-03-05", ben.ToString() },
            new[] { "id", "tenant_id", "project_id", "assigned_to_id", "status", "start_by", "reminder_date", "reminder_user_id" }.Select(k => row[k]!.ToString()));
    }
}
