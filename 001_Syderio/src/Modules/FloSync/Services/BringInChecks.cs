namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The bring-in checks. Every fact about the PC comes in through the context. An answer from the
/// operator goes through CleanPath first, then through CheckSource (the path is really here),
/// CheckMode (move or link still allowed) and CheckName (the name is settled); each returns the
/// reason to stop, or null.
/// </summary>
public static class BringInChecks
{
    private const string DriveMessage =
        "Choose a folder on a drive of this PC. Network folders cannot be brought in.";
    /// <summary>
    /// "Q:" and "Q:/foo" become Q:\...; UNC paths, relatives, empty parts and parts with ".."
    /// are refused.
    /// </summary>
    public static string CleanPath(string input, out string error)
    {
        error = "";
        if (string.IsNullOrWhiteSpace(input))
        {
            error = "Choose a folder.";
            return null;
        }
        // Quotes and outer spaces come off and forward slashes become backslashes, so "Q:/foo" and
        // "\"q:\\foo\"" are checked the same way.
        string path = input.Trim().Trim('"').Replace('/', '\\');
        if (path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            error = DriveMessage;
            return null;
        }
        // Only a drive letter, a colon and then either nothing or a backslash get past here;
        // "Q:foo" (drive-relative) is refused along with relative paths.
        if (path.Length < 2 || !char.IsAsciiLetter(path[0]) || path[1] != ':' ||
            (path.Length > 2 && path[2] != '\\'))
        {
            error = DriveMessage;
            return null;
        }
        // Trailing backslashes go so that "Q:\foo\" and "Q:\foo" match; a bare drive gets its
        // backslash back, so "Q:" and "Q:\" both become "Q:\".
        path = path.TrimEnd('\\');
        if (path.Length == 2)
        {
            path += @"\";
        }
        else if (path.Split('\\').Skip(1).Any(p => p.Length == 0 || p == "." || p.Contains("..", StringComparison.Ordinal)))
        {
            error = "The folder path cannot contain . or .. parts.";
            return null;
        }
        // The drive letter is upper-cased so later ordinal comparisons and stored paths agree; the
        // rest keeps its case.
        return char.ToUpperInvariant(path[0]) + path[1..];
    }

    /// <summary>Why adding folders is closed right now, or null: not the owner, a site other than a PC, or the context's own reason.</summary>
    public static string CheckAllowed(BringInContext ctx)
    {
        if (!ctx.IsOwner)
        {
            return "Only the owner adds company folders";
        }
        if (ctx.Site.Kind != FloSyncSiteKind.Desktop)
        {
            return "Folders can only be added from a PC.";
        }
        // Null means adding is open. The default context delegate always returns null.
        return ctx.NotAvailable();
    }

