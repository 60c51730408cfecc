using Syderio.Modules.Diary.Services;
using Xunit;

namespace Syderio.Tests;

public class DiaryTests
{
    private static string Task(string uid, string name, string start, string? finish, string duration = "PT8H0M0S",
        string extra = "") =>
        $"<Task><UID>{uid}</UID><Name>{name}</Name><WBS>1.{uid}</WBS><Start>{start}</Start>" +
        (finish is null ? "" : $"<Finish>{finish}</Finish>") + $"<Duration>{duration}</Duration>{extra}</Task>";

    [Fact]
    public void ProgrammeImportKeepsWorkTasksWithTheirWorkingDaysAndLinks()
    {
        var xml = "<Project xmlns=\"http://schemas.microsoft.com/project\"><Tasks>" +
                  Task("0", "Whole project", "2026-03-02T08:00:00", "2026-04-30T17:00:00") +
                  Task("1", "Earthworks phase", "2026-03-02T08:00:00", "2026-03-20T17:00:00", extra: "<Summary>1</Summary>") +
                  Task("4", "Excavate", "2026-03-02T08:00:00", "2026-03-03T12:00:00", "PT12H0M0S", "<Critical>1</Critical>") +
                  Task("5", "Pour footings", "2026-03-04T08:00:00", "2026-03-06T17:00:00", "PT24H0M0S",
                      "<PredecessorLink><PredecessorUID>4</PredecessorUID></PredecessorLink><PredecessorLink><PredecessorUID>9</PredecessorUID></PredecessorLink>") +
                  Task("6", "Footings signed off", "20260306T170000", "20260306T170000", "PT0H0M0S", "<Milestone>1</Milestone>") +
                  Task("7", "No finish date", "2026-03-09T08:00:00", null) +
                  "</Tasks></Project>";

        var activities = MsProjectXmlParser.Parse(xml);

        Assert.Equal(new[] { "4", "5", "6" }, activities.Select(a => a.ActivityId));
        var excavate = activities[0];
        Assert.Equal(2, excavate.DurationDays);                      // 12 working hours round up to 2 days
        Assert.True(excavate.IsCritical);
        Assert.Null(excavate.PredecessorsRaw);
        Assert.Equal("{\"4\",\"9\"}", activities[1].PredecessorsRaw);
        Assert.Equal(3, activities[1].DurationDays);
        Assert.True(activities[2].IsMilestone);
        Assert.Equal(0, activities[2].DurationDays);
        Assert.Equal(new DateTime(2026, 3, 6, 17, 0, 0), activities[2].FinishDate);
        Assert.All(activities, a => Assert.Equal(Guid.Empty, a.Id));
        Assert.Equal("1.5", activities[1].WbsCode);

        Assert.Throws<InvalidOperationException>(() => MsProjectXmlParser.Parse("<Schedule/>"));
    }

    [Fact]
    public async Task TheEmailedSidecarIsNotReadAsEmptyWhileAnotherProgramHoldsIt()
    {
        var folder = Directory.CreateTempSubdirectory("diary-emailed").FullName;
        try
        {
            var sent = new EmailedSidecar.Entry("2026-05-04T09:00:00Z", "1152921504", "PC1");
            await EmailedSidecar.WriteAsync(folder, new() { ["r1"] = sent });

            using (new FileStream(Path.Combine(folder, ".syderio-emailed.json"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                await Assert.ThrowsAnyAsync<IOException>(() => EmailedSidecar.ReadAsync(folder));

            Assert.Equal(sent, (await EmailedSidecar.ReadAsync(folder))["r1"]);
        }
        finally { Directory.Delete(folder, true); }
    }
}
