using Syderio.Data;
using Syderio.Models;
using Xunit;

namespace Syderio.Tests;

public sealed class SyderioDatabaseTests : IDisposable
{
    private const string Day = "2026-03-02";
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "syderio-db-" + Guid.NewGuid().ToString("N"));
    private string DbPath => Path.Combine(_folder, "syderio.db");

    public SyderioDatabaseTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, true);

    private static DateTime At(int hour, int minute) => new(2026, 3, 2, hour, minute, 0);

    private static TimeBlock Block(int fromHour, int fromMinute, int toHour, int toMinute, string? project, bool confirmed = false) => new()
    {
        Date = Day, StartTime = At(fromHour, fromMinute), EndTime = At(toHour, toMinute),
        ProjectName = project, Confidence = confirmed ? "Manual" : "Auto", IsConfirmed = confirmed
    };

    [Fact]
    public void GivesBackTheBlocksAndActivitiesTheTimesheetStored()
    {
        using (var db = new SyderioDatabase(DbPath))
        {
            db.InsertActivity(new ActivityRecord
            {
                Timestamp = At(9, 5), Date = Day, ProcessName = "WINWORD", WindowTitle = "Plan.docx - Word",
                Detail = "[Word] Plan.docx", ProjectName = "Alpha", Confidence = "Auto"
            });
            db.InsertBlock(Block(9, 0, 9, 15, "Alpha", confirmed: true));
        }

        using var reopened = new SyderioDatabase(DbPath);
        var block = Assert.Single(reopened.GetBlocksForDate(Day));
        Assert.Equal((At(9, 0), At(9, 15), "Alpha", true), (block.StartTime, block.EndTime, block.ProjectName, block.IsConfirmed));
        var activity = Assert.Single(reopened.GetActivitiesForDate(Day));
        Assert.Equal((At(9, 5), "WINWORD", "Plan.docx - Word", "[Word] Plan.docx", "Alpha", "Auto"),
            (activity.Timestamp, activity.ProcessName, activity.WindowTitle, activity.Detail, activity.ProjectName, activity.Confidence));
    }

    [Fact]
    public void ATimeRangeAcrossMidnightGivesTheActivitiesOfBothDays()
    {
        using var db = new SyderioDatabase(DbPath);
        db.InsertActivity(new ActivityRecord { Timestamp = At(23, 50), Date = Day, ProcessName = "WINWORD" });
        db.InsertActivity(new ActivityRecord { Timestamp = new DateTime(2026, 3, 3, 0, 10, 0), Date = "2026-03-03", ProcessName = "EXCEL" });

        Assert.Equal(new[] { "WINWORD", "EXCEL" },
            db.GetActivitiesForTimeRange(At(23, 45), new DateTime(2026, 3, 3, 0, 15, 0)).Select(a => a.ProcessName));
    }

    [Fact]
    public void ARebuildReplacesOnlyTheAutomaticLayerAndARangeDeleteKeepsTouchingBlocks()
    {
        using var db = new SyderioDatabase(DbPath);
        db.InsertBlock(Block(9, 0, 9, 15, "Alpha", confirmed: true));
        db.InsertBlock(Block(9, 15, 9, 30, "Beta"));
        db.InsertBlock(Block(9, 30, 9, 45, "Delta"));
        var beta = db.GetBlocksForDate(Day).Single(b => b.ProjectName == "Beta");

        db.ReplaceUnconfirmedBlocks(Day, new List<TimeBlock> { Block(9, 15, 9, 30, "Gamma") });

        var blocks = db.GetBlocksForDate(Day);
        Assert.Equal(new[] { "Alpha", "Gamma" }, blocks.Select(b => b.ProjectName));
        // The rebuilt slot continues the old block's line in the decision history.
        Assert.Equal(beta.LogicalBlockId, blocks[1].LogicalBlockId);
        Assert.Equal(new[] { "Beta", "Gamma" }, db.GetTimeBlockAllocationHistory(Day)
            .Where(h => h.LogicalBlockId == beta.LogicalBlockId).Select(h => h.ProjectName));

        db.DeleteBlocksInRange(Day, At(9, 15), At(10, 0));
        Assert.Equal("Alpha", Assert.Single(db.GetBlocksForDate(Day)).ProjectName);
    }

    [Fact]
    public void ADraggedBlockCutsTheBlockItLandsOnAndLeavesItsOldPlace()
    {
        using var db = new SyderioDatabase(DbPath);
        db.InsertBlock(Block(9, 0, 10, 0, "Alpha"));
        db.InsertBlock(Block(11, 0, 11, 15, "Beta"));
        var moved = db.GetBlocksForDate(Day).Single(b => b.ProjectName == "Beta");
        long oldId = moved.Id;
        (moved.StartTime, moved.EndTime) = (At(9, 15), At(9, 30));

        db.ReplaceBlockAndOverwriteOverlaps(oldId, moved, null);

        Assert.Equal(new[] { ("Alpha", At(9, 0), At(9, 15)), ("Beta", At(9, 15), At(9, 30)), ("Alpha", At(9, 30), At(10, 0)) },
            db.GetBlocksForDate(Day).Select(b => (b.ProjectName ?? "", b.StartTime, b.EndTime)));
    }
}
