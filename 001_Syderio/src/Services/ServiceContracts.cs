/*
 * Declares small shared contracts: a cutoff policy for workflow audit retention, several choice
 * and outcome enums, and string codes for where shared data came from.
 */
using System;

namespace Syderio.Services
{
    public interface ILocalWorkflowAuditRetentionPolicy
    {
        /// <summary>
        /// Takes the current time as an argument instead of reading the clock, so the cutoff
        /// depends only on the value passed in.
        /// </summary>
        DateTimeOffset GetCutoffUtc(DateTimeOffset nowUtc);
    }

    public enum ParallelDropChoice { Replace, BookBoth, Cancel }

    public enum PrivateWorkTreatment { Unpaid, Paid, MakeUp }

    /// <summary>Where shared data came from.</summary>
    public static class SharedDataSources
    {
        public const string Live = "live";
        public const string Cache = "cache";
        public const string None = "none";
    }

    public enum ShortcutOutcome { Renamed, NotOurs, NameTaken, NoPermission, Failed }

    public enum StartupRunAction { None, Write, Remove }

    public enum TimeBlockDecisionMetricBucket { LegacyUnknown, NoTouch, Accepted, Correction }
}
