/*
 * Moves one folder through a takeover, one observation at a time. It waits until letting go is
 * reported done, adds the folder, follows the join until it is calm, and then confirms the first
 * scan after switching to send-receive. Step is the only public method and returns a new state
 * copy, an action, a label and a ShownAgain flag. Timers and the consecutive-check counter exist
 * only in that state, so the returned state has to be passed into the next call. Source folders
 * branch to Source and Done folders to AfterSwitch, while WithActivity chooses what the status row
 * shows.
 */
namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The join motor, as reachable states and the question "what next".
/// </summary>
public static class TakeoverJoinMachine
{
    /// <summary>
    /// Neither the join nor the check after the switch can finish within MinJoinTime of its start
    /// (JoinStartedUtc or DoneUtc). A status read right after adding or switching the folder is
    /// therefore never final.
    /// </summary>
    public static readonly TimeSpan MinJoinTime = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan DefaultLetGoWait = TimeSpan.FromMinutes(2);
    /// <summary>
    /// These and SettledLocalPercent form the fallback finish for folders that never report idle.
    /// The folder must be joined for an hour, need nothing for twenty unbroken minutes and hold at
    /// least 95% of the global files locally.
    /// </summary>
    public static readonly TimeSpan SettledJoinAge = TimeSpan.FromMinutes(60);
    public static readonly TimeSpan SettledNothingNeededFor = TimeSpan.FromMinutes(20);
    public static readonly TimeSpan StuckDeletesFor = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Counts consecutive passing checks. Any failing check resets the count to 0, so finishing
    /// needs two passing checks in a row.
    /// </summary>
    public const int CalmChecksNeeded = 2;
    public const int SettledLocalPercent = 95;

    public const string ReasonFirstScan = "the first scan after the switch";
    public const string ReasonSourceAway = "waiting for the owner's PC to connect";
    public const string ReasonCopyOpen = "a kept copy is open in a program";
    public const string ReasonFileList = "waiting for the full file list of the owner's PC";
    public const string ReasonLastCheck = "one last check";
    public const string ReasonBusy = "Syncthing is tidying up";

