namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// One row in the plan. The shape of the message is the shape of the answer:
/// it is never "a conflict," and it is never more than one file.
/// </summary>
public sealed record MyCopyItem(
    MyCopyKind Kind,
    // The file's path inside the folder
    string Rel,
    bool IsDirectory,
    long Size,
    System.DateTime ModifiedUtc,
    // Where the file went instead. For a Named one that is the name the user's
    // file now has; for the Held ones it is your other copy
    string Target,
    int Files, // for a copied-up or set-aside folder
    long Bytes)
{
    /// <summary>
    /// Kinds not listed here give null, so a caller that shows every item must skip null lines.
    /// Counts use the invariant culture, so 1200 prints as "1,200" on any machine.
    /// </summary>
    public string? ListLine(string folderName) => Kind switch
    {
        MyCopyKind.Named => Rel + " is different from the one in " + folderName
                                + ". Yours is now " + Target,
        MyCopyKind.OnlyMineNamed => Rel + " was only in your copy. It is now " + Target,
        MyCopyKind.WholeFolderNamed
            => Rel + " was only in your copy. The folder is now " + Target + " ("
               + Files.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
               + (Files == 1 ? " file)" : " files)"),
        MyCopyKind.CopyUp => Rel + " was only in your copy. It was copied into " + folderName
                                    + " under the same name",
        MyCopyKind.UserReplaces
            => Rel + " is newer in your copy. It now has the name in " + folderName
               + " and the other version is set aside",
        MyCopyKind.UserToHolding => Rel + " is set aside outside the drive",
        MyCopyKind.OnlineOnlyBlocked => Rel + " is online only in your old sync tool",
        _ => null,
    };
}

/// <summary>Exactly what the copy will do: what was copied into the drive, what it set aside, what it named.</summary>
public sealed class MyCopyPlan
{
    /// <summary>
    /// The list is stored as given and never copied, so a caller that changes it later changes
    /// every total below.
    /// </summary>
    public MyCopyPlan(System.Collections.Generic.IReadOnlyList<MyCopyItem> items) => Items = items;

    /// <summary>
    /// Blocked, Listed and every count are computed again from this list on each read, so none of
    /// them is cached.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<MyCopyItem> Items { get; }
    public int Count(MyCopyKind k) => System.Linq.Enumerable.Count(Items, i => i.Kind == k);

    /// <summary>
    /// A folder row counts as its own Files total and a plain file counts as one, so a copied-up
    /// folder of 12 files adds 12 here and only 1 to Count.
    /// </summary>
    public int Files(MyCopyKind k)
        => System.Linq.Enumerable.Sum(System.Linq.Enumerable.Where(Items, i => i.Kind == k),
                                      i => i.IsDirectory ? i.Files : 1);

    /// <summary>
    /// A negative Size on a plain file is floored at 0, so it can never lower the total. A folder
    /// row uses Bytes and ignores Size.
    /// </summary>
    public long BytesOf(MyCopyKind k)
        => System.Linq.Enumerable.Sum(System.Linq.Enumerable.Where(Items, i => i.Kind == k),
                                      i => i.IsDirectory
                                          ? i.Bytes
                                          : System.Math.Max(0, i.Size));

    /// <summary>Every copy-up and user-replaces, which all go to the network drive.</summary>
    public long BytesToDrive { get; init; }

    /// <summary>
    /// `true` when the copy shows something in this copy or in the shared folder is a
    /// file the old sync tool left online-only and which does not work. The copy stops
    /// on it the way the dated scan always has. Nothing is partly copied and the drive
    /// changes nothing.
    /// </summary>
    public bool Blocked => System.Linq.Enumerable.Any(Items, i => i.Kind == MyCopyKind.OnlineOnlyBlocked);
    /// <summary>Every file the old sync tool left online-only and which does not work.</summary>
    public System.Collections.Generic.IReadOnlyList<MyCopyItem> BlockedItems
        => System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(Items,
                                                                      i => i.Kind == MyCopyKind.OnlineOnlyBlocked));

    /// <summary>
    /// `true` if this copy touched the part of the shared folder that was set up for it,
    /// whose copies the shared folder keeps (<see cref="CodeFolderRule"/>), and `false`
    /// when they are copied up and left alone.
    /// </summary>
    public bool HasCode { get; init; }

    /// <summary>
    /// Every item except a set-aside one, which the report counts on its own line. That
    /// included a newer file you had given the name of a pre-existing one, the bent name
    /// and all. The page keeps the full list too.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<MyCopyItem> Listed
        => System.Linq.Enumerable.ToList(
            System.Linq.Enumerable.Where(Items,
                                         static i => i.Kind
                                                     is MyCopyKind.Named or MyCopyKind.OnlyMineNamed
                                                        or MyCopyKind.WholeFolderNamed
                                                        or MyCopyKind.CopyUp
                                                        or MyCopyKind.UserReplaces
                                                        or MyCopyKind.OnlineOnlyBlocked));

    /// <summary>How many files got a name of their own.</summary>
    public int GotYourName => Count(MyCopyKind.Named) + Count(MyCopyKind.OnlyMineNamed)
                              + Count(MyCopyKind.WholeFolderNamed);
    /// <summary>
    /// This counts rows, not files, so a set-aside folder of many files still adds only 1.
    /// </summary>
    public int SetAside => Count(MyCopyKind.UserToHolding);
}

/// <summary>Everything <see cref="MyCopyPlanner.Get"/> needs that is not one of its two folders.</summary>
public sealed class MyCopyPlanInput
{
    /// <summary>
    /// These rows hold the file's path inside the folder, the same form the server rows use, so the
    /// two can be matched by path.
    /// </summary>
    public required System.Collections.Generic.IReadOnlyList<MyCopyOldEntry> Old { get; init; }
    public required System.Collections.Generic.IReadOnlyCollection<MyCopyServerEntry> Server { get; init; }
    /// <summary>
    /// By default every pair compares as Unknown, so a planner that relies on content has nothing
    /// to go on unless a comparer is supplied.
    /// </summary>
    public MyCopyCompare Compare { get; init; } = (_, __) => MyCopyContent.Unknown;
    /// <summary>`true` if this path is not part of the shared folder, so it stays unshared on the server.</summary>
    public System.Func<string, bool> IsNotShared { get; init; } = _ => false;
    public required string UserName { get; init; }
    /// <summary>The account's downward-only rule for the part of the shared folder that is code.</summary>
    public CodeFolderRule CodeRule { get; init; } = MyCopyCodeFolderPolicy.Current.Rule;
    /// <summary>
    /// Left at 0 unless set, so any path-length limit built on it starts from no prefix.
    /// </summary>
    public int FolderPathLength { get; init; }
    /// <summary>Window in which the two folder's clocks are treated as the same (<see cref="MyCopyMtime"/>).</summary>
    public System.TimeSpan NewerBy { get; init; } = MyCopyCodeFolderPolicy.Current.NewerBy;
}
