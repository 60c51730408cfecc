/*
 * Plain data types describing one day of tracked time: each TallyDay holds time slivers,
 * per-project totals and hour sums, all set by the code that fills them in.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Syderio.Modules.Tally.Services
{
    public class TallySliver
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        /// <summary>
        /// Derived from Start and End on every read, so 09:00 to 10:30 gives 1.5 Hours; an End
        /// before Start yields a negative value.
        /// </summary>
        public TimeSpan Duration => End - Start;
        public double Hours => Duration.TotalHours;

        public string ProjectName { get; set; }
        public string Confidence { get; set; } = "Unknown";
        public bool IsIdle { get; set; }

        public string AppTag { get; set; } = "";

        public string Signal { get; set; } = "";
        public bool IsAppTime => !string.IsNullOrEmpty(Signal);
        /// <summary>
        /// A name of only spaces counts as unallocated, while IsAppTime treats any non-empty Signal
        /// as app time.
        /// </summary>
        public bool IsAllocated => !string.IsNullOrWhiteSpace(ProjectName);

        public string Label { get; set; } = "";
        public string Color { get; set; } = "#6B7280";
        public bool IsTimesheetLocked { get; set; }

        /// <summary>
        /// Get-only but mutable: callers add IDs to this empty list.
        /// </summary>
        public List<long> ActivityIds { get; } = new();
    }

    /// <summary>
    /// One project's share of a day, for the ring and its legend.
    /// </summary>
    public class TallyProject
    {
        public string Name { get; set; } = "";
        public string Color { get; set; } = "#6B7280";
        public double Hours { get; set; }
    }

    public class TallyDay
    {
        public string Date { get; set; } = "";
        public List<TallySliver> Slivers { get; } = new();
        public List<TallyProject> Projects { get; } = new();
        /// <summary>
        /// Stored totals, not computed from Slivers, so they must be kept in step by whoever fills
        /// the day.
        /// </summary>
        public double TotalHours { get; set; }
        public double AllocatedHours { get; set; }
        public double UnallocatedHours { get; set; }
        public double IdleHours { get; set; }
        public DateTime DayStart { get; set; }
        public DateTime DayEnd { get; set; }
    }
}