    public static JoinStep Step(TakeoverFolderState s, JoinObservation o)
    {
        // While letting go is not done and configuring is not allowed, the state parks in
        // LettingGo. LetGoUtc is cleared so the wait below is timed from the first step that gets
        // past this check.
        if (!o.LetGoDone && !s.MayConfigure)
        {
            return new JoinStep(
                s with { Phase = TakeoverPhase.LettingGo, LetGoUtc = null, StableChecks = 0 },
                JoinAction.None,
                "Letting Resilio go",
                ShownAgain: false);
        }

        // LetGoUtc is stamped once and then kept. Example: with a LetGoWait of 2 minutes and
        // LetGoUtc at 10:00, a step at 10:01 still waits and a step at 10:02 goes on.
        var j = s.LetGoUtc is null ? s with { LetGoUtc = o.NowUtc } : s;
        if ((j.Phase == TakeoverPhase.LettingGo || !j.MayConfigure)
            && o.NowUtc - j.LetGoUtc!.Value < o.LetGoWait)
        {
            return new JoinStep(
                j with { Phase = TakeoverPhase.LettingGo, StableChecks = 0 },
                JoinAction.None,
                "Waiting for Resilio to let go",
                ShownAgain: false);
        }

        if (o.IsSource)
        {
            return Source(j, o);
        }

        // A Done folder stays put once ScanSettled is set. Until then AfterSwitch watches the
        // first scan after the switch.
        if (j.Phase == TakeoverPhase.Done)
        {
            return j.ScanSettled
                ? new JoinStep(j, JoinAction.None, "done", ShownAgain: false)
                : AfterSwitch(j, o);
        }

        // The folder is added only once the source is ready. AddFolder is returned on every step
        // until the observation reports the folder configured, and the ?? operators keep the first
        // join start times.
        if (!o.FolderConfigured)
        {
            if (!o.SourceReady)
            {
                return new JoinStep(
                    j with
                    {
                        Phase = TakeoverPhase.WaitingForSource,
                        StableChecks = 0,
                        Activity = JoinActivity.None,
                        ScanPercent = -1,
                        Reason = ""
                    },
                    JoinAction.None,
                    "Waiting for the owner's PC",
                    ShownAgain: false);
            }

            return new JoinStep(
                j with
                {
                    Phase = TakeoverPhase.Joining,
                    JoinStartedUtc = j.JoinStartedUtc ?? o.NowUtc,
                    JoinStartedLocal = j.JoinStartedLocal ?? o.NowUtc.ToLocalTime(),
                    StableChecks = 0,
                    Problem = "",
                    Activity = JoinActivity.None,
                    ScanPercent = -1,
                    Reason = ""
                },
                JoinAction.AddFolder,
                "Checking",
                ShownAgain: false);
        }

        // Receive-only folders keep their current phase and others are pulled back to Joining. The
        // join start is fixed on first use, and the MinJoinTime and SettledJoinAge checks measure
        // from it.
        var pace = j with
        {
            Phase = j.IsReceiveOnly ? j.Phase : TakeoverPhase.Joining,
            JoinStartedUtc = j.JoinStartedUtc ?? o.NowUtc,
            JoinStartedLocal = j.JoinStartedLocal ?? o.NowUtc.ToLocalTime()
        };





        var st = o.Status;
        if (st is null)
        {
            return new JoinStep(
                pace with { StableChecks = 0, NothingNeededSinceUtc = null, Activity = JoinActivity.None, ScanPercent = -1, Reason = "" },
                JoinAction.None,
                "Checking",
                ShownAgain: false);
        }

        var total = st.GlobalFiles;
        // Checked is global minus needed, clamped to the range 0 to total. Example: 1,000 global
        // and 250 needed gives 750, and 1,000 global with 1,200 needed gives 0.
        var checkedFiles = Math.Max(0L, Math.Min(total, st.GlobalFiles - st.NeedFiles));

        var c = pace with
        {
            Checked = checkedFiles,
            Total = total,
            Activity = JoinActivity.None,
            ScanPercent = -1,
            Reason = "",
            LocalOnlyFiles = Math.Max(0L, st.LocalOnlyFiles)
        };

        if (!string.IsNullOrWhiteSpace(st.Error))
        {
            return new JoinStep(
                c with { Phase = TakeoverPhase.Joining, StableChecks = 0, NothingNeededSinceUtc = null, Problem = st.Error },
                JoinAction.None,
                "Problem: " + st.Error,
                ShownAgain: false);
        }

        c = c with { Problem = "" };



        // The file list counts as here when the global count reaches the source's count and is
        // non-zero, unless the source has no files. Example: source 500 with global 0 is false,
        // source 0 with global 0 is true, and source 500 with global 480 is false.
        var indexHere = (st.GlobalFiles > 0 || o.SourceFiles == 0) && st.GlobalFiles >= o.SourceFiles;
        var earliness = o.NowUtc - c.JoinStartedUtc!.Value;
        var early = earliness < MinJoinTime;
        var joined = o.SourceConnected
                     && st.Idle
                     && !ScanRunning(o)
                     && st.NeedFiles == 0
                     && st.NeedDeletes == 0
                     && o.PendingClashCopies == 0
                     && indexHere
                     && !early;



        // settledCalm is joined without the idle, scan and MinJoinTime conditions.
        // NothingNeededSinceUtc keeps its first timestamp while settledCalm holds and is cleared
        // as soon as it fails, so the twenty-minute span must be unbroken.
        var settledCalm = o.SourceConnected && st.NeedFiles == 0 && st.NeedDeletes == 0 && o.PendingClashCopies == 0 && indexHere;
        c = c with
        {
            NothingNeededSinceUtc = settledCalm ? NothingNeededSince(c.NothingNeededSinceUtc, o.NowUtc) : null
        };




        var deletesWaiting = o.SourceConnected && st.NeedDeletes > 0;
        c = !deletesWaiting
            ? c with { DeletesWaiting = 0, DeletesWaitingSinceUtc = null }
            : c with
            {
                DeletesWaiting = st.NeedDeletes,
                DeletesWaitingSinceUtc = NothingNeededSince(c.DeletesWaitingSinceUtc, o.NowUtc)
            };




        var stuckDeletes = deletesWaiting
                           && o.NowUtc - c.DeletesWaitingSinceUtc!.Value >= StuckDeletesFor
                           && st.Idle
                           && !ScanRunning(o)
                           && st.NeedFiles == 0
                           && o.PendingClashCopies == 0
                           && indexHere && !early;



        // settledCalm guarantees that NothingNeededSinceUtc was set just above. Example: 2,000
        // global files need at least 1,900 local files (190,000 >= 190,000), and 1,899 fails.
        var settled = settledCalm
                      && !early
                      && o.NowUtc - c.JoinStartedUtc!.Value >= SettledJoinAge
                      && o.NowUtc - c.NothingNeededSinceUtc!.Value >= SettledNothingNeededFor
                      && st.GlobalFiles > 0
                      && st.LocalFiles * 100 >= st.GlobalFiles * SettledLocalPercent;



        // joined, settled and stuckDeletes each require a connected source. A disconnected source
        // therefore always leaves stable at 0.
        var stable = joined || settled || stuckDeletes ? c.StableChecks + 1 : 0;

        // On the second passing check the folder becomes Done and SwitchToSendReceive is returned.
        // ScanSettled stays false so later steps go through AfterSwitch, and Checked shows as
        // full. ShownAgain is true only when the settled fallback holds but the strict joined test
        // does not.
        if (stable >= CalmChecksNeeded)
        {
            return new JoinStep(
                c with
                {
                    Phase = TakeoverPhase.Done,
                    StableChecks = 0,
                    ScanSettled = false,
                    DoneUtc = o.NowUtc,
                    Checked = Math.Max(checkedFiles, total),
                    Total = total,
                    LocalOnlyFiles = 0,
                    Activity = JoinActivity.AlmostDone,
                    Reason = ReasonFirstScan,
                    NothingNeededSinceUtc = null,
                    DeletesWaiting = 0,
                    DeletesWaitingSinceUtc = null
                },
                JoinAction.SwitchToSendReceive,
                "Done",
                ShownAgain: settled && !joined);
        }

        c = WithActivity(c, st, o, indexHere, early, stable);

        return o.SourceConnected
            ? new JoinStep(
                c with { Phase = stable >= 1 ? TakeoverPhase.Settling : TakeoverPhase.Joining, StableChecks = stable },
                JoinAction.None,
                stable >= 1 ? "Almost done" : "Checking",
                ShownAgain: false)
            : new JoinStep(
                c with { Phase = TakeoverPhase.Joining, StableChecks = 0 },
                JoinAction.None,
                "Waiting for the owner's PC to connect",
                ShownAgain: false);
    }

