/*
 * Decides whether the reallocate button appears. A showing notice forces it on. Otherwise the user
 * needs AI access and at least one block that still needs allocating or is an unbooked suggestion,
 * and that block is not idle, extra time, a user decision or a meeting.
 */
using System.Collections.Generic;
using System.Linq;
using Syderio.Models;

#nullable disable
namespace Syderio.Services;

public static class ReallocateButtonPolicy
{
    public static bool ShouldShow(IEnumerable<TimeBlock> blocks, bool canUseAi, bool noticeShowing)
    {
        if (noticeShowing) return true;
        if (!canUseAi || blocks is null) return false;
        return blocks.Any(IsOpenForAi);
    }

    public static bool IsOpenForAi(TimeBlock block) =>
        !block.IsIdle
        && !block.IsAdditionalTime
        && !TimeBlockPolicy.IsUserTimesheetDecision(block)
        && !TimeBlockLane.IsMeeting(TimeBlockPolicy.EffectiveLane(block))
        && (TimeBlockPolicy.NeedsUserAllocation(block) || TimeBlockPolicy.IsUnbookedSuggestion(block));
}