    /// <summary>Is the picked folder somewhere that can be moved into Q: at all?</summary>
    public static string CheckSource(string input, BringInContext ctx, out BringInSource? source)
    {
        source = null;
        string off = CheckAllowed(ctx);
        if (off != null)
        {
            return off;
        }
        string local = CleanPath(input, out string error);
        if (local == null)
        {
            return error;
        }
        string root = ctx.RootFolder.TrimEnd('\\');
        // The Q: root itself is refused before the whole-drive check, so the operator gets the
        // message that names the root.
        if (string.Equals(local.TrimEnd('\\'), root, StringComparison.OrdinalIgnoreCase))
        {
            return "Choose a folder inside " + root + @"\, not the drive itself.";
        }
        // After CleanPath, only a bare drive such as "C:\" has length 3.
        if (local.Length == 3)
        {
            return "Choose a folder, not a whole drive.";
        }
        if (!ctx.Probe.DirectoryExists(local))
        {
            return "That folder does not exist.";
        }
        // A linked folder is refused before the Q: test, so a link inside Q: never reaches
        // PlanAdd.
        if (ctx.Probe.IsLink(local))
        {
            return "A shortcut or linked folder cannot be shared. Choose the real folder.";
        }
        string name = Path.GetFileName(local.TrimEnd('\\'));
        // The trailing backslash keeps a sibling such as "Q:\foo" from matching a root of "Q:\fo".
        if (local.StartsWith(root + @"\", StringComparison.OrdinalIgnoreCase))
        {
            // Inside the root, the folder is placed relative to it and never moved; PlanAdd gives
            // the reason when that placement clashes with the folders already listed.
            string relative = FloSyncFolders.PlanAdd(local, root, ctx.Folders(), out string whyNot);
            if (relative == null)
            {
                return whyNot;
            }
            source = new BringInSource(local, BringInMode.AlreadyOnQ, name, relative);
            return null;
        }
        if (FloSyncLinkedFolders.IsUnsafeLocation(local))
        {
            return "That is a system or program folder, or a folder FloSync itself uses. Choose one of your own folders.";
        }
        string device = ctx.DeviceId();
        // Only mappings for this device count; a folder that has no local path here is skipped.
        foreach (FloSyncFolder existing in FloSyncFolders.CompanyFolders(ctx.Folders()))
        {
            string mapped = existing.LocalPathFor(device);
            if (mapped != null && FloSyncFolders.Overlaps(mapped, local))
            {
                // An exact match and a nesting in either direction are both refused, each with its
                // own message.
                return string.Equals(mapped.TrimEnd('\\'), local, StringComparison.OrdinalIgnoreCase)
                    ? "This folder is already linked here as \"" + existing.Name + "\"."
                    : "This folder overlaps \"" + existing.Name +
                      "\", which is already linked on this PC.";
            }
        }
        source = new BringInSource(local, BringInMode.MoveIntoQ, name, null);
        return null;
    }

    /// <summary>Is the name good for the site? Also catches a folder (or file) already in Q: with that name.</summary>
    public static string CheckName(string text, BringInSource source, BringInMode mode,
        BringInContext ctx, out string name)
    {
        name = "";
        string off = CheckAllowed(ctx);
        if (off != null)
        {
            return off;
        }
        string clean = FloSyncFolders.ValidateName(text, out string error);
        if (clean == null)
        {
            return error;
        }
        // A folder already on Q: keeps its relative path; any other folder lands under its name.
        string relative = mode == BringInMode.AlreadyOnQ ? (source.RelativeOnQ ?? clean) : clean;
        // A throwaway entry with a fixed id checks the name and relative path against the existing
        // folders before anything is created.
        string invalid = FloSyncFolders.Validate(
            new FloSyncFolder("bring-in-probe", clean, relative, "", null, null, false, null, "full"),
            ctx.Folders(), out _);
        if (invalid != null)
        {
            return invalid;
        }
        if (mode != BringInMode.AlreadyOnQ)
        {
            // Only a move creates Q:\name, so only then can an existing file or folder of that
            // name block it; a folder already on Q: keeps its own place.
            string destination = Path.Combine(ctx.RootFolder.TrimEnd('\\'), clean);
            if (ctx.Probe.PathExists(destination))
            {
                return destination + " already exists. Choose another name.";
            }
        }
        name = clean;
        return null;
    }

    /// <summary>Does the chosen mode still fit the picked folder and what this PC can do?</summary>
    public static string CheckMode(BringInMode mode, BringInSource source, BringInContext ctx)
    {
        // The mode that came from the path wins: a folder on Q: only accepts AlreadyOnQ, and a
        // folder elsewhere never does.
        if (source.Mode == BringInMode.AlreadyOnQ)
        {
            return mode == BringInMode.AlreadyOnQ
                ? null
                : "This folder is already on Q:, so it cannot be moved or linked.";
        }
        if (mode == BringInMode.AlreadyOnQ)
        {
            return "This folder is not on Q:.";
        }
        if (mode == BringInMode.LinkInPlace)
        {
            string device = ctx.DeviceId();
            // A link is stored under this PC's device id, so it can't be recorded until a valid id
            // exists.
            if (string.IsNullOrEmpty(device) || !FloSyncRegistry.IsValidDeviceId(device))
            {
                return "FloSync is still starting on this PC. Try again in a minute.";
            }
            if (FloSyncLinkedFolders.NormalizeLocalPath(source.Path, out string why) == null)
            {
                return why;
            }
        }
        return null;
    }

    /// <summary>
    /// A move is blocked by every problem the scan found and also needs free space on Q:; a link
    /// leaves the folder where it is, so only disk images block it.
    /// </summary>
    public static string ScanProblem(MoveScan scan, BringInMode mode, BringInContext ctx,
        out IReadOnlyList<MoveProblem> problems)
    {
        // A link keeps the files where they are, so of the scan's problems only disk images still
        // stop it.
        List<MoveProblem> blocking = mode == BringInMode.MoveIntoQ
            ? scan.Problems
            : scan.Problems.Where(p => p.Kind == MoveProblemKind.DiskImage).ToList();
        problems = blocking;
        if (blocking.Count > 0)
        {
            // At most 8 problem lines are listed.
            return mode == BringInMode.MoveIntoQ
                ? "The folder cannot be moved yet. Fix the following and check again.\n" +
                  FolderMover.ProblemLines(blocking, 8)
                : "The folder cannot be linked.\n" + FolderMover.ProblemLines(blocking, 8);
        }
        if (mode == BringInMode.MoveIntoQ)
        {
            // Only a move copies bytes onto Q:, so only a move checks free space, sized by the
            // scan's byte count.
            string space = ctx.Probe.SpaceProblem(ctx.RootFolder, scan.Bytes);
            if (space != null)
            {
                return space;
            }
        }
        return null;
    }

    /// <summary>
    /// The whole request, in order: source, mode, name, and is the finished folder valid to add.
    /// Returns the first reason to stop, or null with the finished entry.
    /// </summary>
    public static string CheckRequest(BringInRequest req, BringInContext ctx,
        out BringInSource? source, out string name, out FloSyncFolder? entry)
    {
        name = "";
        entry = null;
        string why = CheckSource(req.SourcePath, ctx, out source);
        if (why != null)
        {
            return why;
        }
        // CheckSource never returns null without a source, so this only guards against a null
        // reaching later steps.
        if (source == null)
        {
            return "Choose a folder.";
        }
        why = CheckMode(req.Mode, source, ctx);
        if (why != null)
        {
            return why;
        }
        why = CheckName(req.Name, source, req.Mode, ctx, out name);
        if (why != null)
        {
            return why;
        }
        string keep = ServerCopyMode.Normalize(req.ServerCopy);
        // An empty value falls back to "full"; only a non-empty value that Normalize rejects is
        // refused.
        if (keep == null && !string.IsNullOrWhiteSpace(req.ServerCopy))
        {
            return "Choose full files or placeholders for the server copy.";
        }
        IReadOnlyList<FloSyncFolder> existing = ctx.Folders();
        string id = FloSyncFolders.MakeId(name, existing.Select(f => f.Id));
        // The null-forgiving operator holds because CheckMode only lets AlreadyOnQ through when
        // the source is already on Q:, and CheckSource then always sets RelativeOnQ.
        string relative = req.Mode == BringInMode.AlreadyOnQ ? source.RelativeOnQ! : name;
        LocalPathMap? local = null;
        if (req.Mode == BringInMode.LinkInPlace)
        {
            string normal = FloSyncLinkedFolders.NormalizeLocalPath(source.Path, out _);
            local = new LocalPathMap(new[]
            {
                new KeyValuePair<string, string>(ctx.DeviceId()!.ToUpperInvariant(), normal!)
            });
        }
        var draft = new FloSyncFolder(id, name, relative, ctx.Site.ActorLabel,
            DateTime.UtcNow, null, false, null, "full")
        {
            LocalPaths = local,
            ServerCopy = keep == "placeholders" ? "placeholders" : "full"
        };
        // The stored entry is the one Validate hands back, not the draft.
        string fail = FloSyncFolders.Validate(draft, existing, out FloSyncFolder? ok);
        if (fail != null || ok == null)
        {
            return fail ?? "The folder is not valid.";
        }
        entry = ok;
        return null;
    }
}