    /// <summary>
    /// Keeps the earlier timestamp. It restarts at now when none is kept or when the kept one lies
    /// in the future, as after the clock is set back.
    /// </summary>
    static DateTime NothingNeededSince(DateTime? kept, DateTime nowUtc) =>
        kept is null || kept.Value > nowUtc ? nowUtc : kept.Value;

    /// <summary>
    /// A percent from 0 to 99 is a running scan. 100 counts as finished and a negative value as no
    /// scan.
    /// </summary>
    static bool ScanRunning(JoinObservation o) => o.ScanPercent >= 0 && o.ScanPercent < 100;

    /// <summary>
    /// After the switch the folder must pass two consecutive checks again before ScanSettled is set
    /// and Step stops calling this. None of these tests need the source connected, and MinJoinTime
    /// is measured from DoneUtc.
    /// </summary>
    static JoinStep AfterSwitch(TakeoverFolderState s, JoinObservation o)
    {
        var st = o.Status;
        var early = o.NowUtc - (s.DoneUtc ?? o.NowUtc) < MinJoinTime;
        var calm = st is not null
                   && st.Idle && string.IsNullOrWhiteSpace(st.Error)
                   && !ScanRunning(o) && st.NeedFiles == 0 && st.NeedDeletes == 0 && !early;



        // The fallback here needs only twenty unbroken minutes with nothing needed and no error.
        // Neither idle nor the local percent is required.
        var settledCalm = st is not null && string.IsNullOrWhiteSpace(st.Error)
                          && st.NeedFiles == 0 && st.NeedDeletes == 0;
        var nothingSince = settledCalm ? NothingNeededSince(s.NothingNeededSinceUtc, o.NowUtc) : (DateTime?)null;
        s = s with { NothingNeededSinceUtc = nothingSince };
        var settled = settledCalm && !early && o.NowUtc - nothingSince!.Value >= SettledNothingNeededFor;

        var deletesWaiting = st is not null && string.IsNullOrWhiteSpace(st.Error) && st.NeedDeletes > 0;
        s = !deletesWaiting
            ? s with { DeletesWaiting = 0, DeletesWaitingSinceUtc = null }
            : s with
            {
                DeletesWaiting = st!.NeedDeletes,
                DeletesWaitingSinceUtc = NothingNeededSince(s.DeletesWaitingSinceUtc, o.NowUtc)
            };
        var stuckDeletes = deletesWaiting
                           && o.NowUtc - s.DeletesWaitingSinceUtc!.Value >= StuckDeletesFor
                           && st!.Idle && !ScanRunning(o) && st.NeedFiles == 0 && !early;

        var stable = calm || settled || stuckDeletes ? s.StableChecks + 1 : 0;

        if (stable >= CalmChecksNeeded)
        {
            return new JoinStep(
                s with
                {
                    ScanSettled = true,
                    StableChecks = stable,
                    Activity = JoinActivity.None,
                    ScanPercent = -1,
                    Reason = "",
                    NothingNeededSinceUtc = null,
                    DeletesWaiting = 0,
                    DeletesWaitingSinceUtc = null,
                    Checked = Math.Max(s.Checked, st!.GlobalFiles),
                    Total = Math.Max(s.Total, st.GlobalFiles)
                },
                JoinAction.None,
                "done",
                ShownAgain: settled && !calm);
        }


        // Until settled, the row shows one of three things. A running scan shows as a recount with
        // its percent, a fetch shows its progress, and otherwise it shows "almost done" with the
        // first-scan reason, which also covers a missing status.
        var c = st is null
            ? s with
            {
                Activity = JoinActivity.AlmostDone,
                ScanPercent = -1,
                Reason = ReasonFirstScan
            }
            : st.Scanning || ScanRunning(o)
                ? s with
                {
                    Activity = JoinActivity.Recounting,
                    ScanPercent = ClampPercent(o.ScanPercent),
                    Checked = Math.Max(0L, Math.Min(st.LocalFiles, st.GlobalFiles)),
                    Total = st.GlobalFiles,
                    Reason = ""
                }
                : st.Fetching
                    ? s with
                    {
                        Activity = JoinActivity.Fetching,
                        ScanPercent = -1,
                        Checked = Math.Max(0L, Math.Min(st.GlobalFiles, st.GlobalFiles - st.NeedFiles)),
                        Total = st.GlobalFiles,
                        Reason = ""
                    }
                    : s with
                    {
                        Activity = JoinActivity.AlmostDone,
                        ScanPercent = -1,
                        Reason = ReasonFirstScan
                    };

        return new JoinStep(
            c with { StableChecks = stable },
            JoinAction.None,
            "Almost done",
            ShownAgain: false);
    }

