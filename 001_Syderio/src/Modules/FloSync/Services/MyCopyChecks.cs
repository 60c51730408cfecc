using System.Globalization;

namespace Syderio.Modules.FloSync.Services;

/// <summary>What the checks for bringing in a copy read about this PC, taken at the moment they run.</summary>
public sealed class MyCopyEnvironment
{
    public OldToolSources Tools { get; init; } = OldToolSources.Real;
    public Func<string?, DriveFree?> ReadDrive { get; init; } = FloSyncDiskSpace.ReadDrive;
    /// <summary>The file that holds the Flo drive (its disk image), or null.</summary>
    public Func<string?> QBackingPath { get; init; } = () => null;
    public Func<IReadOnlyList<RunningProcess>> Processes { get; init; } = FolderBuildCheck.ListNow;
    /// <summary>Why the folder is not settled on this PC yet, or null when it is.</summary>
    public Func<string?> NotSettled { get; init; } = () => null;
}

/// <summary>
/// What the checks found before a copy is brought in: whether it may start, what stops it, the old
/// sync tools that cover the old folder and what to do with them, and how the old folder is treated.
/// </summary>
public sealed record MyCopyGuard(
    bool CanStart,
    IReadOnlyList<string> Problems,
    IReadOnlyList<OldToolFinding> Tools,
    string ToolSteps,
    MyCopyMode Mode,
    bool ResilioMustStop,
    bool NeedsConfirmation)
{
    /// <summary>The problems as one text.</summary>
    public string Summary => Problems.Count == 0 ? "" : string.Join(" ", Problems);
}

/// <summary>The checks for bringing in one's own copy of a folder.</summary>
public static class MyCopyChecks
{
    /// <summary>Room left on the drive's disk beyond what the copy writes.</summary>
    public const long DriveReserve = 1024L * 1024 * 1024;

    /// <summary>
    /// The old folder as one full path in <paramref name="resolved"/>, or why it cannot be used:
    /// it must be a real folder on this PC, not a drive, not a system or program folder, and not
    /// overlap the Flo drive or the folder it goes into.
    /// </summary>
    public static string? CheckFolder(string? input, string driveRoot, string driveFolder, out string resolved,
        Func<string, bool>? isRealDirectory = null)
    {
        resolved = "";
        if (string.IsNullOrWhiteSpace(input)) return "Choose your old folder.";
        string full;
        try { full = Path.GetFullPath(input.Trim()).TrimEnd('\\'); }
        catch { return "That is not a folder path."; }
        resolved = full;
        if (full.StartsWith(@"\\", StringComparison.Ordinal)) return "Choose a folder on this PC, not a network place.";
        if (full.Length <= 2 || string.Equals(full + "\\", Path.GetPathRoot(full + "\\"), StringComparison.OrdinalIgnoreCase))
            return "Choose a folder, not a whole drive.";
        var real = isRealDirectory ?? (d =>
        {
            try { return Directory.Exists(d) && (File.GetAttributes(d) & FileAttributes.ReparsePoint) == 0; }
            catch { return false; }
        });
        if (!real(full)) return "That folder does not exist, or it is a shortcut or a linked folder.";
        if (FloSyncLinkedFolders.IsUnsafeLocation(full)) return "That is a system or program folder. Choose your own copy of the folder.";
        if (FloSyncFolders.Overlaps(full, driveRoot.TrimEnd('\\')))
            return "Your old folder overlaps the Flo drive. Choose the copy outside it.";
        if (FloSyncFolders.Overlaps(full, driveFolder.TrimEnd('\\')))
            return "Your old folder overlaps the folder it goes into.";
        return null;
    }

