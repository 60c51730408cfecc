namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// How the screen draws one PC on one change - pure data for the shell view.
/// <paramref name="Phase"/> is raw so the screen picks its own words and icon
/// colour; <paramref name="Text"/> is the line already worked out for it.
/// </summary>
public sealed record TakeoverPcRow(string DeviceId, string Name, bool IsThisPc,
    bool Online, TakeoverPhase Phase, string Text, bool IsProblem,
    DateTime? ReportedUtc = null, bool NotMember = false, string? ResilioHint = null);

/// <summary>One clash on a change, shaped for the shell view.</summary>
public sealed record TakeoverClashView(string PcName, string Original, string Renamed);

/// <summary>
/// How the screen draws one change. Carries the phase only - the words, the
/// icons and the colours belong to the screen, not here.
/// </summary>
public sealed record TakeoverFolderView(
    string FolderId,
    string Name,
    string LocalPath,
    string Summary,
    IReadOnlyList<TakeoverPcRow> Pcs,
    IReadOnlyList<TakeoverClashView> Clashes)
{
    /// <summary>
    /// Reads as (phase is NotHere or Done) &amp;&amp; !IsProblem, so a PC flagged as a
    /// problem never counts as done, even if its phase has reached the end.
    /// </summary>
    private static bool IsDone(TakeoverPcRow p) =>
        p.Phase is TakeoverPhase.NotHere or TakeoverPhase.Done && !p.IsProblem;

    // Only the PCs that signed up - rows of the other PCs must not hold
    // "every PC done" back.
    private IEnumerable<TakeoverPcRow> Members => Pcs.Where(p => !p.NotMember);

    /// <summary>
    /// Counts members only. A PC that didn't sign up neither adds to nor holds back the count,
    /// whatever its phase.
    /// </summary>
    public int DoneCount => Members.Count(IsDone);
    /// <summary>
    /// Same member filter as DoneCount, so the pair always describes the same set of PCs.
    /// </summary>
    public int MemberCount => Members.Count();

    /// <summary>
    /// Done = it has moved, Resilio has been deleted, and that has been checked
    /// rather than promised. Every online PC that signed up must have that.
    /// </summary>
    public bool EveryOnlineDone => Members.Any(p => p.Online) && Members.Where(p => p.Online).All(IsDone);

    /// <summary>Every member, not just the online ones, is done.</summary>
    public bool EveryoneDone => Members.Any() && DoneCount == Members.Count();

    /// <summary>
    /// With no members EveryoneDone is false, so this reads "0 of 0 done" rather than "done". With
    /// three members and two done it reads "Moved from Resilio: 2 of 3 done".
    /// </summary>
    public string FoldedLine => EveryoneDone
        ? "Moved from Resilio: done"
        : $"Moved from Resilio: {DoneCount} of {Members.Count()} done";

    /// <summary>
    /// PCs that still carry a Resilio hint - the counter the folded banner shows
    /// so the operator can see that there is Resilio data left to clean up.
    /// </summary>
    public int ResilioStillThere => Pcs.Count(p => p.ResilioHint is not null);
}

/// <summary>
/// The Move from Resilio change, shaped for the shell view - gathered off the
/// UI thread so the screen only ever applies a ready snapshot.
/// </summary>
public sealed record TakeoverSnapshot(
    IReadOnlyList<ResilioShareView> ResilioShares,
    IReadOnlyList<TakeoverFolderView> Folders)
{
    /// <summary>
    /// Looks only at shares and folders, so a snapshot holding nothing but OldCopies or SetAsides
    /// still reports empty.
    /// </summary>
    public bool IsEmpty => ResilioShares.Count == 0 && Folders.Count == 0;

    /// <summary>
    /// The "Old Copies in Resilio" group. Empty unless set.
    /// </summary>
    public IReadOnlyList<OldCopyView> OldCopies { get; init; } = Array.Empty<OldCopyView>();

    /// <summary>
    /// PERMANENT set-aside copies, shaped for the shell view. Empty unless set.
    /// </summary>
    public IReadOnlyList<SetAsideView> SetAsides { get; init; } = Array.Empty<SetAsideView>();
}
