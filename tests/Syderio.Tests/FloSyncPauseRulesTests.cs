using Syderio.Modules.FloSync.Services;
using Xunit;

namespace Syderio.Tests;

public class FloSyncPauseRulesTests
{
    [Fact]
    public void ChangingAPauseNeverRunsPastTwoDaysFromItsStart()
    {
        var start = new DateTime(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc);
        var pause = FloSyncPauseRules.New(FloSyncPauseLength.OneHour, start, " anna ");
        Assert.Equal(start.AddHours(1), pause.UntilUtc);
        Assert.Equal("anna", pause.By);

        var changed = FloSyncPauseRules.Change(pause, FloSyncPauseLength.TwoDays, start.AddHours(23), "anna");
        Assert.Equal(start, changed.SinceUtc);
        Assert.Equal(start.AddDays(2), changed.UntilUtc);
    }
}