    /// <summary>
    /// Everything that decides whether the copy may start: the old sync tools that cover it, the
    /// room on the drive's disk, programs running from it, and whether the folder is settled here.
    /// </summary>
    public static MyCopyGuard Evaluate(string oldFolder, string driveFolder, MyCopyScan scan, MyCopyPlan plan,
        Func<string, bool>? notShared, MyCopyEnvironment env, string oldRoot, string removedRoot, string driveRoot,
        MyCopyOldToolPolicy? policy = null)
    {
        var problems = new List<string>();
        var rules = policy ?? MyCopyOldToolPolicy.Current;
        IReadOnlyList<OldToolFinding> tools;
        try { tools = OldToolProbe.Look(oldFolder, env.Tools); }
        catch { tools = Array.Empty<OldToolFinding>(); }

        try { if (env.NotSettled() is { Length: > 0 } unsettled) problems.Add(unsettled); }
        catch { }
        if (plan.Blocked)
            problems.Add(plan.BlockedItems.Count.ToString("N0", CultureInfo.InvariantCulture)
                         + " files are online only in your old sync tool. Make them available offline first.");
        try
        {
            if (env.ReadDrive(driveFolder) is { } free && free.FreeBytes - plan.BytesToDrive < DriveReserve)
                problems.Add("There is not enough room on " + free.Drive + " for your copy.");
        }
        catch { }
        try
        {
            var busy = FolderBuildCheck.Busy(env.Processes(), oldFolder);
            if (busy.Count > 0)
                problems.Add("Programs run from your old folder (" + FolderBuildCheck.Named(busy) + "). Close them first.");
        }
        catch { }
        try
        {
            if (env.QBackingPath() is { Length: > 0 } backing && FloSyncFolders.Overlaps(Path.GetFullPath(backing), oldFolder))
                problems.Add("Your old folder holds the Flo drive's own disk file. Choose another folder.");
        }
        catch { }

        var resilio = OldToolProbe.ResilioOf(tools);
        var others = OldToolProbe.Others(tools);
        // A tool that writes in two steps would take the old files leaving as deletes: the old
        // folder is then left as it is and cleaned up later.
        var twoStep = others.Any(t => rules.IsTwoStep(t.Kind));
        var mode = twoStep ? MyCopyMode.CopyAndLeave : MyCopyMode.OneGo;
        var steps = tools.Select(t => t.Kind == OldToolKind.Resilio
                ? "Resilio Sync shares " + t.Root + ": FloSync lets go of that share before your copy comes in."
                : t.ToolName + " syncs " + t.Root + " (" + t.Detail + "): switch it off for this folder.")
            .ToList();
        return new MyCopyGuard(problems.Count == 0, problems, tools, string.Join("\n", steps), mode,
            resilio is not null && !MyCopyResilio.HasLetGo(resilio.Root),
            mode == MyCopyMode.OneGo && others.Count > 0);
    }

    /// <summary>Lets Resilio go of the share that holds the old folder.</summary>
    public static MyCopyStopResult StopResilio(string oldFolder)
    {
        var share = OldToolProbe.ResilioOf(OldToolProbe.Look(oldFolder));
        if (share is null) return new MyCopyStopResult(true, "Resilio Sync does not share this folder.");
        return MyCopyResilio.Stop(share.Root);
    }

    /// <summary>Why the old folder may not be cleaned up yet, or null: no sync tool may still be running on it.</summary>
    public static string? CleanUpNotAllowed(string oldRoot, MyCopyEnvironment env)
    {
        IReadOnlyList<OldToolFinding> tools;
        try { tools = OldToolProbe.Look(oldRoot, env.Tools); }
        catch { tools = Array.Empty<OldToolFinding>(); }
        var live = tools.Where(t => t.ClientRunning && !(t.Kind == OldToolKind.Resilio && MyCopyResilio.HasLetGo(t.Root))).ToList();
        if (live.Count > 0)
            return live[0].ToolName + " still syncs " + live[0].Root + ". Switch it off for this folder first, or cleaning up deletes the files for everyone.";
        try
        {
            var busy = FolderBuildCheck.Busy(env.Processes(), oldRoot);
            if (busy.Count > 0) return "Programs run from your old folder (" + FolderBuildCheck.Named(busy) + "). Close them first.";
        }
        catch { }
        return null;
    }
}
