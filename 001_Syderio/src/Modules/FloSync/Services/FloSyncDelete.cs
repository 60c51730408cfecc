using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Works out how a folder is deleted for every computer, and which folders are left
/// ticked for computers although nobody holds them any more.
///
/// Every decision here is computed only from the folder list and the access list it is given.
/// </summary>
public static class FloSyncDelete
{
    public const string TakeoverStopText = "This folder was moved from Resilio. To stop syncing it with FloSync, give it back to Resilio from its own row.";

    static string NameOf(string path)
    {
        string t = FloSyncAccess.CanonPath(path);
        int slash = t.LastIndexOf('\\');
        // With no backslash the whole canonical path is the name, so a top folder names itself.
        return slash >= 0 ? t[(slash + 1)..] : t;
    }

    static string Q(string s) => "“" + s + "”";

    /// <summary>Every member whose list holds the folder or anything inside it, ordered.</summary>
    public static IReadOnlyList<string> TickedFor(AccessRead access, string relativePath)
    {
        string path = FloSyncAccess.CanonPath(relativePath);
        // Every member in Meta is checked, and Covers with the folder first also catches ticks of
        // anything inside it.
        return access.Meta.Keys
            .Where(t => access.List.Roots(t).Any(r => FloSyncAccess.Covers(path, r)))
            .OrderBy(x => x, StringComparer.Ordinal)
            .ToList();
    }

    public static FloSyncDeletePlan Plan(string relativePath, FolderListRead list, AccessRead access,
                                         Func<string, bool>? isResilioShare = null)
    {
        string path = FloSyncAccess.CanonPath(relativePath);
        string name = NameOf(path);
        IReadOnlyList<string> none = new List<string>();

        if (path.Length == 0)
            return new(FloSyncDeleteKind.Invalid, path, name, null, none, "Choose a folder.", null);

        if (list.Status != FolderListStatus.Ok)
            return new(FloSyncDeleteKind.Invalid, path, name, null, none,
                "The folder list could not be read right now, so nothing was deleted. Try again in a minute.", null);

        if (access.Status == AccessStatus.Unreadable)
            return new(FloSyncDeleteKind.Invalid, path, name, null, none,
                "The access list could not be read right now, so nothing was deleted. Try again in a minute.", null);

        // The enrolment record of another computer is not this computer's to delete.
        List<FloSyncFolder> registered = list.Folders.Where(f => !f.IsDeviceEntry).ToList();
        IReadOnlyList<string> tickedFor = TickedFor(access, path);

        // An exact match on a registered folder wins before the deleted box and parent checks, so
        // a registered folder always plans as RegisteredFolder.
        FloSyncFolder? self = registered.FirstOrDefault(f =>
            string.Equals(FloSyncAccess.CanonPath(f.RelativePath), path, StringComparison.OrdinalIgnoreCase));
        if (self is not null)
            return new(FloSyncDeleteKind.RegisteredFolder, path, self.Name, self, tickedFor, null,
                       self.Takeover ? FloSyncDelete.TakeoverStopText : null);

        // Covers is asked with the boxed path first, so the folder and anything inside a folder
        // already in the box are refused.
        if (list.Removed.Any(t => FloSyncAccess.Covers(FloSyncAccess.CanonPath(t.RelativePath), path)))
            return new(FloSyncDeleteKind.Invalid, path, name, null, tickedFor,
                       Q(name) + " is already being deleted for everyone.", null);

        // The longest registered path that strictly contains this one is the nearest parent, and
        // the message points at that folder.
        FloSyncFolder? parent = registered
            .Where(f => FloSyncAccess.StrictlyInside(FloSyncAccess.CanonPath(f.RelativePath), path))
            .OrderByDescending(f => f.RelativePath.Length)
            .FirstOrDefault();
        if (parent is not null)
            return new(FloSyncDeleteKind.InsideFolder, path, name, parent, tickedFor,
                       Q(name) + " is part of " + Q(parent.Name) + ". Delete it in Explorer: FloSync passes the deletion on to every computer that gets " + Q(parent.Name) + ".",
                       null);

        // Ticks alone, with no registered folder or parent, make it a separate share whose ticks
        // can be cleared.
        if (tickedFor.Count > 0)
            return new(FloSyncDeleteKind.SeparateShare, path, name, null, tickedFor, null, null);

        // On no computer and ticked for no computer.
        string topFolder = path.Split('\\')[0];

        if (FloSyncFolders.IsForbiddenRoot(topFolder))
            return new(FloSyncDeleteKind.Forbidden, path, name, null, tickedFor,
                       Q(topFolder) + " is a company folder that is synced another way. It cannot be deleted from FloSync.", null);

        bool resilio;
        // A throwing Resilio check counts as not Resilio, so the plan falls through to NotShared
        // instead of failing.
        try { resilio = isResilioShare?.Invoke(topFolder) == true; }
        catch { resilio = false; }
        if (resilio)
            return new(FloSyncDeleteKind.Resilio, path, name, null, tickedFor,
                       Q(topFolder) + " is still synced by Resilio. It cannot be deleted from FloSync.", null);

        return new(FloSyncDeleteKind.NotShared, path, name, null, tickedFor,
                   Q(name) + " is not shared by FloSync, so there is nothing to delete for everyone. Delete it in Explorer if it is not needed.", null);
    }

