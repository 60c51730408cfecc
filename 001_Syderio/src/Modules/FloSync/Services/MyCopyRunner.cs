using System.Globalization;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

// Brings what the old tool already has in: checks, compares, copies, journals, and once every file is
// settled in a real run, takes the brought-in files out of the old folder.
public sealed class MyCopyRunner
{
    private readonly IMyCopyDrive _drive;
    private readonly MyCopyOptions _o;
    private readonly Func<DateTime> _now;

    public MyCopyRunner(IMyCopyDrive drive, MyCopyOptions options)
    {
        _drive = drive;
        _o = options;
        _now = options.Now ?? (() => DateTime.UtcNow);
    }

    // A named pause for the timing tests (never in normal use).
    private void Step(string name) => _o.Hooks?.Step?.Invoke(name);

    // The old folder for a relative path in it.
    private string OldAbs(string rel) => Path.Combine(_o.OldRoot, rel);
    private string DriveAbs(string rel) => Path.Combine(_o.DriveRoot, rel);

    // ---------------- preview ----------------

    public async Task<(MyCopyScan Scan, MyCopyPlan Plan, IReadOnlyList<string> Unknown)> PreviewAsync(
        IProgress<MyCopyProgress>? progress, CancellationToken ct)
    {
        progress?.Report(new MyCopyProgress("Looking at your folder", 0, 0));
        var scan = await Task.Run(() => _o.Scanner is not null ? _o.Scanner(_o.OldRoot, ct) : MyCopyScanner.Scan(_o.OldRoot, ct)).ConfigureAwait(false);
        Step("scanned");
        var server = await _drive.ListAsync(ct).ConfigureAwait(false);
        // The server's paths are matched without regard to case, as the old folder's are; a server
        // listing with two entries differing only in case makes ToDictionary throw.
        var byRel = server.ToDictionary(s => s.Rel, s => s, StringComparer.OrdinalIgnoreCase);

        // Every folder on the server, also the ones only implied by the paths of its entries.
        var serverDirs = new HashSet<string>(server.Where(s => s.IsDirectory).Select(s => s.Rel), StringComparer.OrdinalIgnoreCase);
        foreach (var e in server)
        {
            // Walks up from each entry's parent to the root, so "a\b\c.txt" adds "a\b" and "a"
            // even when the listing has no folder entry for them.
            for (var p = ParentOf(e.Rel); p.Length > 0; p = ParentOf(p)) serverDirs.Add(p);
        }

        // The server copies worth asking about: the one at the same path with the same size, and the
        // copies beside it that carry this person's clash name.
        var who = TakeoverClashNames.Who(_o.UserName);
        var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // All the server's files, by their folder (found once, not once per file).
        var servFiles = server.Where(s => !s.IsDirectory).GroupBy(s => ParentOf(s.Rel), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        // Online-only files and names that are never shared are not compared, so no server lookup
        // is spent on them.
        foreach (var od in scan.Entries.Where(e => !e.IsDirectory && !e.OnlineOnly && !_o.IsNotShared(e.Rel)))
        {
            // The copy at the same path, when it has the same size.
            if (byRel.TryGetValue(od.Rel, out var atSame) && !atSame.IsDirectory && atSame.Size == od.Size && od.Size > 0) wanted.Add(atSame.Rel);
            if (servFiles.TryGetValue(ParentOf(od.Rel), out var inPlace))
            {
                // The clash name is built from the name without its extension, so "report.txt" is
                // looked for as "report - <person>...txt" in the same folder.
                var (leafForm, ext) = TakeoverClashNames.Split(Path.GetFileName(od.Rel));
                // Any copy in this file's folder of the same size that carries the clash name written for this file.
                foreach (var s in inPlace)
                {
                    if (s.Size != od.Size || od.Size <= 0) continue;
                    var sName = Path.GetFileName(s.Rel);
                    // Both the start and the end have to match, so a clash copy with a different
                    // extension is not taken as this file's.
                    if (sName.StartsWith(leafForm + " - " + who, StringComparison.OrdinalIgnoreCase) && sName.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) wanted.Add(s.Rel);
                }
            }
        }

        // The files of a local folder the server does not have, as an earlier run may have copied them
        // into a clash-named folder beside it.
        foreach (var odSub in scan.Entries.Where(e => e.IsDirectory && !byRel.ContainsKey(e.Rel) && !serverDirs.Contains(e.Rel)))
        {
            var sParent = ParentOf(odSub.Rel);
            // The leaf is cut after the parent and its backslash; a top-level folder has an empty
            // parent, so the whole path is the leaf.
            var sLeaf = odSub.Rel[(sParent.Length == 0 ? 0 : sParent.Length + 1)..];
            foreach (var d in serverDirs.Where(d => ParentOf(d).Equals(sParent, StringComparison.OrdinalIgnoreCase)
                                                    && d[(sParent.Length == 0 ? 0 : sParent.Length + 1)..].StartsWith(sLeaf + " - " + who, StringComparison.OrdinalIgnoreCase)))
                foreach (var od in scan.Entries.Where(e => !e.IsDirectory && !e.OnlineOnly && e.Size > 0 && e.Rel.StartsWith(odSub.Rel + "\\", StringComparison.OrdinalIgnoreCase)))
                {
                    // The file's path under the local folder is moved under the clash-named server
                    // folder, so "a\f\x.txt" with d "a\f - <person>" gives "a\f - <person>\x.txt".
                    var atSame = d + "\\" + od.Rel[(odSub.Rel.Length + 1)..];
                    if (byRel.TryGetValue(atSame, out var se) && !se.IsDirectory && se.Size == od.Size) wanted.Add(atSame);
                }
        }
        // One server lookup per wanted copy.
        var hashes = new Dictionary<string, MyCopyServerFile>(StringComparer.OrdinalIgnoreCase);
        var fetched = 0;
        // Lookups run one after another, so cancelling stops between two server calls and never in
        // the middle of the loop's dictionary writes.
        foreach (var rel in wanted)
        {
            ct.ThrowIfCancellationRequested();
            hashes[rel] = await _drive.ServerFileAsync(rel, ct).ConfigureAwait(false);
            progress?.Report(new MyCopyProgress("Asking the server", ++fetched, wanted.Count, rel));
        }

        var cache = new Dictionary<(string Old, string Server), MyCopyContent>();
        var unknown = new List<string>();
        var compared = 0;
        // The planner may ask about the same pair more than once; the cache makes each pair cost
        // one read of the old file and one progress report.
        MyCopyContent Compare(string oldRel, string serverRel)
        {
            if (cache.TryGetValue((oldRel, serverRel), out var hit)) return hit;
            ct.ThrowIfCancellationRequested();
            progress?.Report(new MyCopyProgress("Comparing with the server's files", ++compared, 0, oldRel));
            var answer = MyCopyContent.Unknown;
            try
            {
                hashes.TryGetValue(serverRel, out var sf);
                // The server's block hash is preferred because it needs no local copy on the
                // drive; the drive's file is read only when it is fully local, not a placeholder.
                if (sf?.BlocksHash is not null)
                {
                    // The server's block hash answers it.
                    using var fs = new FileStream(OldAbs(oldRel), FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan);
                    answer = BlocksHash.Matches(fs, sf.Size, sf.BlocksHash, ct, out _) ? MyCopyContent.Same : MyCopyContent.Different;
                }
                else if (!_drive.IsPlaceholder(serverRel) && File.Exists(DriveAbs(serverRel)))
                    answer = MyCopyFiles.SameBytes(OldAbs(oldRel), DriveAbs(serverRel), ct) ? MyCopyContent.Same : MyCopyContent.Different;
            }
            catch (OperationCanceledException) { throw; }
            catch { answer = MyCopyContent.Unknown; }
            // Every Unknown makes RunAsync stop before changing anything, so the person is told to
            // try again rather than a guess being acted on.
            if (answer == MyCopyContent.Unknown) unknown.Add(oldRel);
            return cache[(oldRel, serverRel)] = answer;
        }

        var plan = await Task.Run(() => MyCopyPlanner.Plan(new MyCopyPlanInput
        {
            Old = scan.Entries, Server = server, UserName = _o.UserName, CodeRule = _o.CodeRule ?? MyCopyCodeFolderPolicy.Current.Rule, Compare = Compare, IsNotShared = _o.IsNotShared,
            FolderPathLength = _o.DriveRoot.TrimEnd('\\').Length + 1
        })).ConfigureAwait(false);
        Step("planned");
        return (scan, plan, unknown);
    }

    private static string ParentOf(string rel)
    {
        var i = rel.LastIndexOf('\\');
        // A path with no backslash has the root as its parent, written as the empty string, which
        // ends the parent walks above.
        return i < 0 ? "" : rel[..i];
    }

    // ---------------- run ----------------

    public async Task<MyCopyResult> RunAsync(IProgress<MyCopyProgress>? progress, CancellationToken ct,
        (MyCopyScan Scan, MyCopyPlan Plan)? precomputed = null)
    {
        // The journal is made first, so even a run stopped during the preview has an id.
        var journal = new MyCopyJournal(_o.JournalFolder, MyCopyJournal.NewId());
        MyCopyScan scan;
        MyCopyPlan plan;
        IReadOnlyList<string> unknown;
        if (precomputed is not null)
        {
            (scan, plan) = precomputed.Value;
            // A precomputed plan comes with no list of unknown files, so the caller is expected to
            // have checked them in its own preview.
            unknown = Array.Empty<string>();
        }
        else
        {
            try { (scan, plan, unknown) = await PreviewAsync(progress, ct).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                // Nothing has been changed yet, and the next run checks again.
                return MyCopyResult.Of(MyCopyState.Stopped, "Stopped before anything was changed.", journal.Id);
            }
        }
        // Unknown comparisons and a blocked plan both return before journal.Start, so nothing is
        // journalled and no file is touched.
        if (unknown.Count > 0)
        {
            return new MyCopyResult(MyCopyState.Waiting, unknown.Count.ToString("N0", CultureInfo.InvariantCulture) + " files cannot be compared with the server's yet. Nothing was changed. Try again in a minute.",
                journal.Id, plan, 0, 0, 0, 0, 0, 0, unknown.Select(u => u + " cannot be compared with the server's right now").ToList(), Array.Empty<string>(),
                Array.Empty<string>(), null);
        }
        if (plan.Blocked)
        {
            return new MyCopyResult(MyCopyState.Blocked, "Some files are online only in your old sync tool. Make them available offline first.",
                journal.Id, plan, 0, 0, 0, 0, 0, 0, Array.Empty<string>(), Array.Empty<string>(),
                plan.BlockedItems.Select(i => i.Rel + " is online only in your old sync tool").ToList(), null);
        }

        // Everything from here on is journalled; an item is recorded only after its copy is in
        // place, so a stopped run leaves no record of a file that is not there.
        journal.Start(_o.FolderId, _o.FolderName, _o.OldRoot, _o.DriveRoot, _o.UserName, _o.Mode.ToString());
        Step("journal-started");

        var pending = new List<string>();
        var left = new List<string>();
        var same = 0;
        var named = 0;
        var copiedUp = 0;
        var replaced = 0;
        var aside = 0;
        var total = plan.Items.Count;
        var done = 0;

        MyCopyState state;
        var message = "";
        try
        {
            foreach (var item in plan.Items)
            {
                ct.ThrowIfCancellationRequested();
                // done++ reports the count before this item, so the first report is 0 of total.
                progress?.Report(new MyCopyProgress("Bringing your files in", done++, total, item.Rel));
                Step("item:" + item.Kind + ":" + item.Rel);
                switch (item.Kind)
                {
                    case MyCopyKind.Same:
                    {
                        if (await DoSameAsync(item, journal, pending, ct).ConfigureAwait(false)) same++;
                        break;
                    }
                    case MyCopyKind.AlreadyBroughtIn:
                    {
                        if (item.IsDirectory)
                        {
                            var prefix = item.Rel + "\\";
                            // A folder an earlier run already brought in is journalled file by
                            // file, so the clean-up can check and remove each old file on its own.
                            foreach (var s in scan.Entries.Where(e => !e.IsDirectory && !e.OnlineOnly && e.Rel.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && !NotSharedOrBelow(e.Rel)))
                                journal.AddFile("copy", s.Rel, s.Size, item.Target + "\\" + s.Rel[prefix.Length..]);
                        }
                        else
                            journal.AddFile("copy", item.Rel, item.Size, item.Target);
                        same++;
                        break;
                    }
                    case MyCopyKind.Named:
                    case MyCopyKind.OnlyMineNamed:
                    {
                        if (DoNamedFile(item, journal, pending, ct)) named++;
                        break;
                    }
                    case MyCopyKind.WholeFolderNamed:
                    {
                        if (DoWholeFolder(item, scan, journal, pending, ct)) named++;
                        break;
                    }
                    case MyCopyKind.CopyUp:
                    {
                        if (DoCopyUp(item, journal, pending, ct)) copiedUp++;
                        break;
                    }
                    case MyCopyKind.UserReplaces:
                    {
                        if (await DoReplaceAsync(item, journal, pending, ct).ConfigureAwait(false)) replaced++;
                        break;
                    }
                    case MyCopyKind.UserToHolding:
                    {
                        if (DoHolding(item, journal, pending, ct)) aside++;
                        break;
                    }
                    case MyCopyKind.NotShared:
                        // A never-shared item is listed as left behind and never journalled, so
                        // the clean-up never takes it out of the old folder.
                        left.Add(item.Rel + (item.IsDirectory ? " (folder, " + item.Files.ToString("N0", CultureInfo.InvariantCulture) + " files)" : "") + " is a name FloSync never shares and stays in your old folder");
                        break;
                    case MyCopyKind.AlreadyOnServer:
                        left.Add(item.Rel + " is online only in your old sync tool and the drive has it already");
                        break;
                    case MyCopyKind.OnlineOnlyBlocked:
                        // Already reported by the plan as a block.
                        break;
                    case MyCopyKind.EmptyFolder:
                        // An empty folder is just made in its place, nothing to count.
                        break;
                }
            }
            // Files the scan could not read are listed as left behind too; they are not in the
            // plan, so they do not hold back the clean-up.
            foreach (var p in scan.Problems)
                left.Add(p.Rel + " " + p.Text);

            // The old folder is cleared only in a real run, and only once every file is settled.
            var cleaned = 0;
            // One pending file is enough to keep the whole old folder untouched, because the
            // clean-up works from the journal and a file still waiting has no verified copy to
            // fall back on.
            if (_o.Mode == MyCopyMode.OneGo && pending.Count == 0)
                cleaned = await CleanUpOldFilesAsync(journal, progress, ct).ConfigureAwait(false);
            else if (_o.Mode == MyCopyMode.OneGo)
                message = pending.Count.ToString("N0", CultureInfo.InvariantCulture) + " files are not done yet, so nothing was taken out of your old folder. Run it again.";

            // A test run ends Done when nothing is pending, although it never clears the old
            // folder.
            state = pending.Count == 0 ? MyCopyState.Done : MyCopyState.Partial;
            Step("finishing");

            // One list for the folder, written once everything is settled.
            var listFile = MyCopyList.Write(_o.ListFolder ?? _o.JournalFolder, _o.FolderName, _o.UserName,
                plan, journal, _o.HoldingRoot, _o.OldRoot, _o.DriveRoot, _o.Mode, pending, left,
                state.ToString().ToLowerInvariant(), _now());
            journal.End(state == MyCopyState.Done ? "finished" : "partial", message);
            // Earlier tries are ended only after this journal is ended, so the newest journal of a
            // folder is the one a reader trusts.
            SupersedeEarlierTries(journal);
            return new MyCopyResult(state, message, journal.Id, plan, same, named, copiedUp, replaced, aside, cleaned, pending, left,
                scan.Problems.Select(p => p.Rel + " " + p.Text).ToList(), listFile);
        }
        catch (OperationCanceledException)
        {
            // What was copied before the stop is already journalled and stays; the next run finds
            // those copies and settles them without copying them again.
            journal.End("stopped", "stopped by the person");
            return new MyCopyResult(MyCopyState.Stopped, "Stopped. What was done stays done, and the rest is picked up by the next run.",
                journal.Id, plan, same, named, copiedUp, replaced, aside, 0, pending, left, Array.Empty<string>(), null);
        }
    }

    // The earlier unfinished journals of the same folder are ended as superseded by this run.
    private void SupersedeEarlierTries(MyCopyJournal current)
    {
        try
        {
            // Journals of other folders are left alone; only the start line's folderId ties a
            // journal to this folder.
            foreach (var old in MyCopyJournal.Unfinished(_o.JournalFolder))
            {
                // The current journal is skipped by its id, as it has already been ended.
                if (string.Equals(old.Id, current.Id, StringComparison.Ordinal)) continue;
                if (old.StartLine()?["folderId"]?.GetValue<string>() == _o.FolderId)
                    old.End("superseded", "a later run of the same folder finished: " + current.Id);
            }
        }
        catch { /* the taking-over is only tidying up at the end */ }
    }

    // ---------------- one file ----------------

    private async Task<bool> DoSameAsync(MyCopyItem item, MyCopyJournal journal, List<string> pending, CancellationToken ct)
    {
        var rel = item.Rel;
        // The server is asked again here, since the listing used for the plan may be out of date
        // by the time this item is reached.
        var sf = await _drive.ServerFileAsync(rel, ct).ConfigureAwait(false);
        // A copy the drive no longer lists waits for the next run.
        if (sf is null)
        {
            pending.Add(rel + " waits, the server does not list it right now");
            return false;
        }
        var placeholder = _drive.IsPlaceholder(rel);
        // An empty file on the server needs no check; the plan only marks it the same when the
        // local file is empty too.
        if (sf.Size == 0) { journal.AddFile("same", rel, 0); return true; }

        if (sf.BlocksHash is not null)
        {
            // The local file is opened once and checked against the server's block hash, and the
            // same open file is what the drive adopts, so bytes cannot change between the check
            // and the hand-over.
            var verified = VerifiedLocalFile.TryOpen(OldAbs(rel), sf.Size, sf.BlocksHash, ct, out var openProblem);
            if (verified is null) { pending.Add(rel + " waits, " + openProblem); return false; }
            using (verified)
            {
                Step("same-verified:" + rel);
                if (placeholder)
                {
                    // A placeholder on the drive is handed the verified local file.
                    var adopted = await _drive.AdoptAsync(rel, verified, ct).ConfigureAwait(false);
                    // AlreadyHeld means the drive already holds that content, so it counts as
                    // settled like a new adoption.
                    if (!adopted.Ok && !adopted.AlreadyHeld) { pending.Add(rel + " waits, " + adopted.Reason); return false; }
                }
                Step("same-adopted:" + rel);
                journal.AddFile("same", rel, sf.Size, hash: sf.BlocksHash);
                return true;
            }
        }

        // No hash from the server: the bytes are compared byte by byte.
        if (!placeholder && MyCopyFiles.SameBytes(OldAbs(rel), DriveAbs(rel), ct))
        {
            journal.AddFile("same", rel, sf.Size);
            return true;
        }
        pending.Add(rel + " waits, it cannot be compared with the server's right now");
        return false;
    }

    private CopyCheck? CopyInto(string oldAbs, string finalAbs, string rel, List<string> pending, CancellationToken ct)
    {
        // The copy goes to a temp name in the same folder, so the final name only ever appears
        // with complete, verified bytes, and the move is a rename.
        var temp = MyCopyFiles.TempNameBeside(finalAbs);
        Step("copy:" + rel);
        var result = MyCopyFiles.CopyVerified(oldAbs, temp, ct);
        if (!result.Ok)
        {
            pending.Add(rel + " waits, " + result.Reason);
            return null;
        }
        Step("copied:" + rel);
        // File.Move without overwrite fails when the name exists, so a file that appeared there
        // meanwhile is never replaced.
        try { File.Move(temp, finalAbs); }
        catch (IOException)
        {
            // Another copy took the name while the file was being copied (it is not an error).
            try { File.Delete(temp); } catch { }
            // Ok false with a reason of "taken" tells the caller to try the next clash name, while
            // a null result means the copy itself failed and the item waits.
            return new CopyCheck(false, result.Sha256, result.Size, "taken");
        }
        Step("renamed:" + rel);
        return result;
    }

    private bool DoNamedFile(MyCopyItem item, MyCopyJournal journal, List<string> pending, CancellationToken ct)
    {
        var target = item.Target!;
        // Five names at most, so a folder where every name is taken ends as pending instead of
        // looping.
        for (var attempts = 0; attempts < 5; attempts++)
        {
            var abs = DriveAbs(target);
            // The clash name can lie in a folder the drive does not have yet, so it is created
            // first.
            Directory.CreateDirectory(Path.GetDirectoryName(abs)!);
            if (File.Exists(abs))
            {
                // Seen again on a later run: done when it is the very same copy.
                if (MyCopyFiles.SameBytes(OldAbs(item.Rel), abs, ct)) { journal.AddFile("copy", item.Rel, item.Size, target); return true; }
                // The name is taken by another file: the next name.
                target = NextFreeName(item.Rel, target);
                continue;
            }
            var check = CopyInto(OldAbs(item.Rel), abs, item.Rel, pending, ct);
            if (check is null) return false; // the copy failed, the item waits
            if (!check.Ok)
            {
                // Another copy took this name in the seconds between the look and the copy: the next name.
                target = NextFreeName(item.Rel, target);
                continue;
            }
            journal.AddFile("copy", item.Rel, item.Size, target, check.Sha256);
            Step("journaled:" + item.Rel);
            return true;
        }
        pending.Add(item.Rel + " waits, no free name was found");
        return false;
    }

    // The next clash name (" - person") in the folder of the taken name, written as a folder name
    // when the old path is a folder.
    private string NextFreeName(string rel, string takenTarget)
    {
        var dir = ParentOf(takenTarget);
        var leaf = Path.GetFileName(rel);
        // The old path decides between a file clash name and a folder clash name; the last
        // argument is the length of the drive root and folder in front of the name, with both
        // separators.
        var name = Directory.Exists(OldAbs(rel))
            ? TakeoverClashNames.BuildFolder(leaf, _o.UserName, n => Exists(dir, n), _o.DriveRoot.Length + 1 + dir.Length + 1)
            : TakeoverClashNames.Build(leaf, _o.UserName, n => Exists(dir, n), _o.DriveRoot.Length + 1 + dir.Length + 1);
        return dir.Length == 0 ? name : dir + "\\" + name;
    }

    private bool Exists(string dir, string name)
    {
        var abs = DriveAbs(dir.Length == 0 ? name : dir + "\\" + name);
        return File.Exists(abs) || Directory.Exists(abs);
    }

    // A clash-named folder: every file is copied into a temp folder beside the final name, and the temp
    // folder is only renamed onto its final name once every file is in place. An unfinished temp folder
    // and what is verified in it stay for the next run.
    private bool DoWholeFolder(MyCopyItem item, MyCopyScan scan, MyCopyJournal journal, List<string> pending, CancellationToken ct)
    {
        var prefix = item.Rel + "\\";
        var files = scan.Entries.Where(e => !e.IsDirectory && !e.OnlineOnly && e.Rel.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                                                && !NotSharedOrBelow(e.Rel))
            .OrderBy(e => e.Rel, StringComparer.OrdinalIgnoreCase).ToList();
        string target = item.Target!;
        var finalAbs = DriveAbs(target);
        // A name that is taken already moves on to the next clash name before any temp folder is
        // made.
        if (Directory.Exists(finalAbs) || File.Exists(finalAbs))
        {
            target = NextFreeName(item.Rel, target);
            finalAbs = DriveAbs(target);
        }
        // The temp folder is named from the final name, so a retry of the same folder to the same
        // target finds its earlier half-made copy.
        var tempAbs = finalAbs + ".mycopy.tmp";
        Directory.CreateDirectory(Path.GetDirectoryName(finalAbs)!);
        // The temp folder may be here already from an earlier run that could not finish this folder:
        // a verified file in it is not copied again.
        Directory.CreateDirectory(tempAbs);
        // Copied in first, all of it; the journal gets everything only once the folder itself is done.
        var planned = new List<(MyCopyOldEntry File, string Sha256)>();
        foreach (var f in files)
        {
            ct.ThrowIfCancellationRequested();
            // The path under the folder is kept, so subfolders come out the same in the temp
            // folder.
            var under = f.Rel[prefix.Length..];
            var atTemp = Path.Combine(tempAbs, under);
            Directory.CreateDirectory(Path.GetDirectoryName(atTemp)!);
            if (File.Exists(atTemp))
            {
                // An earlier run's copy there (the retry of a folder that was not finished).
                if (MyCopyFiles.SameBytes(OldAbs(f.Rel), atTemp, ct)) { planned.Add((f, "")); continue; }
                // A different file in the temp folder stops the whole folder, and all the temp
                // folder's copies stay for the next run.
                pending.Add(f.Rel + " waits, a different file is in the way in the half made copy");
                return false;
            }
            Step("copy:" + f.Rel);
            var check = MyCopyFiles.CopyVerified(OldAbs(f.Rel), atTemp, ct);
            if (!check.Ok) { pending.Add(f.Rel + " waits, " + check.Reason); return false; }
            Step("copied:" + f.Rel);
            planned.Add((f, check.Sha256));
        }
        Step("folder-complete:" + item.Rel);
        // Directory.Move fails when the final name has been taken, and the temp folder is left for
        // the next run.
        try { Directory.Move(tempAbs, finalAbs); }
        catch (IOException)
        {
            pending.Add(item.Rel + " waits, the new folder name was taken just now");
            return false;
        }
        Step("folder-renamed:" + item.Rel);
        // The journal gets the files only after the rename, so a record never points into the temp
        // folder.
        foreach (var (f, sha) in planned)
            journal.AddFile("copy", f.Rel, f.Size, target + "\\" + f.Rel[prefix.Length..], sha.Length == 0 ? null : sha);
        return true;
    }

    private bool NotSharedOrBelow(string rel)
    {
        // A file below a never-shared folder counts as never shared, so "a\b\x" is skipped when
        // "a" is.
        for (var r = rel; r.Length > 0; r = ParentOf(r)) if (_o.IsNotShared(r)) return true;
        return false;
    }

    private bool DoCopyUp(MyCopyItem item, MyCopyJournal journal, List<string> pending, CancellationToken ct)
    {
        var abs = DriveAbs(item.Target!);
        Directory.CreateDirectory(Path.GetDirectoryName(abs)!);
        if (File.Exists(abs))
        {
            if (MyCopyFiles.SameBytes(OldAbs(item.Rel), abs, ct)) { journal.AddFile("copy", item.Rel, item.Size, item.Target); return true; }
            // A different file at the target is never overwritten; the old copy is set aside in
            // the holding place.
            return DoHolding(item with { Kind = MyCopyKind.UserToHolding }, journal, pending, ct);
        }
        var check = CopyInto(OldAbs(item.Rel), abs, item.Rel, pending, ct);
        if (check is null) return false;
        // A name that became taken during the copy sends the old copy to the holding place as
        // well.
        if (!check.Ok) return DoHolding(item with { Kind = MyCopyKind.UserToHolding }, journal, pending, ct);
        journal.AddFile("copy", item.Rel, item.Size, item.Target, check.Sha256);
        return true;
    }

    private bool DoHolding(MyCopyItem item, MyCopyJournal journal, List<string> pending, CancellationToken ct)
    {
        // A copy already in the holding place (put there by an earlier run) is settled here,
        // not a second time.
        var held = MyCopyFiles.FindHeld(_o.HoldingRoot, item.Rel, OldAbs(item.Rel), ct);
        if (held is not null) { journal.AddFile("hold", item.Rel, item.Size, held); return true; }
        string target;
        // The holding target carries the current time; a holding place that cannot be used makes
        // the item wait and does not end the run.
        try { target = MyCopyFiles.HoldingTarget(_o.HoldingRoot, _now(), item.Rel); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { pending.Add(item.Rel + " waits, the holding place cannot be used (" + ex.Message + ")"); return false; }
        var room = HoldingRoomProblem(item.Size);
        if (room is not null) { pending.Add(item.Rel + " waits, " + room); return false; }
        Step("hold:" + item.Rel);
        var check = MyCopyFiles.CopyVerified(OldAbs(item.Rel), target, ct);
        if (!check.Ok) { pending.Add(item.Rel + " waits, " + check.Reason); return false; }
        Step("held:" + item.Rel);
        journal.AddFile("hold", item.Rel, item.Size, target, check.Sha256);
        return true;
    }

    // Whether the holding place has room for the given bytes; null when it has, or when that cannot be told.
    private string? HoldingRoomProblem(long bytes)
    {
        // A negative size is treated as zero.
        try { return FloSyncCodeTree.RoomProblem(_o.HoldingRoot, Math.Max(0, bytes)); }
        catch { return null; } // an unreadable drive shows up when the copy itself is made
    }

    // The old copy takes the name back from the server's version: the server's version is set aside in the
    // holding place first, then the old copy is copied in beside it and moved onto the name, but only when
    // the server's version did not change meanwhile. What fails leaves the file as it is.
    private async Task<bool> DoReplaceAsync(MyCopyItem item, MyCopyJournal journal, List<string> pending, CancellationToken ct)
    {
        var rel = item.Rel;
        var final = DriveAbs(rel);
        // The drive is asked first to make the server's version local, since a placeholder has no
        // bytes that could be set aside.
        var held = await _drive.MakeHeldAsync(rel, ct).ConfigureAwait(false);
        if (!held.Ok) { pending.Add(rel + " waits, the server's version could not be brought here first (" + held.Reason + ")"); return false; }
        Step("replace-held:" + rel);
        FileInfo hold;
        try
        {
            hold = new FileInfo(final);
            if (!hold.Exists || _drive.IsPlaceholder(rel)) { pending.Add(rel + " waits, the server's version is not on this computer yet"); return false; }
        }
        catch (IOException) { pending.Add(rel + " waits, the server's version is not on this computer yet"); return false; }
        // Length and write time are taken before the setting aside, to tell later whether the
        // server's version changed meanwhile.
        var holdLen = hold.Length;
        var holdWritten = hold.LastWriteTimeUtc;

        // The server's version is set aside unless an earlier run did it already.
        var heldAt = MyCopyFiles.FindHeld(_o.HoldingRoot, rel, final, ct);
        if (heldAt is null)
        {
            try { heldAt = MyCopyFiles.HoldingTarget(_o.HoldingRoot, _now(), rel); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { pending.Add(rel + " waits, the holding place cannot be used (" + ex.Message + ")"); return false; }
            var room = HoldingRoomProblem(holdLen);
            if (room is not null) { pending.Add(rel + " waits, " + room); return false; }
            Step("replace-hold:" + rel);
            var set = MyCopyFiles.CopyVerified(final, heldAt, ct);
            if (!set.Ok) { pending.Add(rel + " waits, the server's version could not be set aside (" + set.Reason + ")"); return false; }
        }
        Step("replace-held-copied:" + rel);

        var temp = MyCopyFiles.TempNameBeside(final);
        var back = MyCopyFiles.CopyVerified(OldAbs(rel), temp, ct);
        if (!back.Ok) { pending.Add(rel + " waits, " + back.Reason); return false; }
        Step("replace-new-copied:" + rel);
        var now = new FileInfo(final);
        // The check comes after the slow copy, so a change made while copying is seen and the
        // server's newer version is not overwritten.
        if (!now.Exists || now.Length != holdLen || now.LastWriteTimeUtc != holdWritten)
        {
            // The server's version changed since it was set aside: nothing is replaced.
            try { File.Delete(temp); } catch { }
            pending.Add(rel + " waits, the server's version changed while it was set aside");
            return false;
        }
        // The overwrite is allowed only here, after the server's version is safely held.
        try { File.Move(temp, final, true); }
        catch (IOException e) { try { File.Delete(temp); } catch { } pending.Add(rel + " waits, the name is in use (" + e.Message + ")"); return false; }
        Step("replace-done:" + rel);
        // The journal points the name at itself, with the held copy noted as the aside.
        journal.AddFile("replaced", rel, item.Size, rel, back.Sha256, held: heldAt);
        return true;
    }

    // -------- clean-up --------

    // The files this run's journal recorded and that are not gone yet are taken out of the old folder:
    // each only when it still has the recorded size and its other side still checks out. A file is moved
    // to the removed-copies place and noted as gone; what cannot be moved is noted as kept. The folders
    // this emptied are removed afterwards.
    public async Task<int> CleanUpOldFilesAsync(MyCopyJournal journal, IProgress<MyCopyProgress>? progress, CancellationToken ct)
    {
        var all = journal.ReadAll();
        // Files already gone in this journal are skipped, so a second clean-up with the same
        // journal does not move them again.
        var gone = new HashSet<string>(all.Where(o => o["t"]?.GetValue<string>() == "gone").Select(o => o["rel"]!.GetValue<string>()), StringComparer.OrdinalIgnoreCase);
        var files = all.Where(o => o["t"]?.GetValue<string>() == "file")
            .GroupBy(o => o["rel"]!.GetValue<string>(), StringComparer.OrdinalIgnoreCase).Select(g => g.Last())
            .Where(o => !gone.Contains(o["rel"]!.GetValue<string>())).ToList();
        var store = new RemovedCopiesStore(_o.RemovedRoot, _now, true);
        var moved = 0;
        var done = 0;
        var emptied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in files)
        {
            ct.ThrowIfCancellationRequested();
            var rel = r["rel"]!.GetValue<string>();
            progress?.Report(new MyCopyProgress("Clearing your old folder", done++, files.Count, rel));
            var old = OldAbs(rel);
            if (!File.Exists(old)) continue; // already out of the old folder
            // A record with no size gives -1, which no file length matches, so such a file is
            // kept.
            var recorded = r["size"]?.GetValue<long>() ?? -1;
            try { if (new FileInfo(old).Length != recorded) continue; } catch { continue; } // changed since the run reached this file
            if (!await CounterpartIsRightAsync(r, rel, old, ct).ConfigureAwait(false))
            {
                // Its other side could not be checked again: kept, the next run decides again.
                journal.Note("kept", rel, "stays in your old folder, its copy could not be checked again");
                continue;
            }
            Step("old-out:" + rel);
            // The old file is moved into the removed-copies place instead of being deleted, so it
            // can still be got back.
            var put = store.Put(old, rel, _o.FolderName);
            if (put.State == BinPutState.Done)
            {
                journal.Gone(rel, put.Message);
                moved++;
                // Only the parent of a moved file is remembered; the walk upwards in
                // RemoveEmptiedFolders reaches the folders above it.
                emptied.Add(ParentOf(rel));
                Step("old-gone:" + rel);
            }
            else journal.Note("kept", rel, "stays in your old folder (" + put.Message + ")");
        }
        RemoveEmptiedFolders(_o.OldRoot, emptied);
        return moved;
    }

    // The other side of a name, as the bring-in wrote it: "same" is checked against the server,
    // a copy or a set-aside copy has to be the same content there as here.
    private async Task<bool> CounterpartIsRightAsync(JsonObject rec, string rel, string old, CancellationToken ct)
    {
        var how = rec["how"]?.GetValue<string>() ?? "";
        var dest = rec["dest"]?.GetValue<string>();
        var hash = rec["hash"]?.GetValue<string>();
        // A record with no size counts as zero, which a "same" record takes as an empty file.
        var size = rec["size"]?.GetValue<long>() ?? 0;
        switch (how)
        {
            case "same":
                if (size == 0) return true; // an empty file has no other copy to look for
                if (hash is not null)
                {
                    var s = await _drive.ServerFileAsync(rel, ct).ConfigureAwait(false);
                    // The server's file is checked against the recorded hash.
                    return s?.BlocksHash is not null && string.Equals(s.BlocksHash, hash, StringComparison.Ordinal) && s.Size == size;
                }
                return !_drive.IsPlaceholder(rel) && MyCopyFiles.SameBytes(old, DriveAbs(rel), ct);
            case "copy":
            case "replaced":
                if (dest is null) return false;
                // A copy that is only a placeholder is checked against the server's hash, as its
                // bytes are not on this computer.
                if (_drive.IsPlaceholder(dest))
                {
                    var s = await _drive.ServerFileAsync(dest, ct).ConfigureAwait(false);
                    if (s?.BlocksHash is null || s.Size != size) return false;
                    try
                    {
                        using var fs = new FileStream(old, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan);
                        return BlocksHash.Matches(fs, s.Size, s.BlocksHash, ct, out _);
                    }
                    catch (IOException) { return false; }
                }
                return MyCopyFiles.SameBytes(old, DriveAbs(dest), ct);
            case "hold":
                return dest is not null && MyCopyFiles.SameBytes(old, dest, ct);
        }
        // A record of any other kind never lets its old file be taken out.
        return false;
    }

    // Only what this clean-up emptied, upwards, stopping at the first folder that is not empty (or is not there),
    // or at the top of the old folder (which is never removed itself). Never a reparse point.
    private static void RemoveEmptiedFolders(string root, IEnumerable<string> folders)
    {
        var top = root.TrimEnd('\\');
        // The longest paths go first, so inner folders are emptied before their parents are looked
        // at.
        foreach (var rel in folders.OrderByDescending(x => x.Length))
        {
            for (var r = rel; r.Length > 0; r = ParentOf(r))
            {
                var dir = Path.Combine(top, r);
                try
                {
                    // A reparse point is never followed or removed, so a linked folder and what it
                    // points to stay.
                    if (!Directory.Exists(dir) || (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) break;
                    if (Directory.EnumerateFileSystemEntries(dir).Any()) break; // something is still in it
                    // A folder is removed only when empty, and the old root is never reached, as
                    // the walk stops when the path is empty.
                    Directory.Delete(dir, false);
                }
                catch { break; } // a folder that cannot be removed stays
            }
        }
    }
}