    /// <summary>
    /// Scanning wins over fetching. A fetch keeps the ScanPercent of -1 and the counts that Step
    /// has already set.
    /// </summary>
    static TakeoverFolderState WithActivity(
        TakeoverFolderState j, JoinStatus st, JoinObservation o, bool indexHere, bool early, int stable)
    {
        if (st.Scanning)
        {
            return j with
            {
                Activity = JoinActivity.Recounting,
                ScanPercent = ClampPercent(o.ScanPercent),
                Checked = Math.Max(0L, Math.Min(st.LocalFiles, st.GlobalFiles)),
                Total = st.GlobalFiles
            };
        }

        if (st.Fetching)
        {
            return j with { Activity = JoinActivity.Fetching };
        }

        // The first blocking cause in this order becomes the reason: source away, an open kept
        // copy, an incomplete file list, then not idle. If none applies, only the last check
        // remains.
        var reason = !o.SourceConnected
            ? ReasonSourceAway
            : o.PendingClashCopies > 0
                ? ReasonCopyOpen
                : !indexHere
                    ? ReasonFileList
                    : !st.Idle
                        ? ReasonBusy
                        : ReasonLastCheck;
        return j with { Activity = JoinActivity.AlmostDone, Reason = reason };
    }

    /// <summary>
    /// Example: -5 gives -1 (unknown), 130 gives 100, and 42 stays 42.
    /// </summary>
    static int ClampPercent(int p) => p < 0 ? -1 : Math.Min(100, p);










