using System;
using System.Collections.Generic;
using System.IO;

namespace Syderio.Modules.FloSync.Services;

// The shared list of synced folders, as this PC reads and changes it.
public interface IFolderListStore
{
    bool CanWrite { get; }
    FolderListRead Read();

    /// <summary>
    /// allowCreate is passed through to FloSyncFolders.AddToFile unchanged.
    /// </summary>
    FolderAddResult Add(FloSyncFolder e, bool isOwner, bool allowCreate);

    // A staff folder leaves the list for EVERYONE (admin/owner only).
    FolderAddResult Remove(string id, bool isOwner);

    // Turn a staff folder's Server copy switch on or off (admin/owner only).
    FolderAddResult SetServerCopy(string id, string value, bool isOwner);

    // Owner: leave a folder in the list but stop syncing it (a tombstone in the list).
    public FolderAddResult Unlist(string id, bool isOwner) =>
        new(false, "This folder list cannot stop syncing a folder.");

    // Owner: marks a folder removed for every PC, in the list on the drive.
    public FolderAddResult MarkRemoved(FloSyncFolder tomb, bool isOwner) =>
        new(false, "This folder list cannot delete a folder for everyone.");

    // Owner: saves what every PC keeps on the drive (K10/K18), not what one PC has
    // chosen. An empty list clears the rule.
    public FolderAddResult SetKeepOnEveryPc(string id, IReadOnlyList<string> paths, bool isOwner) =>
        new(false, "This folder list cannot change what every PC keeps.");
}

// The real store: the file on the Q: drive, through FloSyncFolders.
public sealed class FileFolderListStore : IFolderListStore
{
    private readonly string _file;
    private readonly bool _writable;
    private readonly Func<DateTime> _now;

    /// <summary>
    /// The clock can be injected so removal timestamps are testable. UtcNow is used when none is
    /// given.
    /// </summary>
    public FileFolderListStore(string file, bool isWriter, Func<DateTime> now = null)
    {
        _file = file;
        _writable = isWriter;
        _now = now ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Only a desktop site gets a writable store; the server reads the list but never changes it.
    /// </summary>
    public static FileFolderListStore ForSite(FloSyncSite site, string testFile = null) =>
        new(testFile ?? FloSyncFolders.FileFor(site),
            isWriter: site.Kind == FloSyncSiteKind.Desktop);

    public string File => _file;
    /// <summary>
    /// Also false when no file path is known, so every change is refused then.
    /// </summary>
    public bool CanWrite => _writable && _file != null;
    public FolderListRead Read() => FloSyncFolders.Read(_file);

    /// <summary>
    /// Returns null when the change may go ahead. The owner check comes first, so a non-owner sees
    /// the permission message even on a read-only store.
    /// </summary>
    private string Refuse(bool isOwner, string notAllowed)
    {
        if (!isOwner)
        {
            return notAllowed;
        }
        if (!CanWrite)
        {
            return "Folders can only be changed from a PC.";
        }
        return null;
    }

    public FolderAddResult Add(FloSyncFolder e, bool isOwner, bool allowCreate)
    {
        var refused = Refuse(isOwner, "Only the owner adds company folders");
        if (refused != null)
        {
            return new FolderAddResult(false, refused);
        }
        // The list's own folder is passed as the working directory, so any companion files sit
        // beside the list file.
        return FloSyncFolders.AddToFile(_file, Path.GetDirectoryName(_file), e,
            allowCreate: allowCreate);
    }

    public FolderAddResult Remove(string id, bool isOwner)
    {
        var refused = Refuse(isOwner, "Only an admin or the owner can make changes.");
        if (refused != null)
        {
            return new FolderAddResult(false, refused);
        }
        // The current time is stamped on the removal.
        return FloSyncFolders.RemoveForEveryoneInFile(_file, Path.GetDirectoryName(_file), id,
            _now());
    }

    // Tombstone: list entry stays, staff PCs stop syncing it everywhere. Owner only.
    public FolderAddResult Unlist(string id, bool isOwner)
    {
        var refused = Refuse(isOwner, "Only an admin or the owner can make changes.");
        if (refused != null)
        {
            return new FolderAddResult(false, refused);
        }
        // Unlike Remove, no time is stamped here.
        return FloSyncFolders.UnlistInFile(_file, Path.GetDirectoryName(_file), id);
    }

    public FolderAddResult MarkRemoved(FloSyncFolder tomb, bool isOwner)
    {
        var refused = Refuse(isOwner, "Only an admin or the owner can make changes.");
        if (refused != null)
        {
            return new FolderAddResult(false, refused);
        }
        return FloSyncFolders.MarkRemovedInFile(_file, Path.GetDirectoryName(_file), tomb,
            _now());
    }

    public FolderAddResult SetServerCopy(string id, string value, bool isOwner)
    {
        var refused = Refuse(isOwner, "Only an admin or the owner can make changes.");
        if (refused != null)
        {
            return new FolderAddResult(false, refused);
        }
        return FloSyncFolders.SetServerCopyInFile(_file, Path.GetDirectoryName(_file), id, value);
    }


    public FolderAddResult SetKeepOnEveryPc(string id, IReadOnlyList<string> paths, bool isOwner)
    {
        var refused = Refuse(isOwner, "Only the owner chooses what every PC keeps.");
        if (refused != null)
        {
            return new FolderAddResult(false, refused);
        }
        return FloSyncFolders.SetKeepOnEveryPcInFile(_file, Path.GetDirectoryName(_file), id, paths);
    }
}
