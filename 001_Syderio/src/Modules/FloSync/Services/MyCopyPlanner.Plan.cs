namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Turns a scan of my folder (on the drive and in my folder on the server) into the list of things
/// to do. Pure: the caller has already looked at both disks.
///
/// "The same" means the server already holds a file at that place with the same size and, where
/// there are bytes, the same content, so removing one cannot leave me short of the other.
/// </summary>
public static class MyCopyPlanner
{
    /// <summary>"sub\a.txt" → parts. Never null, no empty middle parts.</summary>
    private static string[] Parts(string rel)
        => rel.Replace('/', '\\').Trim('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// An empty dir means the top of the folder, so no leading separator is added: Join("",
    /// "a.txt") is "a.txt", Join("sub", "a.txt") is "sub\a.txt".
    /// </summary>
    private static string Join(string dir, string name) => dir.Length == 0 ? name : dir + "\\" + name;

    /// <summary>
    /// A top-level rel has no separator and yields "", which every walk up the parents treats as
    /// the stop.
    /// </summary>
    private static string ParentOf(string rel) => rel.LastIndexOf('\\') is >= 0 and var i ? rel[..i] : "";

    private static string LeafOf(string rel) => rel.LastIndexOf('\\') is >= 0 and var i ? rel[(i + 1)..] : rel;

    public static MyCopyPlan Plan(MyCopyPlanInput input)
    {
        // My folder on the server, keyed by rel (case-insensitive).
        var server = new Dictionary<string, MyCopyServerEntry>(StringComparer.OrdinalIgnoreCase);
        // Keys are normalised the same way as the drive's rels so the lookups below compare like
        // with like; a later duplicate rel overwrites an earlier one.
        foreach (var e in input.Server) server[e.Rel.Replace('/', '\\').Trim('\\')] = e;

        // Every folder that exists on the server, whether listed itself or implied by what is inside it.
        // Code-folder markers are taken from the server listing as well as from the drive; a marker on
        // the drive only counts where its parent folder is already on the server.
        var serverDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "" };
        foreach (var (rel, e) in server)
        {
            if (e.IsDirectory) serverDirs.Add(rel);
            // Parents are added even when not listed themselves, so a file "a\b\c.txt" makes "a\b"
            // and "a" count as present.
            for (var p = ParentOf(rel); p.Length > 0; p = ParentOf(p)) serverDirs.Add(p);
        }
        var roots = new List<string>();
        foreach (var (rel, e) in server)
            if (!e.IsDirectory && CodeRootSet.IsMarker(LeafOf(rel))) roots.Add(rel);
        // A marker found only on the drive is admitted just where its folder already exists on the
        // server.
        foreach (var o in input.Old.Select(x => x with { Rel = x.Rel.Replace('/', '\\').Trim('\\') }))
            if (!o.IsDirectory && CodeRootSet.IsMarker(LeafOf(o.Rel))
                && serverDirs.Contains(ParentOf(o.Rel))) roots.Add(o.Rel);
        var codeRoots = CodeRootSet.FromMarkers(roots);

        // Shallow entries come first, so a folder is judged and added to covered before anything
        // under it is reached; the name sort makes the order, and so the clash names, repeatable.
        var old = input.Old
            .Select(o => o with { Rel = o.Rel.Replace('/', '\\').Trim('\\') })
            .Where(o => o.Rel.Length > 0)
            .OrderBy(o => Parts(o.Rel).Length)
            .ThenBy(o => o.Rel, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Deep size of each folder (all its files, sub-folders included).
        var deep = new Dictionary<string, (int Count, long Bytes)>(StringComparer.OrdinalIgnoreCase);
        // What the folder would give us — its shared, locally present files only.
        var give = new Dictionary<string, (int Count, long Bytes)>(StringComparer.OrdinalIgnoreCase);
        foreach (var o in old)
        {
            if (o.IsDirectory) continue;
            // Online-only and not-shared files still count toward deep, but not toward give, since
            // they would not be copied.
            var counts = !o.OnlineOnly && !IsNotShared(o.Rel);
            for (var p = ParentOf(o.Rel); p.Length > 0; p = ParentOf(p))
            {
                // A negative size counts as zero bytes so an unknown size never lowers the totals.
                deep.TryGetValue(p, out var d); deep[p] = (d.Count + 1, d.Bytes + Math.Max(0, o.Size));
                if (counts) { give.TryGetValue(p, out var g); give[p] = (g.Count + 1, g.Bytes + Math.Max(0, o.Size)); }
            }
        }

        var items = new List<MyCopyItem>();
        var covered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var planned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // names already reserved here
        long bytesToDrive = 0;
        bool anyCode = false;

        // The shared, locally present files under each folder, used to tell whether a folder already
        // on the server holds the same data.
        var shareableUnder = new Dictionary<string, List<MyCopyOldEntry>>(StringComparer.OrdinalIgnoreCase);
        foreach (var o in old)
        {
            if (o.IsDirectory || o.OnlineOnly || IsNotShared(o.Rel)) continue;
            for (var p = ParentOf(o.Rel); p.Length > 0; p = ParentOf(p))
            {
                if (!shareableUnder.TryGetValue(p, out var l)) shareableUnder[p] = l = [];
                l.Add(o);
            }
        }

        foreach (var o in old)
        {
            // Relies on the depth ordering: a child is only skipped if its folder was planned
            // earlier in this same loop.
            if (InsideCovered(o.Rel)) continue;                              // under folder copied whole

            var dir = ParentOf(o.Rel);
            var leaf = LeafOf(o.Rel);
            // What the path to this entry's folder adds: the folder's own length, then the relative
            // folder and its separator.
            var pathLen = input.FolderPathLength + (dir.Length > 0 ? dir.Length + 1 : 0);

            var already = server.TryGetValue(o.Rel, out var sameServer);
            // A folder of the same name implied by server files counts as present even though it
            // has no listing entry of its own.
            var sameFolderHere = !already && serverDirs.Contains(o.Rel);

            // Not-shared switch wins over everything — before any other rule.
            if (input.IsNotShared(o.Rel))
            {
                items.Add(new MyCopyItem(MyCopyKind.NotShared, o.Rel, o.IsDirectory, o.Size, o.ModifiedUtc, null,
                    o.IsDirectory ? deep.GetValueOrDefault(o.Rel).Count : 1,
                    o.IsDirectory ? deep.GetValueOrDefault(o.Rel).Bytes : Math.Max(0, o.Size)));
                // Marking the folder covered keeps its children out of the plan, as they are
                // already counted in its deep totals.
                if (o.IsDirectory) covered.Add(o.Rel);
                continue;
            }

            if (o.IsDirectory)
            {
                // Already a folder on the server under the same name, or a code folder: nothing to do
                // for the folder itself.
                if (already && sameServer.IsDirectory || sameFolderHere) continue;
                if (codeRoots.Contains(o.Rel, true)) continue;
                var cost = give.GetValueOrDefault(o.Rel);

                // Greyed-folder rule: a folder holding nothing shared is not copied at all.
                if (cost.Count == 0)
                {
                    // Covered too, so its not-shared or online-only children are not planned one
                    // by one.
                    items.Add(new MyCopyItem(MyCopyKind.EmptyFolder, o.Rel, true, 0, o.ModifiedUtc, null, 0, 0));
                    covered.Add(o.Rel);
                    continue;
                }

                // Online-only children inside are reported as blocked even when the folder is copied whole.
                foreach (var other in old)
                    if (!other.IsDirectory && other.OnlineOnly && other.Rel.StartsWith(o.Rel + "\\", StringComparison.OrdinalIgnoreCase)
                        && !IsNotShared(other.Rel))
                        items.Add(new MyCopyItem(MyCopyKind.OnlineOnlyBlocked, other.Rel, false, other.Size,
                            other.ModifiedUtc, null, 1, Math.Max(0, other.Size)));

                // Set only by NameTaken during BuildFolder, when a server folder at a candidate
                // name holds the same data.
                var reuseDir = (string?)null;
                var newName = TakeoverClashNames.BuildFolder(leaf, input.UserName, NameTaken, pathLen);
                var newRel = Join(dir, newName);
                // Covered whether reused or copied, so no child is planned again on its own.
                covered.Add(o.Rel);
                if (reuseDir is not null)
                    items.Add(new MyCopyItem(MyCopyKind.AlreadyBroughtIn, o.Rel, true, 0, o.ModifiedUtc, reuseDir, cost.Count, cost.Bytes));
                else
                { planned.Add(newRel); items.Add(new MyCopyItem(MyCopyKind.WholeFolderNamed, o.Rel, true, 0, o.ModifiedUtc, newRel, cost.Count, cost.Bytes)); bytesToDrive += cost.Bytes; }
                continue;

                // A name already in use on the server is reused when the folder there already holds
                // the same files with the same content; otherwise it counts as taken.
                bool NameTaken(string n)
                {
                    var name = Join(dir, n);
                    if (planned.Contains(name)) return true;
                    if (!(serverDirs.Contains(name) || server.ContainsKey(name))) return false;
                    if (SameContents(o.Rel, name)) { reuseDir = name; return false; }
                    return true;
                }
            }
            if (o.OnlineOnly)
            {
                // A negative size is taken as unknown and accepted as a match on name alone.
                if (already && !sameServer.IsDirectory && (o.Size < 0 || sameServer.Size == o.Size))
                { items.Add(new MyCopyItem(MyCopyKind.AlreadyOnServer, o.Rel, false, o.Size, o.ModifiedUtc, null, 1, Math.Max(0, o.Size))); continue; }
                items.Add(new MyCopyItem(MyCopyKind.OnlineOnlyBlocked, o.Rel, false, o.Size, o.ModifiedUtc, null, 1, Math.Max(0, o.Size)));
                continue;
            }

            var userRootFile = codeRoots.Contains(o.Rel, false);    // a file belonging to a code folder
            if (userRootFile) anyCode = true;

            // No file of that name on the server.
            if (!already || sameServer.IsDirectory)
            {
                if (userRootFile)
                {
                    // A code-folder file goes up under its own name only when nothing of that
                    // name, file or folder, is on the server.
                    if (input.CodeRule == CodeFolderRule.Rule5c && !already && !sameFolderHere)
                    { items.Add(new MyCopyItem(MyCopyKind.CopyUp, o.Rel, false, o.Size, o.ModifiedUtc, o.Rel, 1, Math.Max(0, o.Size))); planned.Add(o.Rel); bytesToDrive += Math.Max(0, o.Size); }
                    else items.Add(new MyCopyItem(MyCopyKind.UserToHolding, o.Rel, false, o.Size, o.ModifiedUtc, null, 1, Math.Max(0, o.Size)));
                }
                else AddNamedFile(items, planned, o, dir, leaf, pathLen, input, server, MyCopyKind.OnlyMineNamed, ref bytesToDrive);
                continue;
            }

            // Already there: same size and (when compared) same content.
            if (o.Size == sameServer.Size && (o.Size == 0 || input.Compare(o.Rel, sameServer.Rel) == MyCopyContent.Same))
            { items.Add(new MyCopyItem(MyCopyKind.Same, o.Rel, false, o.Size, o.ModifiedUtc, o.Rel, 1, Math.Max(0, o.Size))); if (!sameServer.Held) bytesToDrive += Math.Max(0, o.Size); continue; }

            if (userRootFile)
            {
                // A drive copy newer than the server's by more than the allowance replaces it;
                // otherwise the drive's copy goes to holding.
                if (input.CodeRule == CodeFolderRule.Rule5c && o.ModifiedUtc > sameServer.ModifiedUtc + input.NewerBy)
                {
                    items.Add(new MyCopyItem(MyCopyKind.UserReplaces, o.Rel, false, o.Size, o.ModifiedUtc, o.Rel, 1, Math.Max(0, o.Size)));
                    // Example: 10 bytes up over a 7-byte server copy counts 17, as room for both
                    // is needed.
                    bytesToDrive += Math.Max(0, o.Size) + Math.Max(0, sameServer.Size);        // drive copy + rollback of old bytes
                }
                else items.Add(new MyCopyItem(MyCopyKind.UserToHolding, o.Rel, false, o.Size, o.ModifiedUtc, null, 1, Math.Max(0, o.Size)));
            }
            else
            {
                AddNamedFile(items, planned, o, dir, leaf, pathLen, input, server, MyCopyKind.Named, ref bytesToDrive);
            }
        }

        // HasCode is true when any code root exists, even if no drive file fell inside one.
        return new MyCopyPlan(items) { BytesToDrive = bytesToDrive, HasCode = anyCode || codeRoots.Count > 0 };

        // ------------------------------------------------------------------
        bool IsNotShared(string rel)
        {
            // Starts at the entry itself, so a switch on the entry or any parent excludes it.
            for (var p = rel; p.Length > 0; p = ParentOf(p))
                if (input.IsNotShared(p)) return true;
            return false;
        }

        bool InsideCovered(string rel)
        {
            if (covered.Count == 0) return false;
            for (var p = ParentOf(rel); p.Length > 0; p = ParentOf(p))
                if (covered.Contains(p)) return true;
            return false;
        }

        // Does this folder on the server hold the same data as my folder? The same places with the
        // same sizes, and where there are bytes, the same content. An empty folder is no evidence
        // either way, so it never matches.
        bool SameContents(string oldDir, string serverDir)
        {
            if (!shareableUnder.TryGetValue(oldDir, out var kids) || kids.Count == 0) return false;
            foreach (var o in kids)
            {
                // Maps the same relative place under the server folder: "old\a\b.txt" under oldDir
                // "old" becomes serverDir + "\a\b.txt".
                var pair = serverDir + "\\" + o.Rel[(oldDir.Length + 1)..];
                if (!server.TryGetValue(pair, out var s) || s.IsDirectory || s.Size != o.Size) return false;
                // Content is compared only for files with bytes; size alone decides for empty
                // files.
                if (o.Size > 0 && input.Compare(o.Rel, pair) != MyCopyContent.Same) return false;
            }
            return true;
        }
    }

    /// <summary>Plans one file under a free name, or reuses a copy already brought in.</summary>
    /// <param name="items">The plan being built.</param>
    /// <param name="planned">The names already reserved by this run.</param>
    /// <param name="o">The file, from the scan.</param>
    /// <param name="dir">The folder it is in, relative.</param>
    /// <param name="leaf">The file's own name.</param>
    /// <param name="pathLen">How long the path to the file's folder will be.</param>
    /// <param name="input">The run's inputs.</param>
    /// <param name="server">The user's server folder.</param>
    /// <param name="kind">The kind the planned item gets.</param>
    /// <param name="bytesToDrive">The run's counted cost, for the space check.</param>
    static void AddNamedFile(List<MyCopyItem> items, HashSet<string> planned, MyCopyOldEntry o,
        string dir, string leaf, int pathLen, MyCopyPlanInput input,
        Dictionary<string, MyCopyServerEntry> server, MyCopyKind kind, ref long bytesToDrive)
    {
        string? reuse = null;
        // reuse is set as a side effect of Taken, so it must be read only after Build returns.
        var name = TakeoverClashNames.Build(leaf, input.UserName, n => Taken(n, o), pathLen);
        var newRel = Join(dir, name);
        if (reuse is not null)
        { items.Add(new MyCopyItem(MyCopyKind.AlreadyBroughtIn, o.Rel, false, o.Size, o.ModifiedUtc, reuse, 1, Math.Max(0, o.Size))); return; }
        planned.Add(newRel);
        items.Add(new MyCopyItem(kind, o.Rel, false, o.Size, o.ModifiedUtc, newRel, 1, Math.Max(0, o.Size)));
        bytesToDrive += Math.Max(0, o.Size);

        bool Taken(string n, MyCopyOldEntry old)
        {
            var target = Join(dir, n);
            if (planned.Contains(target)) return true;                  // taken by an earlier planned rel
            if (!server.TryGetValue(target, out var t))                 // free at the server unless a folder is implied there
                return server.Keys.Any(k => k.StartsWith(target + "\\", StringComparison.OrdinalIgnoreCase));
            // Reuse an earlier bring-in at the same place only when it really is this file — the
            // same size and the same bytes: a different file under a name that already exists must
            // still get its own copy.
            if (!t.IsDirectory && t.Size == old.Size && old.Size >= 0 && input.Compare(old.Rel, target) == MyCopyContent.Same)
            { reuse = target; return false; }
            return true;                                                  // different content: keep looking for a free name
        }
    }
}
