/*
 * Declares folder health states, issue codes, severities and the HealthRule delegate that turns a
 * HealthContext into issues.
 */
using System.Collections.Generic;

namespace Syderio.Modules.FloSync.Services
{
    public enum FolderHealth
    {
        Problem = 0,
        Paused = 1,
        Syncing = 2,
        UpToDate = 3,
        NotChecked = 4
    }

    public static class HealthCodes
    {
        public const string OutOfDate = "out-of-date";
        public const string TakeoverProblem = "takeover-problem";
        public const string CloudNotSyncing = "cloud-not-syncing";
        public const string LettingGo = "letting-go";
        public const string NoFolders = "no-folders";
        public const string LocksNotActive = "locks-not-active";
    }

    /// <summary>
    /// A rule may yield any number of pairs, including none. The elements are unnamed, so callers
    /// read them as Item1, a string, and Item2, the HealthIssue.
    /// </summary>
    public delegate IEnumerable<(string, HealthIssue)> HealthRule(HealthContext context);

    public enum HealthSeverity
    {
        Warning = 0,
        Error = 1
    }
}
