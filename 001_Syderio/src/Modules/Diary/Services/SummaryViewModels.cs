/*
 * Wraps diary target and visit records in read-only records that derive display values such as a
 * site's name, check-in state and trip distance.
 */
using Syderio.Modules.Diary.Models;

namespace Syderio.Modules.Diary.Services;

public sealed record SiteSummary(
    DiaryTarget Target,
    DiaryUserTarget UserTarget,
    DiarySiteVisit? OpenVisit)
{
    public string DisplayName => !string.IsNullOrWhiteSpace(Target.ShortName) ? Target.ShortName : Target.Name;

    public bool IsCheckedIn => OpenVisit is not null;

    public DateTime? LastVisitedAt => UserTarget.LastVisitedAt;
}

public sealed record LogsheetRow(
    DiarySiteVisit Visit,
    DiaryTarget? Target)
{
    public string SiteName => Target switch
    {
        null => "(unknown site)",
        _ when !string.IsNullOrWhiteSpace(Target.ShortName) => Target.ShortName,
        _ => Target.Name,
    };

    /// <summary>
    /// Null unless both readings exist and EndKm is not below StartKm; for example, a StartKm of
    /// 120.5 and an EndKm of 134 give 13.5.
    /// </summary>
    public double? TripKm =>
        Visit.StartKm is { } s && Visit.EndKm is { } e && e >= s ? e - s : null;

    public DateTime VisitDate => Visit.VisitDate.Date;
}
