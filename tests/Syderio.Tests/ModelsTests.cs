using Syderio.Models;
using Syderio.Modules.AiAssistant.Models;
using Xunit;

namespace Syderio.Tests;

public class ModelsTests
{
    [Fact]
    public void OnlyAnExplicitMeetingLaneIsTheMeetingLane()
    {
        Assert.Equal("meeting", TimeBlockLane.Normalize(" Meeting "));
        Assert.Equal("main", TimeBlockLane.Normalize(null));
        Assert.Equal("main", TimeBlockLane.Normalize("side"));
        Assert.True(TimeBlockLane.Same(null, "MAIN"));
        Assert.False(new TimeBlock { Lane = null }.IsMeetingLane);
        Assert.True(new TimeBlock { Lane = "MEETING" }.IsMeetingLane);
    }

    [Fact]
    public void FilingTreeOutlineIndentsSubfoldersAndCountsFiles()
    {
        var root = new FilingTreeNode { Name = "Sample", FileCount = 2 };
        var admin = new FilingTreeNode { Name = "Admin", FileCount = 1 };
        admin.Children.Add(new FilingTreeNode { Name = "Letters" });
        root.Children.Add(admin);

        Assert.Equal("Sample/ (2 files)\n  Admin/ (1 file)\n    Letters/\n", root.ToOutline(0));
    }
}