    /// <summary>
    /// A source folder has nothing to fetch. It is added if needed, and then two consecutive idle,
    /// error-free checks make it Source and stamp DoneUtc once.
    /// </summary>
    static JoinStep Source(TakeoverFolderState s, JoinObservation o)
    {
        if (!o.FolderConfigured)
        {
            return new JoinStep(
                s with
                {
                    Phase = TakeoverPhase.Starting,
                    StableChecks = 0,
                    Activity = JoinActivity.None,
                    ScanPercent = -1,
                    Reason = ""
                },
                JoinAction.AddFolder,
                "Starting",
                ShownAgain: false);
        }

        var st = o.Status;
        var stable = st is not null && st.Idle && string.IsNullOrWhiteSpace(st.Error)
            ? s.StableChecks + 1
            : 0;

        if (stable >= CalmChecksNeeded)
        {
            return new JoinStep(
                s with { Phase = TakeoverPhase.Source, StableChecks = stable, DoneUtc = s.DoneUtc ?? o.NowUtc, Problem = "", Activity = JoinActivity.None, ScanPercent = -1, Reason = "" },
                JoinAction.None,
                "Done",
                ShownAgain: false);
        }

        // Once Source is reached the phase sticks even when later checks fail. Only Problem is
        // refreshed from the status.
        if (s.Phase == TakeoverPhase.Source)
        {
            return new JoinStep(s with { Problem = st?.Error ?? "", Activity = JoinActivity.None, ScanPercent = -1, Reason = "" }, JoinAction.None, "Done", ShownAgain: false);
        }

        var counting = st is { Scanning: true }
            ? s with
            {
                Activity = JoinActivity.Recounting,
                ScanPercent = ClampPercent(o.ScanPercent),
                Checked = Math.Max(0L, st.LocalFiles),
                Total = Math.Max(0L, st.GlobalFiles),
                Reason = ""
            }
            : s with { Activity = JoinActivity.None, ScanPercent = -1, Reason = "" };

        return new JoinStep(
            counting with { Phase = TakeoverPhase.Starting, StableChecks = stable, Problem = st?.Error ?? "" },
            JoinAction.None,
            "Starting",
            ShownAgain: false);
    }
}