    /// <summary>Every member's access list with the folder and everything inside it left out.</summary>
    public static Dictionary<string, IReadOnlyList<string>> WithoutPath(AccessRead access, string relativePath)
    {
        string path = FloSyncAccess.CanonPath(relativePath);
        var done = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        foreach (string target in access.Meta.Keys)
        {
            IReadOnlyList<string> roots = access.List.Roots(target);
            List<string> kept = roots.Where(r => !FloSyncAccess.Covers(path, r)).ToList();
            // Only members who actually lose a root are returned, so an empty result means no
            // access list needs rewriting.
            if (kept.Count != roots.Count) done[target] = kept;
        }
        return done;
    }

    /// <summary>The record a tombstone is written from.</summary>
    public static FloSyncFolder TombstoneFor(string relativePath, string createdBy)
    {
        string path = FloSyncAccess.CanonPath(relativePath);
        return new(AccessApply.SubId(path), AccessApply.SubName(path), path, createdBy, null, null,
                   false, null, "full");
    }

    public static string Question(string name, int keepDays = 90)
        => "Delete " + Q(name) + " for everyone?\n\n" + DeletedBoxText.Warning(name, keepDays)
           + "\n\nDelete it?";

    public static string ClearQuestion(string name)
        => Q(name) + " is on no computer any more, but it is still ticked for some. Clear it from every computer's list of folders?\n\nNothing is deleted.";

    public static readonly TimeSpan OrphanAfter = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Folders that are ticked for some computer but are in no list, not on this disk and
    /// held by no other computer, once their tick has outstayed <see cref="OrphanAfter"/>.
    /// <paramref name="stops"/> is this computer's own soft stops, which are never touched,
    /// and <paramref name="nowUtc"/> is the time of its own clock.
    /// </summary>
    public static IReadOnlyList<string> Orphans(AccessRead access, FolderListRead list,
        IReadOnlyDictionary<string, IReadOnlySet<string>> holds, IEnumerable<string> exceptHolders,
        Func<string, bool> onThisDisk, DateTime nowUtc, IReadOnlyList<FloSyncStop>? stops = null)
    {
        // An unreadable list or access list yields no orphans at all, because a folder missing
        // from a list that failed to load is not known to be gone.
        if (list.Status != FolderListStatus.Ok || access.Status == AccessStatus.Unreadable)
            return new List<string>();

        var live = list.Folders.Where(f => !f.IsDeviceEntry).Select(f => FloSyncAccess.CanonPath(f.RelativePath)).ToList();
        var boxed = list.Removed.Select(t => FloSyncAccess.CanonPath(t.RelativePath)).ToList();
        var except = new HashSet<string>(exceptHolders.Select(FloSyncAccess.NormalizeDevice), StringComparer.Ordinal);

        // Empty paths are dropped, and paths differing only in letter case are merged, keeping the
        // first one met as the spelling to report.
        var candidates = access.Meta.Keys
            .SelectMany(t => access.List.Roots(t)).Select(FloSyncAccess.CanonPath)
            .Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var orphans = new List<string>();
        foreach (string path in candidates)
        {
            // A tick counts as live when a registered folder or a folder in the deleted box covers
            // it, so ticks inside a shared folder or one being deleted are never offered for
            // clearing.
            if (live.Any(l => FloSyncAccess.Covers(l, path)) || boxed.Any(t => FloSyncAccess.Covers(t, path)))
                continue;
            if (stops is not null && stops.Any(s => FloSyncAccess.Covers(s.Path, path)))
                continue; // this computer's own answer, given or still owed

            bool here;
            // If the disk check throws, the folder is treated as present here, so a failed check
            // never turns a tick into an orphan.
            try { here = onThisDisk(path); } catch { here = true; }
            if (here) continue;

            string sub = AccessApply.SubId(path);
            // Holders in the except set are compared after NormalizeDevice on both sides, so
            // differently written names of the same computer still match.
            bool anyone = holds.Any(kv => !except.Contains(FloSyncAccess.NormalizeDevice(kv.Key)) && kv.Value.Contains(sub));
            if (anyone) continue;

            // When it was last ticked decides when it may read as nobody's.
            DateTime changed = access.Meta
                .Where(m => access.List.Roots(m.Key).Any(r =>
                    string.Equals(FloSyncAccess.CanonPath(r), path, StringComparison.OrdinalIgnoreCase)))
                .Select(m => m.Value.ChangedUtc)
                .DefaultIfEmpty(DateTime.MaxValue).Max();
            // MaxValue means no member ticks this exact path, so it has no time to age from and is
            // skipped rather than reported.
            if (changed == DateTime.MaxValue) continue;
            // With a ten minute OrphanAfter, a tick changed at 12:00 can first read as an orphan
            // at 12:10 by this computer's clock.
            if (nowUtc - changed < OrphanAfter) continue;

            orphans.Add(path);
        }
        return orphans;
    }
}

/// <summary>
/// A folder lying in the box, as recorded by whoever put it there.
/// </summary>
public sealed record DeletedBoxEntry(
    string Id, string FolderId, string Name, string RelativePath, string BoxName,
    DateTime DeletedUtc, string DeletedBy)
{
    public DeletedBoxState State { get; init; } = DeletedBoxState.Boxed;
    public long Bytes { get; init; }
    public long Files { get; init; }
    public DateTime? RemovedUtc { get; init; }
    public bool Locked { get; init; }
    /// <summary>
    /// The protections it had when it was put in the box, as a Windows security descriptor
    /// (SDDL).
    /// </summary>
    public string? OriginalAcl { get; init; }
    public bool PlaceholdersOnly { get; init; }
    public bool Takeover { get; init; }
    /// <summary>Who asked to pick it back up, and who wrote it back, if anyone did.</summary>
    public string? RestoreRequestId { get; init; }
    public string? RestoreBy { get; init; }
    /// <summary>The deleted item is a file, not a folder.</summary>
    public bool IsFile { get; init; }
}
