using System;
using System.Collections.Generic;
using System.Linq;
using Syderio.Models;

namespace Syderio.Services;

/// <summary>
/// Red (Unallocated) time only stands for time nobody booked: where the clock is already booked,
/// on this machine or another, the red time under it is dropped so the same minutes are not
/// written twice.
/// </summary>
public static class UnallocatedTrim
{
    /// <summary>An Unallocated line: closed time with no project.</summary>
    public static bool IsRed(TimeBlock block)
        => !block.IsIdle && TimeBlockPolicy.IsUnallocatedProjectName(block.ProjectName);

    /// <summary>A line booked to a project (private work included).</summary>
    public static bool IsBooked(TimeBlock block)
        => !block.IsIdle && !IsRed(block) && TimeBlockPolicy.HasTimesheetProject(block);

    /// <summary>
    /// The red blocks less every stretch that booked time covers. A block nothing covers comes back
    /// as the same instance; a covered one comes back as copies of its uncovered pieces, or not at all.
    /// </summary>
    public static List<TimeBlock> DropUnderBooked(IEnumerable<TimeBlock> red, IEnumerable<TimeBlock> booked)
    {
        var cover = booked.Where(IsBooked).Select(b => (b.StartTime, b.EndTime))
            .Where(c => c.EndTime > c.StartTime).OrderBy(c => c.StartTime).ToList();
        var result = new List<TimeBlock>();
        foreach (var block in red)
        {
            var over = cover.Where(c => c.StartTime < block.EndTime && c.EndTime > block.StartTime).ToList();
            if (over.Count == 0) { result.Add(block); continue; }

            var pos = block.StartTime;
            foreach (var (start, end) in over)
            {
                if (start > pos) result.Add(Piece(block, pos, start));
                if (end > pos) pos = end;
            }
            if (pos < block.EndTime) result.Add(Piece(block, pos, block.EndTime));
        }
        return result;
    }

    private static TimeBlock Piece(TimeBlock block, DateTime start, DateTime end)
    {
        var piece = TimesheetSync.CloneBlock(block);
        piece.StartTime = start;
        piece.EndTime = end;
        return piece;
    }
}
