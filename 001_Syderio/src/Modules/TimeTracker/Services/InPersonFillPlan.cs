using System;

namespace Syderio.Modules.TimeTracker.Services
{
    /// <summary>One gap in an in-person pass: the meeting that fills it and the
    /// clock window it fills.</summary>
    public sealed record InPersonFillPlan(MeetingCalendarEvent Item, DateTime Start, DateTime End);
}
