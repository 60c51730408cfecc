using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Moves one folder to another place without ever losing data.
///
/// Inside one drive the move is a single folder rename. Otherwise every file
/// is copied into a hidden folder beside the destination and each copy is
/// checked against the original by its SHA-256. The original must still be
/// the folder that was read. Only then is the hidden folder renamed to the
/// destination, and only after that is the original removed, file by file,
/// each one checked once more against the recorded list.
///
/// Every step is saved to a small journal file, so an interrupted move can be
/// carried on later. One that has not yet been switched over can be undone,
/// which removes the hidden copy and leaves the original untouched.
/// </summary>
public sealed class FolderMover
{
    private readonly MoveOptions _o;
    public FolderMover(MoveOptions? options = null) => _o = options ?? new MoveOptions();

    // ----- looking at the folder ------------------------------

    /// <summary>
    /// Works out what the folder holds without changing anything: its files,
    /// its sub-folders and the problems that would stop a move. Entries are
    /// walked in name order with no depth limit. Shortcuts and linked folders
    /// are reported when scanning for a move, since a copy of one would still
    /// point at the old place; disk images are always reported. When scanning
    /// for a move, every file is also opened once to make sure it can be read.
    /// </summary>
    public static MoveScan Scan(string source, CancellationToken ct = default, bool forMove = true)
    {
        var scan = new MoveScan();
        // Only trailing backslashes are trimmed, so relative paths are built from the folder's own
        // name.
        var root = source.TrimEnd('\\');

        void Walk(string dir, string rel)
        {
            ct.ThrowIfCancellationRequested();
            List<FileSystemInfo> items;
            try
            {
                items = new DirectoryInfo(dir).EnumerateFileSystemInfos().ToList();
            }
            catch (Exception ex)
            {
                scan.Problems.Add(new MoveProblem(dir, MoveProblemKind.Unreadable,
                    "cannot be read (" + Short(ex) + ")"));
                return;
            }
            // Sorting by name makes the order of Files and Dirs the same on every run, whatever
            // order the file system returns.
            foreach (var item in items.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                ct.ThrowIfCancellationRequested();
                var itemRel = rel.Length == 0 ? item.Name : rel + "\\" + item.Name;
                // Links are never followed, even when they are not reported, so the walk cannot
                // loop or leave the folder.
                if ((item.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    if (forMove)
                        scan.Problems.Add(new MoveProblem(item.FullName, MoveProblemKind.Link,
                            "is a shortcut or link to another place. Replace it with the real folder or file first."));
                    continue;
                }
                if (item is DirectoryInfo sub)
                {
                    scan.Dirs.Add(itemRel);
                    Walk(sub.FullName, itemRel);
                    continue;
                }
                var file = (FileInfo)item;
                var ext = file.Extension;
                if (ext.Equals(".vhd", StringComparison.OrdinalIgnoreCase) ||
                    ext.Equals(".vhdx", StringComparison.OrdinalIgnoreCase))
                {
                    scan.Problems.Add(new MoveProblem(file.FullName, MoveProblemKind.DiskImage,
                        "is a disk image and cannot be shared."));
                    continue;
                }
                if (!forMove)
                {
                    // Without forMove the files are listed without being opened.
                    scan.Files.Add((itemRel, file.Length, file.LastWriteTimeUtc.Ticks));
                    continue;
                }
                try
                {
                    // Opening each file once catches locked or unreadable files before any copying
                    // starts.
                    using var f = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
                    scan.Files.Add((itemRel, f.Length, file.LastWriteTimeUtc.Ticks));
                }
                catch (UnauthorizedAccessException)
                {
                    scan.Problems.Add(new MoveProblem(file.FullName, MoveProblemKind.Unreadable,
                        "cannot be read (access is denied)."));
                }
                catch (IOException ex)
                {
                    scan.Problems.Add(new MoveProblem(file.FullName, MoveProblemKind.Locked,
                        "is open in another program (" + Short(ex) + "). Close it and try again."));
                }
                catch (Exception ex)
                {
                    scan.Problems.Add(new MoveProblem(file.FullName, MoveProblemKind.Unreadable,
                        "cannot be read (" + Short(ex) + ")."));
                }
            }
        }

        try
        {
            Walk(root, "");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            scan.Problems.Add(new MoveProblem(root, MoveProblemKind.Unreadable,
                "cannot be read (" + Short(ex) + ")."));
        }
        return scan;
    }

    private static string Short(Exception ex)
    {
        var text = ex.Message;
        // Messages are cut to 120 characters to keep the problem lines short.
        return text.Length <= 120 ? text : text[..120];
    }

    /// <summary>A list of problems written one on each line, capped at a
    /// few entries, since a scan can find thousands.</summary>
    public static string ProblemLines(IReadOnlyList<MoveProblem> problems, int max = 8)
    {
        var shown = problems.Take(max).Select(p => p.Path + " " + p.Text).ToList();
        // For example, 20 problems with max 8 show 8 lines and then "and 12 more.".
        if (problems.Count > max)
            shown.Add("and " + (problems.Count - max) + " more.");
        return string.Join("\n", shown);
    }

    /// <summary>The hidden folder the copy is made in. It is named after the
    /// destination it will become, so a leftover one can be recognised and
    /// removed when the move is undone.</summary>
    public static string StagingPathFor(string destination, string id)
    {
        var dest = destination.TrimEnd('\\');
        var parent = Path.GetDirectoryName(dest) ?? "";
        // Only the first 8 characters of the id are used. The leading dot and the id keep it apart
        // from the user's own folders.
        var name = "." + Path.GetFileName(dest) + ".flosync-" + id[..Math.Min(8, id.Length)];
        return Path.Combine(parent, name);
    }

    private bool SameVolumeOf(string a, string b)
    {
        // Replaceable through the options, so the rename and copy paths and the space check can be
        // driven without real drives.
        if (_o.SameVolume is not null) return _o.SameVolume(a, b);
        return string.Equals(Path.GetPathRoot(Path.GetFullPath(a)),
            Path.GetPathRoot(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);
    }

    private long? FreeOf(string path)
    {
        if (_o.FreeSpace is not null) return _o.FreeSpace(path);
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            // A null means the free space is unknown, and SpaceProblem then refuses rather than
            // guesses.
            return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch
        {
            return null;
        }
    }

    // ----- the journal ---------------------------------------

    private string JournalFile(string id) => Path.Combine(_o.JournalFolder, id + ".json");
    private string ManifestFile(string id) => Path.Combine(_o.JournalFolder, id + ".manifest.json");

    /// <summary>Moves that were interrupted and can still be carried on or
    /// undone.</summary>
    public IReadOnlyList<MoveJournal> Pending()
    {
        var found = new List<MoveJournal>();
        try
        {
            if (!Directory.Exists(_o.JournalFolder))
                return found;
            foreach (var file in Directory.EnumerateFiles(_o.JournalFolder, "*.json"))
            {
                // The manifests share the ".json" ending and are not journals.
                if (file.EndsWith(".manifest.json", StringComparison.OrdinalIgnoreCase))
                    continue;
                var j = ReadJournal(file);
                if (j is not null && !j.IsFinished)
                    found.Add(j);
            }
        }
        catch
        {
            // Missing or unreadable journals just mean nothing to carry on.
        }
        // Unreadable journals are skipped, and the rest are listed oldest first.
        return found.OrderBy(j => j.StartedUtc).ToList();
    }

    public MoveJournal? Load(string id) => ReadJournal(JournalFile(id));

    private static MoveJournal? ReadJournal(string file)
    {
        try
        {
            return JsonSerializer.Deserialize<MoveJournal>(File.ReadAllText(file), Json);
        }
        catch
        {
            return null;
        }
    }

    private void Save(MoveJournal j)
    {
        Directory.CreateDirectory(_o.JournalFolder);
        var file = JournalFile(j.Id);
        var tmp = file + ".tmp";
        // The journal is written to a temporary file and then moved over the old one, so a crash
        // leaves either the old record or the new one, never a torn file. It is written as UTF-8
        // without a byte order mark.
        File.WriteAllText(tmp, JsonSerializer.Serialize(j, Json), new UTF8Encoding(false));
        File.Move(tmp, file, overwrite: true);
    }

    /// <summary>Records that the rest of the program has taken the folder up at
    /// its new place, and removes the move's records once it is finished.</summary>
    public void Finish(string id)
    {
        try
        {
            var j = Load(id);
            if (j is null) return;
            // Added is set and saved before the check, since IsFinished may depend on it. The
            // records are deleted only once the move counts as finished.
            j.Added = true;
            Save(j);
            if (j.IsFinished)
            {
                File.Delete(JournalFile(id));
                if (File.Exists(ManifestFile(id)))
                    File.Delete(ManifestFile(id));
            }
        }
        catch
        {
            // The move itself has finished. A missed record is only tidying.
        }
    }

    // ----- carrying the move on ------------------------------

    /// <summary>What stops the move before any data is touched, in words for
    /// the user, or null when the move may go ahead.</summary>
    public static string? CheckSpec(MoveSpec spec)
    {
        try
        {
            var source = Path.GetFullPath(spec.Source).TrimEnd('\\');
            var destination = Path.GetFullPath(spec.Destination).TrimEnd('\\');
            // The path equals its own root only for a whole drive, such as "C:".
            if (string.Equals(Path.GetPathRoot(source)?.TrimEnd('\\'), source, StringComparison.OrdinalIgnoreCase))
                return "Choose a folder, not a whole drive.";
            if (!Directory.Exists(source))
                return "The folder " + source + " does not exist.";
            if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0)
                return "A shortcut or linked folder cannot be moved. Choose the real folder.";
            if (Directory.Exists(destination) || File.Exists(destination))
                return destination + " already exists.";
            var parent = Path.GetDirectoryName(destination);
            if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent))
                return "The folder " + parent + " does not exist.";
            // A folder cannot be moved onto itself, into one of its own
            // sub-folders, or into one of its parents' names.
            if (string.Equals(source, destination, StringComparison.OrdinalIgnoreCase) ||
                destination.StartsWith(source + "\\", StringComparison.OrdinalIgnoreCase) ||
                source.StartsWith(destination + "\\", StringComparison.OrdinalIgnoreCase))
                return "The new place cannot be inside the folder it comes from.";
            return null;
        }
        catch (Exception ex)
        {
            return "That folder cannot be used: " + ex.Message;
        }
    }

    public MoveResult Start(MoveSpec spec, IProgress<MoveProgress>? progress = null, CancellationToken ct = default)
    {
        var refused = CheckSpec(spec);
        if (refused is not null)
            return new MoveResult(MoveOutcome.Refused, refused, []);
        var source = Path.GetFullPath(spec.Source).TrimEnd('\\');
        var destination = Path.GetFullPath(spec.Destination).TrimEnd('\\');
        // The id is 12 hex characters. It names the journal and manifest files, and its first 8
        // characters name the hidden folder.
        var id = Guid.NewGuid().ToString("N")[..12];

        var j = new MoveJournal
        {
            Id = id,
            Source = source,
            Destination = destination,
            Staging = StagingPathFor(destination, id),
            StartedUtc = DateTime.UtcNow,
            Mode = SameVolumeOf(source, destination) ? "rename" : "copy",
            Name = spec.Name,
            ServerCopy = spec.ServerCopy,
            EntryId = spec.EntryId
        };

        try
        {
            if (j.Mode == "copy")
            {
                progress?.Report(new MoveProgress("Checking", 0, 0, 0, 0, null));
                MoveScan scan;
                try
                {
                    scan = Scan(source, ct);
                }
                catch (OperationCanceledException)
                {
                    return new MoveResult(MoveOutcome.Cancelled, "Cancelled. Nothing was changed.", []);
                }
                if (scan.Problems.Count > 0)
                    return Stopped(null, scan.Problems);
                // A leftover hidden folder with the same name is refused at the start. Only a
                // resumed move reuses one.
                if (Directory.Exists(j.Staging))
                    return new MoveResult(MoveOutcome.Refused,
                        "A leftover folder " + j.Staging + " is in the way. Delete it first.", []);
                var spaceProblem = SpaceProblem(destination, scan.Bytes, 0L);
                if (spaceProblem is not null)
                    return new MoveResult(MoveOutcome.Refused, spaceProblem, []);
                j.Files = scan.Files.Count;
                j.Bytes = scan.Bytes;
            }
            // For a rename the journal is saved here with no scan, because nothing is copied.
            Save(j);
        }
        catch (Exception ex)
        {
            return new MoveResult(MoveOutcome.Refused, "The record of the move could not be saved: " + ex.Message, []);
        }

        return Run(j, progress, ct);
    }

    /// <summary>Checks that the destination's drive has room for what still has
    /// to be copied, plus a margin. Returns null when it has.</summary>
    public string? SpaceProblem(string destination, long totalBytes, long alreadyThere)
    {
        // A safety margin of 2% of the folder, at least 256 MiB.
        var margin = Math.Max(256L * 1024 * 1024, totalBytes / 50);
        // The margin is 2% of the folder with a minimum of 256 MiB. For example, 50 GB gives 1 GB,
        // and 1 GB gives 256 MiB.
        var need = Math.Max(0L, totalBytes - alreadyThere) + margin;
        var root = Path.GetPathRoot(Path.GetFullPath(destination)) ?? destination;
        var free = FreeOf(destination);
        if (free is null)
            return "Could not check the free space on " + root.TrimEnd('\\') + ".";
        if (free.Value < need)
            return root.TrimEnd('\\') + " has " + Size(free.Value) + " free and the folder needs " +
                   Size(need) + " (with some room left over). Free up space on " + root.TrimEnd('\\') + " first.";
        return null;
    }

    /// <summary>An amount in bytes written for people: whole bytes below
    /// 1024, then KB, MB, GB or TB with at most one decimal.</summary>
    public static string Size(long bytes)
    {
        double v = bytes;
        if (v < 1024)
            return bytes + " bytes";
        var units = new[] { "KB", "MB", "GB", "TB" };
        int u = -1;
        do
        {
            v /= 1024;
            u++;
        } while (v >= 1024 && u < units.Length - 1);
        // Values of 100 and more drop the decimal. For example, 1536 bytes gives "1.5 KB", and 150
        // MiB gives "150 MB".
        var number = v.ToString(v >= 100 ? "0" : "0.#", CultureInfo.InvariantCulture);
        return number + " " + units[u];
    }

    /// <summary>Carries on a move that stopped or was interrupted part way.
    /// Whatever was already copied and verified is reused, and only the
    /// copies that were missing or did not match are made again.</summary>
    public MoveResult Resume(string id, IProgress<MoveProgress>? progress = null, CancellationToken ct = default)
    {
        var j = Load(id);
        if (j is null)
            return new MoveResult(MoveOutcome.Refused, "That move is not known any more.", []);
        if (j.Phase == MovePhase.RolledBack)
            return new MoveResult(MoveOutcome.Cancelled, "That move was undone.", null, id);
        return Run(j, progress, ct);
    }

    /// <summary>Undoes a move that has not yet been switched over: the hidden
    /// copy is removed and the original stays where it was.</summary>
    public MoveResult Rollback(string id)
    {
        var j = Load(id);
        if (j is null)
            return new MoveResult(MoveOutcome.Refused, "That move is not known any more.", []);
        // After the switch the copy is already at the destination and the original may be partly
        // removed, so an undo would have nothing whole to return to.
        if (j.Phase >= MovePhase.Switched && j.Phase != MovePhase.RolledBack)
            return new MoveResult(MoveOutcome.Refused,
                "The copy is already in place and the old folder is being removed. Carry on instead.", null, id);

        // The same guard as in Run keeps an undo from deleting the hidden folder while a copy is
        // still writing into it.
        lock (Running)
        {
            if (!Running.Add(id))
                return new MoveResult(MoveOutcome.Refused, "That move is running right now.", null, id);
        }
        try
        {
            return RollbackCore(j);
        }
        finally
        {
            lock (Running) Running.Remove(id);
        }
    }

    private MoveResult RollbackCore(MoveJournal j)
    {
        try
        {
            if (j.Mode == "copy" && Directory.Exists(j.Staging))
            {
                // A hidden folder is deleted only when its path is the one derived from this
                // move's destination and id. A journal whose Staging points elsewhere cannot lead
                // to deleting an unrelated folder.
                if (!IsOwnStaging(j))
                    return new MoveResult(MoveOutcome.Refused,
                        "The leftover folder " + j.Staging +
                        " is not the one this move made. Delete it by hand.", null, j.Id);
                DeleteTree(j.Staging);
            }
            // The phase is saved as RolledBack before the journal is deleted. If the delete fails,
            // Pending skips the move and Resume refuses it.
            j.Phase = MovePhase.RolledBack;
            j.Message = "Undone.";
            Save(j);
            try
            {
                File.Delete(JournalFile(j.Id));
                if (File.Exists(ManifestFile(j.Id)))
                    File.Delete(ManifestFile(j.Id));
            }
            catch
            {
                // The state file stays with a "rolled back" line. Nothing will
                // try to carry that move on.
            }
            return new MoveResult(MoveOutcome.Cancelled, "Undone. The original folder was not touched.", null, j.Id);
        }
        catch (Exception ex)
        {
            return new MoveResult(MoveOutcome.Failed, "Could not remove the half made copy: " + ex.Message, null, j.Id);
        }
    }

    private static bool IsOwnStaging(MoveJournal j)
    {
        return string.Equals(Path.GetFullPath(j.Staging).TrimEnd('\\'), StagingPathFor(j.Destination, j.Id),
            StringComparison.OrdinalIgnoreCase);
    }

    private static void DeleteTree(string dir)
    {
        // Read-only attributes are cleared only on this move's hidden folder.
        foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            try { File.SetAttributes(file, FileAttributes.Normal); } catch { }
        }
        Directory.Delete(dir, recursive: true);
    }

    private MoveResult Stopped(MoveJournal? j, IReadOnlyList<MoveProblem> problems, string? head = null)
    {
        var message = (head ?? "The folder was not moved. Nothing was changed. Fix the following and try again.") +
                      "\n" + ProblemLines(problems);
        return new MoveResult(MoveOutcome.Stopped, message, problems, j?.Id);
    }

    // ----- working through the move --------------------------

    private static readonly HashSet<string> Running = new(StringComparer.OrdinalIgnoreCase);

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private MoveResult Run(MoveJournal j, IProgress<MoveProgress>? progress, CancellationToken ct)
    {
        // The same move cannot be in two places at once: a second "continue"
        // started while the first is still copying would write into the same
        // hidden folder. A second start is refused instead.
        lock (Running)
        {
            if (!Running.Add(j.Id))
                return new MoveResult(MoveOutcome.Refused, "That move is running right now.", null, j.Id);
        }

        try
        {
            if (j.Phase == MovePhase.Done)
                return new MoveResult(MoveOutcome.Done, "Moved.", null, j.Id);
            if (j.Mode == "rename")
                return RunRename(j);
            // The phase order decides where a resumed move starts. A move that stopped after the
            // switch never copies again.
            if (j.Phase <= MovePhase.Copying)
            {
                var copied = CopyAndVerify(j, progress, ct);
                if (copied is not null) return copied;
            }
            if (j.Phase <= MovePhase.Verified)
            {
                var moved = Switch(j);
                if (moved is not null) return moved;
            }
            return DeleteOriginal(j, progress);
        }
        catch (OperationCanceledException)
        {
            // Cancelled before the copy was verified: the half made copy is removed.
            if (j.Phase < MovePhase.Verified)
                return RollbackCore(j);
            return new MoveResult(MoveOutcome.Stopped,
                "Stopped. The copy is complete, carry on to remove the old folder.", null, j.Id);
        }
        catch (Exception ex)
        {
            return new MoveResult(MoveOutcome.Failed, "The move stopped: " + ex.Message, null, j.Id);
        }
        finally
        {
            lock (Running) Running.Remove(j.Id);
        }
    }

    /// <summary>Moving inside one drive only renames the folder, so there is
    /// nothing to undo but the name.</summary>
    private MoveResult RunRename(MoveJournal j)
    {
        // A rename is atomic, so either the source or the destination exists. A missing source
        // with the destination present means an earlier attempt already finished the rename.
        var sourceExists = Directory.Exists(j.Source);
        var destExists = Directory.Exists(j.Destination);
        if (!sourceExists && destExists)
        {
            j.Phase = MovePhase.Done;
            Save(j);
            return new MoveResult(MoveOutcome.Done, "Moved.", null, j.Id);
        }
        if (!sourceExists)
            return new MoveResult(MoveOutcome.Failed, "The folder " + j.Source + " is not there any more.", null, j.Id);
        if (destExists)
            return new MoveResult(MoveOutcome.Refused, j.Destination + " already exists.", null, j.Id);
        try
        {
            Directory.Move(j.Source, j.Destination);
        }
        catch (Exception ex)
        {
            // A program still using the folder stops the rename here; nothing
            // was changed, so "continue" can be tried again later.
            return new MoveResult(MoveOutcome.Stopped,
                "The folder could not be moved. A program may have it open (" + Short(ex) + "). Close it and try again.",
                null, j.Id);
        }
        j.Phase = MovePhase.Done;
        Save(j);
        return new MoveResult(MoveOutcome.Done, "Moved.", null, j.Id);
    }

    /// <summary>Copies every file, then reads both sides back and compares
    /// them. Returns null when the copy has been checked and is safe to take
    /// over.</summary>
    private MoveResult? CopyAndVerify(MoveJournal j, IProgress<MoveProgress>? progress, CancellationToken ct)
    {
        var report = new Reporter(progress, _o.ProgressEveryMs);
        report.Report(new MoveProgress("Checking", 0, 0, 0, 0, null), force: true);
        var scan = Scan(j.Source, ct);
        if (scan.Problems.Count > 0)
            return Stopped(j, scan.Problems);
        if (!Directory.Exists(j.Source))
            return new MoveResult(MoveOutcome.Failed,
                "The folder " + j.Source + " is not there any more.", null, j.Id);
        // The destination must still be free, because the switch is a rename onto it.
        if (Directory.Exists(j.Destination))
            return new MoveResult(MoveOutcome.Stopped,
                j.Destination + " has appeared since the move started. Undo this move and choose another name.",
                null, j.Id);

        // Either start with no copy, or reuse the hidden folder if it is
        // still there. It is never at the destination until the check.
        var resuming = Directory.Exists(j.Staging);
        // The same ownership test as in the undo is used before reusing or writing into a leftover
        // folder.
        if (resuming && !IsOwnStaging(j))
            return new MoveResult(MoveOutcome.Failed,
                "The leftover folder " + j.Staging + " is not the one this move made.", null, j.Id);
        // Bytes already in a reused hidden folder are counted against the space needed. For
        // example, a 10 GB folder with 4 GB already copied needs 6 GB plus the margin.
        var alreadyThere = resuming ? ExistingBytes(j.Staging) : 0L;
        var spaceProblem = SpaceProblem(j.Destination, scan.Bytes, alreadyThere);
        if (spaceProblem is not null)
            return new MoveResult(MoveOutcome.Stopped, spaceProblem, null, j.Id);

        // The Copying phase is saved before anything is written, so an interrupted move is found
        // again by Pending.
        j.Phase = MovePhase.Copying;
        j.Files = scan.Files.Count;
        j.Bytes = scan.Bytes;
        Save(j);

        if (!resuming)
        {
            var di = Directory.CreateDirectory(j.Staging);
            try { di.Attributes |= FileAttributes.Hidden; } catch { }
        }
        else
            RemoveStale(j.Staging, scan);

        // Every sub-folder is created up front, so empty folders are also carried over.
        foreach (var dir in scan.Dirs)
            Directory.CreateDirectory(Path.Combine(j.Staging, dir));

        // Suspect files come from an earlier failed check and are never trusted by size and time
        // alone.
        var suspect = new HashSet<string>(j.Suspect, StringComparer.OrdinalIgnoreCase);
        var computed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // ----- copying ---------------------------------------
        long filesDone = 0, bytesDone = 0;
        foreach (var (rel, size, ticks) in scan.Files)
        {
            ct.ThrowIfCancellationRequested();
            var src = Path.Combine(j.Source, rel);
            var fin = Path.Combine(j.Staging, rel);

            var alreadyBeforeCheck = false;
            if (!suspect.Contains(rel) && File.Exists(fin))
            {
                var done = new FileInfo(fin);
                if (done is not null && done.Length == size)
                {
                    var seen = done.LastWriteTimeUtc;
                    // A copy left by an earlier attempt is reused only when its size matches and
                    // its write time is within 2 seconds of the original's (20,000,000 ticks of
                    // 100 ns). The tolerance allows for file systems that store write times
                    // coarsely. Files marked suspect are always copied again.
                    alreadyBeforeCheck = Math.Abs(seen.Ticks - ticks) < 20_000_000L; // 2 s
                }
            }
            if (!alreadyBeforeCheck)
            {
                try
                {
                    if (File.Exists(fin))
                    {
                        File.SetAttributes(fin, FileAttributes.Normal);
                        File.Delete(fin);
                    }
                    var hash = CopyOne(src, fin, ct, n =>
                    {
                        bytesDone += n;
                        report.Report(new MoveProgress("Copying", filesDone, scan.Files.Count, bytesDone, scan.Bytes, rel));
                    });
                    computed[rel] = hash;
                    _o.Hooks?.AfterFileCopied?.Invoke(rel);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (UnauthorizedAccessException ex)
                {
                    return Stopped(j, new[] { new MoveProblem(src, MoveProblemKind.Unreadable,
                        "cannot be copied (" + Short(ex) + ")." ) }, "The move stopped. The original was not touched.");
                }
                catch (IOException ex)
                {
                    return Stopped(j, new[] { new MoveProblem(src, MoveProblemKind.Locked,
                        "could not be copied (" + Short(ex) + "). Close the program that uses it and carry on.") },
                        "The move stopped. The original was not touched.");
                }
            }
            else
                bytesDone += size;

            filesDone++;
            report.Report(new MoveProgress("Copying", filesDone, scan.Files.Count, bytesDone, scan.Bytes, rel));
        }
        report.Report(new MoveProgress("Copying", filesDone, scan.Files.Count, bytesDone, scan.Bytes, null), force: true);

        // ----- checking every copy ----------------------------
        _o.Hooks?.BeforeVerify?.Invoke();
        var mismatch = new List<MoveProblem>();
        var entries = new List<ManifestEntry>();
        long okFiles = 0, okBytes = 0;
        foreach (var (rel, size, ticks) in scan.Files)
        {
            ct.ThrowIfCancellationRequested();
            var src = Path.Combine(j.Source, rel);
            var fin = Path.Combine(j.Staging, rel);
            report.Report(new MoveProgress("Checking the copy", okFiles, scan.Files.Count, okBytes, scan.Bytes, rel));

            string? copiedHash = null;
            string? problem = null;
            try
            {
                var copy = new FileInfo(fin);
                if (!copy.Exists) problem = "is missing from the copy.";
                else if (copy.Length != size)
                    problem = "was copied with a different size (" + copy.Length + " instead of " + size + " bytes).";
                else
                {
                    copiedHash = HashFile(fin, ct);
                    string sourceHash;
                    var original = new FileInfo(src);
                    // The hash taken while copying stands in for a fresh read of the original only
                    // if the original still has the size and write time that were scanned.
                    // Otherwise the original is read again, so a file changed after its copy was
                    // made shows up as a mismatch.
                    if (computed.TryGetValue(rel, out var fromCopy) && original.Exists &&
                        original.Length == size && original.LastWriteTimeUtc.Ticks == ticks)
                        sourceHash = fromCopy;
                    else
                        sourceHash = HashFile(src, ct);
                    if (!string.Equals(sourceHash, copiedHash, StringComparison.Ordinal))
                        problem = "was copied wrongly (the copy does not match the original).";
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                problem = "could not be checked (" + Short(ex) + ").";
            }
            if (problem is not null)
                mismatch.Add(new MoveProblem(src, MoveProblemKind.Mismatch, problem));
            else
            {
                entries.Add(new ManifestEntry { P = rel, L = size, T = ticks, H = copiedHash! });
                okFiles++;
                okBytes += size;
            }
        }

        // A copy that holds more files than the original must not be let
        // through, even if every file it does hold matches. This is only
        // looked at when every file matched.
        var extra = Directory.EnumerateFiles(j.Staging, "*", SearchOption.AllDirectories).Count();
        if (mismatch.Count == 0 && extra != scan.Files.Count)
            mismatch.Add(new MoveProblem(j.Staging, MoveProblemKind.Mismatch,
                "holds " + (extra - scan.Files.Count) + " more files than the original."));

        if (mismatch.Count > 0)
        {
            // The failing files are copied again on the next round.
            foreach (var p in mismatch.Where(b => b.Path.StartsWith(j.Source, StringComparison.OrdinalIgnoreCase)))
                suspect.Add(Path.GetRelativePath(j.Source, p.Path));
            j.Suspect = suspect.ToList();
            Save(j);
            return Stopped(j, mismatch, "A copy did not match the original, so the original was kept. Carry on to copy those files again, or undo the move.");
        }

        // ----- the folder must still be the one that was read --------
        _o.Hooks?.AfterVerify?.Invoke();
        // This second scan is what allows the original to be removed later. Any file added,
        // removed or changed since the first scan stops the move before the switch.
        var now = Scan(j.Source, ct);
        var changed = new List<MoveProblem>(now.Problems);
        var before = scan.Files.ToDictionary(f => f.Rel, f => f, StringComparer.OrdinalIgnoreCase);
        foreach (var f in now.Files)
        {
            if (!before.TryGetValue(f.Rel, out var was))
                changed.Add(new MoveProblem(Path.Combine(j.Source, f.Rel), MoveProblemKind.Changed,
                    "is new. It was added while the folder was being moved."));
            else if (was.Size != f.Size || was.Ticks != f.Ticks)
                changed.Add(new MoveProblem(Path.Combine(j.Source, f.Rel), MoveProblemKind.Changed,
                    "was changed while the folder was being moved."));
        }
        var nowSet = new HashSet<string>(now.Files.Select(f => f.Rel), StringComparer.OrdinalIgnoreCase);
        foreach (var f in scan.Files.Where(f => !nowSet.Contains(f.Rel)))
            changed.Add(new MoveProblem(Path.Combine(j.Source, f.Rel), MoveProblemKind.Changed,
                "was removed while the folder was being moved."));
        // Only the number of sub-folders is compared, not their names.
        if (now.Dirs.Count != scan.Dirs.Count)
            changed.Add(new MoveProblem(j.Source, MoveProblemKind.Changed,
                "has other sub-folders than when the move started."));
        if (changed.Count > 0)
        {
            // Only Changed problems name files under the source. Problems from the rescan itself,
            // such as a locked file, are reported but are not marked for copying again.
            foreach (var p in changed.Where(c => c.Kind == MoveProblemKind.Changed))
                suspect.Add(Path.GetRelativePath(j.Source, p.Path));
            j.Suspect = suspect.ToList();
            Save(j);
            return Stopped(j, changed,
                "The folder changed while it was being moved, so the original was kept. Close the programs that use it, then carry on.");
        }

        // The manifest is written through a temporary file and a rename, so an interrupted write
        // never leaves a half-written list behind. The original is removed only according to this
        // list.
        Directory.CreateDirectory(_o.JournalFolder);
        var manifestFile = ManifestFile(j.Id);
        var tmp = manifestFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(new Manifest { Files = entries, Dirs = scan.Dirs }, Json),
            new UTF8Encoding(false));
        File.Move(tmp, manifestFile, overwrite: true);

        // Suspect entries are cleared only once every file has matched and the source is
        // unchanged.
        j.Phase = MovePhase.Verified;
        j.Suspect = new List<string>();
        Save(j);
        return null;
    }

    /// <summary>Removes anything left in the hidden folder by a previous
    /// attempt that the original no longer holds.</summary>
    private static void RemoveStale(string staging, MoveScan scan)
    {
        var wanted = new HashSet<string>(scan.Files.Select(f => f.Rel), StringComparer.OrdinalIgnoreCase);
        var wantedDirs = new HashSet<string>(scan.Dirs, StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories).ToList())
        {
            if (wanted.Contains(Path.GetRelativePath(staging, file))) continue;
            try { File.SetAttributes(file, FileAttributes.Normal); File.Delete(file); } catch { }
        }
        foreach (var dir in Directory.EnumerateDirectories(staging, "*", SearchOption.AllDirectories).OrderByDescending(x => x.Length).ToList())
        {
            if (wantedDirs.Contains(Path.GetRelativePath(staging, dir))) continue;
            try { Directory.Delete(dir, recursive: true); } catch { }
        }
    }

    private static long ExistingBytes(string dir)
    {
        long bytes = 0;
        try
        {
            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                try { bytes += new FileInfo(file).Length; } catch { }
            }
        }
        catch { }
        return bytes;
    }

    /// <summary>Copies one file and returns its SHA-256. Nothing is written
    /// at its final name until the copy is complete and its dates have been
    /// set; the attributes are copied after that. The temporary file is
    /// removed if anything fails. Reads and writes happen in 1 MiB chunks.</summary>
    private string CopyOne(string src, string fin, CancellationToken ct, Action<long> onBytes)
    {
        var tmp = fin + ".flosync-part";
        var srcInfo = new FileInfo(src);
        var lastUtc = srcInfo.LastWriteTimeUtc;
        var creationUtc = srcInfo.CreationTimeUtc;
        var attributes = srcInfo.Attributes;
        string hash;
        try
        {
            // Cancelling is checked once per 1 MiB chunk, so a cancel takes effect within one
            // chunk.
            using (var input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan))
            using (var output = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.SequentialScan))
            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buf = new byte[1 << 20];
                int n;
                while ((n = input.Read(buf, 0, buf.Length)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    output.Write(buf, 0, n);
                    sha.AppendData(buf, 0, n);
                    onBytes(n);
                }
                // Flushing to disk for every file is optional and makes the copy slower.
                if (_o.FlushEachFile)
                    output.Flush(flushToDisk: true);
                hash = Convert.ToHexString(sha.GetHashAndReset());
            }
            // The dates are set on the temporary file before the rename, so a copy found on resume
            // carries the original's write time.
            File.SetCreationTimeUtc(tmp, creationUtc);
            File.SetLastWriteTimeUtc(tmp, lastUtc);
            // The final name appears only after the content and dates are complete. A file at the
            // final name without a suspect mark can therefore be trusted by the size and time test
            // on resume.
            File.Move(tmp, fin, overwrite: true);
            // Only these attributes are carried over. Setting an empty set is not allowed, so
            // Normal is used instead.
            var a = attributes & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System | FileAttributes.Archive | FileAttributes.NotContentIndexed);
            File.SetAttributes(fin, a == 0 ? FileAttributes.Normal : a);
            return hash;
        }
        catch
        {
            // Clean-up failures are swallowed so that the original exception is the one rethrown.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            throw;
        }
    }

    private static string HashFile(string path, CancellationToken ct)
    {
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[1 << 20];
        int n;
        while ((n = input.Read(buf, 0, buf.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            sha.AppendData(buf, 0, n);
        }
        return Convert.ToHexString(sha.GetHashAndReset());
    }

    /// <summary>Renames the verified hidden copy to the destination. If that
    /// already happened on an earlier attempt, the move just goes on. Returns
    /// null when the copy is in place.</summary>
    private MoveResult? Switch(MoveJournal j)
    {
        _o.Hooks?.BeforeSwitch?.Invoke();
        var sourceExists = Directory.Exists(j.Staging);
        var destExists = Directory.Exists(j.Destination);
        // Both present means something else took the destination name after the copy was checked,
        // so the rename would fail or merge.
        if (sourceExists && destExists)
            return new MoveResult(MoveOutcome.Stopped,
                j.Destination + " has appeared since the copy was made. The original was kept.", null, j.Id);
        if (sourceExists)
        {
            Directory.Move(j.Staging, j.Destination);
            // The hidden attribute served only to hide the working copy; the
            // folder should not carry it once it takes its real place.
            try
            {
                var di = new DirectoryInfo(j.Destination);
                di.Attributes &= ~FileAttributes.Hidden;
            }
            catch
            {
                // Not fatal: the folder is already in place.
            }
        }
        else if (!destExists)
            return new MoveResult(MoveOutcome.Failed,
                "The copy of the folder is missing. The original was kept.", null, j.Id);

        j.Phase = MovePhase.Switched;
        Save(j);
        return null;
    }

    /// <summary>Removes the original, one file at a time. A program may have
    /// used the folder since it was checked, so every file is rechecked
    /// against the record kept at verification time and left in place if it
    /// has changed or its copy is missing.</summary>
    private MoveResult DeleteOriginal(MoveJournal j, IProgress<MoveProgress>? progress)
    {
        _o.Hooks?.BeforeDelete?.Invoke();
        var report = new Reporter(progress, _o.ProgressEveryMs);
        // DeletingOriginal is saved before the first deletion, so a resume goes on removing and
        // never copies again.
        j.Phase = MovePhase.DeletingOriginal;
        Save(j);

        Manifest? manifest = null;
        try
        {
            manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(ManifestFile(j.Id)), Json);
        }
        catch { }
        if (manifest is null)
            return new MoveResult(MoveOutcome.Failed,
                "The list of verified files is missing. The original was kept. The copy is complete in " + j.Destination + ".",
                null, j.Id);

        var kept = new List<string>();
        long done = 0;
        foreach (var f in manifest.Files)
        {
            var src = Path.Combine(j.Source, f.P);
            var dst = Path.Combine(j.Destination, f.P);
            report.Report(new MoveProgress("Removing the old folder", done, manifest.Files.Count, 0, 0, f.P));
            done++;
            _o.Hooks?.BeforeFileDeleted?.Invoke(f.P);
            try
            {
                var venue = new FileInfo(src);
                // A file that is already gone was removed on an earlier attempt.
                if (!venue.Exists)
                    continue;
                // The size and write time must be the same as recorded at verification. Anything
                // else means the file changed after it was checked, and it is kept.
                if (venue.Length != f.L || venue.LastWriteTimeUtc.Ticks != f.T)
                {
                    kept.Add(src + " was changed at the last moment and was left in the old folder.");
                    continue;
                }
                var copy = new FileInfo(dst);
                if (!copy.Exists || copy.Length != f.L)
                {
                    // The copy went away after it was checked. Don't take the original
                    // without its copy, or the data disappears too.
                    kept.Add(src + " was left in the old folder because its copy is not in the new folder.");
                    continue;
                }
                File.SetAttributes(src, FileAttributes.Normal);
                File.Delete(src);
            }
            catch (Exception ex)
            {
                kept.Add(src + " could not be removed from the old folder (" + Short(ex) + ").");
            }
        }
        // Folders that are left empty go too, from the deepest one down.
        foreach (var d in manifest.Dirs.OrderByDescending(x => x.Length))
        {
            try
            {
                var full = Path.Combine(j.Source, d);
                if (Directory.Exists(full))
                    Directory.Delete(full, recursive: false); // only removes it when empty
            }
            catch { }
        }
        try
        {
            if (Directory.Exists(j.Source))
                Directory.Delete(j.Source, recursive: false);
        }
        catch (Exception ex)
        {
            kept.Add(j.Source + " is still there (" + Short(ex) + "). It has left-over items that were not moved.");
        }

        // The move is marked Done even when some files were kept, and those files are reported in
        // the result.
        j.Phase = MovePhase.Done;
        Save(j);
        report.Report(new MoveProgress("Removing the old folder", manifest.Files.Count, manifest.Files.Count, 0, 0, null), force: true);

        var message = kept.Count == 0 ? "Moved." : "Moved. Some things were left behind in the old folder.";
        return new MoveResult(MoveOutcome.Done, message, null, j.Id, kept);
    }

    // Passes progress on at most every so many milliseconds, so the byte loop
    // does not flood the receiver with reports.
    private sealed class Reporter
    {
        private readonly IProgress<MoveProgress>? _p;
        private readonly int _ms;
        private DateTime _last = DateTime.MinValue;
        public Reporter(IProgress<MoveProgress>? p, int ms) { _p = p; _ms = ms; }
        public void Report(MoveProgress m, bool force = false)
        {
            if (_p is null)
                return;
            var now = DateTime.UtcNow;
            // Forced reports always pass, so the first and the final state are never dropped.
            if (!force && (now - _last).TotalMilliseconds < _ms)
                return;
            _last = now;
            _p.Report(m);
        }
    }

    private sealed class ManifestEntry
    {
        /// <summary>
        /// P is the relative path, L the size in bytes, T the write-time ticks at verification, and
        /// H the SHA-256 of the copy in hex.
        /// </summary>
        public string P { get; set; } = "";
        public long L { get; set; }
        public long T { get; set; }
        public string H { get; set; } = "";
    }

    private sealed class Manifest
    {
        public List<ManifestEntry> Files { get; set; } = new();
        public List<string> Dirs { get; set; } = new();
    }
}
