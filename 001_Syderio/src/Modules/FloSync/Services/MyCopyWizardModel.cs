/*
 * Scans a chosen old folder into a flat, sorted list of entries plus reasons for leaving items
 * out, and drives a four-step wizard over that result without touching any window. The scanner
 * walks the tree depth-first and only reads from disk, while the wizard model holds the chosen
 * company folder, the typed path, a preview supplied from outside and a confirmation tick.
 * Changing the folder or the path drops the preview and the tick, so stale results never carry
 * into the later steps. Next, Back, Start, Complete and BackToCheck move the step, and the line
 * builders turn the preview into text for the Tool and Check steps.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The scan's own reasons for leaving something out.
/// </summary>
public sealed record MyCopyProblem(string Rel, string Text);

/// <summary>
/// What a scan of the old folder found.
/// </summary>
public sealed class MyCopyScan
{
    /// <summary>
    /// Filled in walk order: each directory's entry comes before its contents, and siblings are
    /// sorted by name, ignoring case.
    /// </summary>
    public List<MyCopyOldEntry> Entries { get; } = new();
    public List<MyCopyProblem> Problems { get; } = new();
    public int Files => Entries.Count(e => !e.IsDirectory);
    /// <summary>
    /// Sizes of -1 mean unknown and are clamped to zero, so they add nothing to the total.
    /// </summary>
    public long Bytes => Entries.Where(e => !e.IsDirectory).Sum(e => Math.Max(0, e.Size));
    public int OnlineOnly => Entries.Count(e => e.OnlineOnly);
}

/// <summary>
/// Reads the folder the user pointed at and writes down what it finds. It changes
/// nothing on disk. Links other than cloud placeholders are left alone and named;
/// such a reparse point is never followed.
/// </summary>
public static class MyCopyScanner
{
    /// <summary>
    /// The folder's ignore patterns, or the default ones, together with the
    /// housekeeping names that are never part of a copy.
    /// </summary>
    public static IReadOnlyList<string> NotSharedPatterns(IEnumerable<string>? folderPatterns)
        => (folderPatterns ?? FloSyncService.IgnorePatterns).Concat(HousekeepingNames).ToList();

    /// <summary>
    /// Exact names and wildcard patterns are mixed in one list; NotSharedPatterns appends them
    /// after the folder's own patterns.
    /// </summary>
    public static readonly string[] HousekeepingNames =
    [
        "desktop.ini", "Thumbs.db", ".DS_Store", ".sync", ".dropbox", ".dropbox.cache",
        ".dropbox.attr", ".849C9593-D756-4E56-8D6E-42412F2A707B", ".stfolder", ".stversions",
        ".stignore", "*.!sync", "*.rsl", "*.vhd", "*.vhdx",
    ];

    /// <summary>
    /// Only a cancellation that this token requested is rethrown; any other failure that escapes
    /// the walk becomes a single problem on "(the folder)", and the partial scan gathered so far is
    /// still returned.
    /// </summary>
    public static MyCopyScan Scan(string root, CancellationToken ct = default)
    {
        var scan = new MyCopyScan();
        try
        {
            // Trailing backslashes are cut so that child paths built below never hold a doubled
            // separator, except that a drive root keeps one. The root itself has the empty relative path.
            var start = root.TrimEnd('\\');
            // Worked cases: "C:\" trims to "C:" and gets its backslash back, while "D:\Work\"
            // becomes "D:\Work".
            Walk(start.EndsWith(':') ? start + "\\" : start, "");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            scan.Problems.Add(new MyCopyProblem("(the folder)", "cannot be read (" + Short(ex) + ")"));
        }
        return scan;

        // Recursive: rel is the path below the root, empty for the root itself, and each child's
        // relative path is built from it.
        void Walk(string dir, string rel)
        {
            ct.ThrowIfCancellationRequested();
            List<FileSystemInfo> children;
            try
            {
                // The listing is taken in full before sorting, so a directory that cannot be
                // listed is reported once and its siblings are still walked.
                children = new DirectoryInfo(dir).EnumerateFileSystemInfos().ToList();
            }
            catch (Exception ex)
            {
                // A failure at the root is reported under the same "(the folder)" label as a
                // failure of the whole scan.
                scan.Problems.Add(new MyCopyProblem(rel.Length == 0 ? "(the folder)" : rel,
                    "cannot be read (" + Short(ex) + ")"));
                return;
            }
            // Sorting makes the entry order stable from one scan to the next, whatever order the
            // file system returns.
            foreach (var child in children.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                ct.ThrowIfCancellationRequested();
                var childRel = rel.Length == 0 ? child.Name : rel + "\\" + child.Name;
                var linked = (child.Attributes & FileAttributes.ReparsePoint) != 0;
                // Stays false when the tag cannot be read, so an unreadable reparse point is
                // treated as a link and skipped, not walked.
                var tag = false;
                if (linked)
                {
                    try
                    {
                        tag = AccessWipe.IsCloudFilesTag(AccessWipe.ReparseTagOf(child.FullName));
                    }
                    catch
                    {
                        tag = false;
                    }
                }
                // A cloud placeholder passes this check and is handled like an ordinary file or
                // directory, so a placeholder directory is walked too.
                if (linked && !tag)
                {
                    // Every other kind of reparse point is left where it is. FloSync
                    // never follows one.
                    scan.Problems.Add(new MyCopyProblem(childRel, "is a link to another place and stays where it is"));
                    continue;
                }
                if (child is DirectoryInfo)
                {
                    // Directories carry size 0 and are never marked online-only; only files are
                    // counted in Files and Bytes.
                    scan.Entries.Add(new MyCopyOldEntry(childRel, true, 0, child.LastWriteTimeUtc, false));
                    Walk(child.FullName, childRel);
                    continue;
                }
                var file = (FileInfo)child;
                // Decided from the attributes alone, so the file's data is not read here.
                var online = CloudFilesInPlace.IsDataNotOnDisk(file.Attributes);
                long size;
                try
                {
                    size = file.Length; // an online-only placeholder reports its logical size
                }
                catch
                {
                    // An unreadable length is stored as -1, the same marker used for the Resilio
                    // stubs below, and Bytes counts it as zero.
                    size = -1;
                }
                // All three must hold: the data is not on disk, the reported size is zero, and the
                // name matches the Resilio stub form.
                if (online && size == 0 && MyCopyResilio.IsStubName(file.Name))
                {
                    // A Resilio reference that holds no data; its size is marked as unknown.
                    size = -1;
                }
                scan.Entries.Add(new MyCopyOldEntry(childRel, false, size, file.LastWriteTimeUtc, online));
            }
        }
    }

    /// <summary>
    /// Caps a message at 120 characters so one problem line stays short.
    /// </summary>
    private static string Short(Exception ex)
        => ex.Message.Length <= 120 ? ex.Message : ex.Message[..120];
}

/// <summary>
/// Words on the wizard.
/// </summary>
public static class MyCopyText
{
    /// <summary>
    /// Counts the numbered steps Folder to Check; Working and Done are shown by title, not as
    /// numbers.
    /// </summary>
    public const int StepCount = 4;

    public const string ButtonText = "Bring in my copy";
    public const string NoFolderText = "There is no company folder on this PC to bring a copy into.";
    public const string ChooseCopyText = "Choose the folder that holds your own copy.";
    public const string StillChecking = "Still looking at your folder. One moment.";
    public const string NeverDrag =
        "Do not drag the folder into the drive with Explorer. Explorer replaces files by name, not by content, and could put an older file over the server's version.";

    /// <summary>
    /// Any step not listed here, Done included, gets the "Done" title.
    /// </summary>
    public static string StepTitle(MyCopyStep s) => s switch
    {
        MyCopyStep.Folder => "Which company folder?",
        MyCopyStep.Copy => "Where is your copy?",
        MyCopyStep.Tool => "Your old sync tool",
        MyCopyStep.Check => "Check and start",
        MyCopyStep.Working => "Bringing your copy in",
        _ => "Done",
    };
}

/// <summary>
/// What the wizard hands back to start the copy: the folder, the copy and whether
/// the person confirmed the old tool is switched off for that folder.
/// </summary>
public sealed record MyCopyStartRequest(string FolderId, string OldFolder, bool Confirmed);

/// <summary>
/// The wizard as plain data, so the order of the steps, what the buttons do and
/// what each step justifies can be checked without a window.
/// </summary>
public sealed class MyCopyWizardModel
{
    /// <summary>
    /// Fixed at construction; SelectFolder only picks from this list.
    /// </summary>
    private readonly IReadOnlyList<MyCopyFolderChoice> _folders;

    public MyCopyStep Step { get; private set; } = MyCopyStep.Folder;
    public IReadOnlyList<MyCopyFolderChoice> Folders => _folders;
    public MyCopyFolderChoice? Folder { get; private set; }
    public string OldFolderText { get; private set; } = "";
    public MyCopyPreview? Preview { get; private set; }
    public bool Confirmed { get; private set; }
    public string? Error { get; private set; }
    public MyCopyResult? Result { get; private set; }

    /// <summary>
    /// With no folders the model starts with an error and no choice. Otherwise the id is matched
    /// exactly, and a single folder is chosen when nothing matches. Example: one folder and an id
    /// that matches nothing still selects that folder and opens on Copy, because an id was passed.
    /// </summary>
    public MyCopyWizardModel(IReadOnlyList<MyCopyFolderChoice> folders, string? initialFolderId = null)
    {
        _folders = folders;
        if (folders.Count == 0)
        {
            Error = MyCopyText.NoFolderText;
        }
        else
        {
            Folder = folders.FirstOrDefault(f => string.Equals(f.FolderId, initialFolderId, StringComparison.Ordinal))
                     ?? (folders.Count == 1 ? folders[0] : null);
        }
        if (Folder is not null && initialFolderId is not null)
        {
            Step = MyCopyStep.Copy;
        }
    }

    /// <summary>
    /// Steps up to Check show their enum value cast to a number, so the enum's values set the
    /// numbers shown; Working and Done both show the last number, 4.
    /// </summary>
    public int StepNumber => Step > MyCopyStep.Check ? MyCopyText.StepCount : (int)Step;

    public string StepLabel => Step > MyCopyStep.Check
        ? MyCopyText.StepTitle(Step)
        : "Step " + StepNumber + " of " + MyCopyText.StepCount;

    public string Title => MyCopyText.StepTitle(Step);

    /// <summary>
    /// Back is allowed only from Copy, Tool or Check; once the copy starts, the wizard cannot step
    /// back.
    /// </summary>
    public bool CanBack => Step is > MyCopyStep.Folder and <= MyCopyStep.Check;

    /// <summary>
    /// An unknown id is ignored. Choosing the folder that is already chosen keeps the preview and
    /// the tick, because both still belong to it.
    /// </summary>
    public void SelectFolder(string folderId)
    {
        var choice = _folders.FirstOrDefault(x => string.Equals(x.FolderId, folderId, StringComparison.Ordinal));
        if (choice is null)
        {
            return;
        }
        if (Folder?.FolderId != choice.FolderId)
        {
            Preview = null;
            Confirmed = false;
        }
        Folder = choice;
        Error = null;
    }

    public void SetOldFolder(string text)
    {
        // Null is stored as empty text. The comparison is ordinal, so a change in case alone also
        // drops the preview and the tick.
        var next = text ?? "";
        if (!string.Equals(next, OldFolderText, StringComparison.Ordinal))
        {
            Preview = null;
            Confirmed = false;
        }
        OldFolderText = next;
    }

    /// <summary>
    /// Unticking on the Tool step does not bring back an error; Next checks the tick again.
    /// </summary>
    public void SetConfirmed(bool on)
    {
        Confirmed = on;
        if (Step == MyCopyStep.Tool && on)
        {
            Error = null;
        }
    }

    /// <summary>
    /// An incomplete preview is still stored, so the Copy step can tell a failed preview from one
    /// still pending, and its message becomes the error.
    /// </summary>
    public void ApplyPreview(MyCopyPreview preview)
    {
        Preview = preview;
        if (preview.Scan is null || preview.Plan is null || preview.Guard is null)
        {
            Error = preview.Message;
        }
        else
        {
            Error = null;
        }
    }

    /// <summary>
    /// True only when the scan, the plan and the guard are all present.
    /// </summary>
    public bool HasPreview => Preview?.Scan is not null && Preview.Plan is not null && Preview.Guard is not null;

    /// <summary>
    /// Returns whether the step moved. Check, Working and Done never move here; Start leaves Check.
    /// </summary>
    public bool Next()
    {
        switch (Step)
        {
            case MyCopyStep.Folder:
                if (Folder is null)
                {
                    Error = _folders.Count == 0
                        ? MyCopyText.NoFolderText
                        : "Choose a company folder.";
                    return false;
                }
                Step = MyCopyStep.Copy;
                Error = null;
                return true;
            case MyCopyStep.Copy:
                // These three checks run in order. Nothing typed, then no preview yet, which means
                // still checking, then a preview that came back incomplete.
                if (string.IsNullOrWhiteSpace(OldFolderText))
                {
                    Error = MyCopyText.ChooseCopyText;
                    return false;
                }
                if (Preview is null)
                {
                    Error = MyCopyText.StillChecking;
                    return false;
                }
                if (!HasPreview)
                {
                    Error = Preview.Message.Length > 0 ? Preview.Message : MyCopyText.ChooseCopyText;
                    return false;
                }
                Step = MyCopyStep.Tool;
                Error = null;
                return true;
            case MyCopyStep.Tool:
                if (!HasPreview)
                {
                    Error = MyCopyText.StillChecking;
                    return false;
                }
                // A running Resilio sync blocks the step even when the box is ticked.
                if (Preview!.Guard!.ResilioMustStop)
                {
                    Error = "Resilio Sync is still syncing this folder. Stop it for this folder first.";
                    return false;
                }
                if (Preview.Guard!.NeedsConfirmation && !Confirmed)
                {
                    Error = "Tick the box to say you switched your old sync tool off for this folder.";
                    return false;
                }
                Step = MyCopyStep.Check;
                Error = null;
                return true;
            default:
                return false;
        }
    }

    public void Back()
    {
        if (!CanBack)
        {
            return;
        }
        // Relies on each step's value being one more than the step before it.
        Step = (MyCopyStep)((int)Step - 1);
        Error = null;
    }

    /// <summary>
    /// Called when the preview is no longer valid. Any step from Copy to Check goes back to Copy,
    /// since Tool and Check read the preview; the tick is left as it is.
    /// </summary>
    public void ForgetPreview()
    {
        Preview = null;
        if ((int)Step >= (int)MyCopyStep.Copy && (int)Step <= (int)MyCopyStep.Check)
        {
            Step = MyCopyStep.Copy;
        }
    }

    /// <summary>
    /// The rules that keep the old folder safe and the server's files first, as the
    /// checked list names them. Text only; nothing is computed here.
    /// </summary>
    public IReadOnlyList<string> ToolLines()
    {
        var lines = new List<string>();
        var guard = Preview?.Guard;
        if (guard is null)
        {
            // Without a guard there is nothing to list, and the caller gets an empty list.
            return lines;
        }
        if (guard.Tools.Count == 0)
        {
            lines.Add("No sync tool that FloSync knows is syncing your folder.");
            lines.Add("If another program syncs it, stop that program for this folder first. Moving a folder out of a sync tool counts as a delete in that tool.");
        }
        else
        {
            // Each non-empty line of the guard's tool text becomes its own entry.
            foreach (var step in guard.ToolSteps.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                lines.Add(step);
            }
        }
        if (guard.Mode == MyCopyMode.CopyAndLeave)
        {
            lines.Add("Your old folder is left exactly as it is for now.");
        }
        if (guard.NeedsConfirmation)
        {
            lines.Add("The rule that keeps your old folder untouched is switched off, so your old files will be moved out of it. That is a delete in your sync tool unless it is switched off for this folder.");
        }
        // This warning is added whenever a guard is present, whichever tool or mode applies.
        lines.Add(MyCopyText.NeverDrag);
        return lines;
    }

    /// <summary>
    /// What will happen, in plain sentences. The numbers are taken from the
    /// preview; nothing here asks it again or changes it.
    /// </summary>
    public IReadOnlyList<string> CheckLines()
    {
        // Files are counted per plan kind. The example names come from the first plan item of that
        // kind, and the Plural and Count helpers format the numbers with an invariant "N0" format.
        // Example: 1 different file gives "1 file is different", and 1234 gives "1,234 files are
        // different".
        static string Are(int n) => n == 1 ? "is" : "are";
        var lines = new List<string>();
        // Empty until a full preview and a chosen folder are present.
        if (!HasPreview || Folder is null)
        {
            return lines;
        }
        var plan = Preview!.Plan!;
        var guard = Preview.Guard!;
        lines.Add("Your copy " + Preview.OldFolder + " goes into " + Folder.Name + " (" + Folder.Path + ").");
        // Both kinds are reported together as files identical to the server's.
        var bringingIn = plan.Count(MyCopyKind.Same) + plan.Count(MyCopyKind.AlreadyBroughtIn);
        lines.Add(Plural(bringingIn) + " " + Are(bringingIn) + " the same as the server's. Nothing is copied or renamed for those. Each one becomes the real file on this PC without anything being sent.");
        var named = plan.Count(MyCopyKind.Named);
        var mineOnly = plan.Count(MyCopyKind.OnlyMineNamed);
        var wholeFolders = plan.Count(MyCopyKind.WholeFolderNamed);
        var namedSample = plan.Items.FirstOrDefault(i => i.Kind == MyCopyKind.Named)?.Target;
        var mineOnlySample = plan.Items.FirstOrDefault(i => i.Kind == MyCopyKind.OnlyMineNamed)?.Target;
        if (named > 0)
        {
            lines.Add(Plural(named) + " " + Are(named) + " different. The server's version keeps its name and yours is kept beside it, for example " + namedSample + ".");
        }
        if (mineOnly > 0)
        {
            lines.Add(Plural(mineOnly) + " " + Are(mineOnly) + " only in your copy. " + (mineOnly == 1 ? "It comes" : "They come") + " in with your name too, for example " + mineOnlySample + ", because " + (mineOnly == 1 ? "it may be work" : "they may be work") + " that never reached the server.");
        }
        if (wholeFolders > 0)
        {
            // The folder count and the file count inside those folders come from different plan
            // queries, Count and Files.
            lines.Add(Count(wholeFolders) + (wholeFolders == 1 ? " folder is" : " folders are") + " only in your copy (" + Plural(plan.Files(MyCopyKind.WholeFolderNamed)) + "). Each one gets your name once, for example " + plan.Items.First(i => i.Kind == MyCopyKind.WholeFolderNamed).Target + ".");
        }
        var copyUp = plan.Count(MyCopyKind.CopyUp);
        var replaces = plan.Count(MyCopyKind.UserReplaces);
        var aside = plan.Count(MyCopyKind.UserToHolding);
        if (copyUp > 0)
        {
            lines.Add(Plural(copyUp) + " in code folders " + Are(copyUp) + " only in your copy. " + (copyUp == 1 ? "It is" : "They are") + " copied into the drive under their own name.");
        }
        if (replaces > 0)
        {
            lines.Add(Plural(replaces) + " in code folders " + Are(replaces) + " newer in your copy. " + (replaces == 1 ? "It takes" : "They take") + " the name and the server's version is set aside outside the drive.");
        }
        if (aside > 0)
        {
            lines.Add(Plural(aside) + " in code folders " + Are(aside) + " older or different. " + (aside == 1 ? "It is" : "They are") + " set aside outside the drive and listed for you.");
        }
        // Counted with Files, not Count, so this gives a number of files.
        var notShared = plan.Files(MyCopyKind.NotShared);
        if (notShared > 0)
        {
            lines.Add(Plural(notShared) + " " + (notShared == 1 ? "has a name" : "have names") + " FloSync never shares (such as Thumbs.db or build output). " + (notShared == 1 ? "It stays" : "They stay") + " in your old folder.");
        }
        var online = plan.Count(MyCopyKind.AlreadyOnServer);
        if (online > 0)
        {
            lines.Add(Plural(online) + " " + Are(online) + " online only in your old sync tool and the drive has " + (online == 1 ? "it" : "them") + " already. " + (online == 1 ? "It is" : "They are") + " skipped.");
        }
        // The size line appears only when there are bytes to write into the drive.
        if (plan.BytesToDrive > 0)
        {
            lines.Add("About " + FolderMover.Size(plan.BytesToDrive) + " will be written into the drive on this PC.");
        }
        // Only the OneGo mode gets the move-to-Removed-copies wording; every other mode gets the
        // leave-it-alone line.
        lines.Add(guard.Mode == MyCopyMode.OneGo
            ? "When every file is checked, your old files move into FloSync's Removed copies place and stay there for 30 days. Nothing is deleted."
            : "Your old folder is not touched now. You can clean it up later, once your old sync tool no longer covers it.");
        return lines;
    }

    /// <summary>
    /// The guard's reasons against starting.
    /// </summary>
    public IReadOnlyList<string> Problems => Preview?.Guard?.Problems ?? Array.Empty<string>();

    /// <summary>
    /// The confirmation tick matters only when the guard asks for it.
    /// </summary>
    public bool CanStart => Step == MyCopyStep.Check && HasPreview
        && Preview!.Guard!.CanStart && (!Preview.Guard.NeedsConfirmation || Confirmed);

    /// <summary>
    /// Turns a ready Check step into a request for the caller to start the copy.
    /// </summary>
    public MyCopyStartRequest? Start()
    {
        // A refusal outside Check returns null silently; on Check, it shows the guard's first
        // problem, or the still-checking text when the guard lists none.
        if (!CanStart || Folder is null)
        {
            if (Step == MyCopyStep.Check)
            {
                Error = Problems.FirstOrDefault() ?? MyCopyText.StillChecking;
            }
            return null;
        }
        Step = MyCopyStep.Working;
        Error = null;
        // Uses the path recorded in the preview, not the text box, so the copy starts on the
        // folder that was checked.
        return new MyCopyStartRequest(Folder.FolderId, Preview!.OldFolder, Confirmed);
    }

    public void Complete(MyCopyResult result)
    {
        // The result is kept whatever the step, but only Working moves on to Done.
        Result = result;
        if (Step == MyCopyStep.Working)
        {
            Step = MyCopyStep.Done;
        }
    }

    /// <summary>
    /// Goes back from the finished step to choosing the copy, dropping the old
    /// preview and result.
    /// </summary>
    public void BackToCheck()
    {
        // Only Done is handled. The folder, the typed path and the tick are kept, so the same copy
        // can be checked again.
        if (Step == MyCopyStep.Done)
        {
            Step = MyCopyStep.Copy;
            Error = null;
            Preview = null;
            Result = null;
        }
    }

    /// <summary>
    /// Example: 1 gives "1 file", and 2500 gives "2,500 files".
    /// </summary>
    internal static string Plural(int n) => Count(n) + (n == 1 ? " file" : " files");
    internal static string Count(int n) => n.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// A named piece of software the checked list treats as the sync tool to stop.
/// </summary>
public sealed record OldToolFinding(OldToolKind Kind, string ToolName, string Root, bool ClientRunning, string Detail);
