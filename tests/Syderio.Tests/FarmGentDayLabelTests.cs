using Syderio.Modules.FarmGent.Services;
using Xunit;

namespace Syderio.Tests;

public class FarmGentDayLabelTests
{
    [Fact]
    public void LabelsTodayYesterdayAndOlderDays()
    {
        Assert.Equal("Today", FarmGentDayLabel.DayLabel("2026-03-05", "2026-03-05"));
        Assert.Equal("Yesterday", FarmGentDayLabel.DayLabel("2026-02-28", "2026-03-01"));
        Assert.Equal("Wed 4/3", FarmGentDayLabel.DayLabel("2026-03-04", "2026-03-06"));
    }

    [Fact]
    public void LateUtcTimestampBelongsToTheNextSastDay()
    {
        Assert.Equal("2026-03-06", FarmGentDayLabel.SastDayOf("2026-03-05T23:30:00"));
        Assert.Null(FarmGentDayLabel.SastDayOf("not a time"));
    }

    [Fact]
    public void OnlyTheOwnerEditsOlderDaysAndNobodyEditsTheFuture()
    {
        var today = new DateOnly(2026, 3, 5);
        var me = Guid.NewGuid();
        Assert.True(FarmGentDayLabel.CanEditEntry(today.AddDays(-1), today, false, true, me, me));
        Assert.False(FarmGentDayLabel.CanEditEntry(today.AddDays(-2), today, false, true, me, me));
        Assert.True(FarmGentDayLabel.CanEditEntry(today.AddDays(-2), today, true, true, null, me));
        Assert.False(FarmGentDayLabel.CanEditEntry(today.AddDays(1), today, true, true, null, me));
        Assert.False(FarmGentDayLabel.CanEditEntry(today, today, false, true, Guid.NewGuid(), me));
    }
}
