using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// What was on disk when the server took this folder away, kept so the next removal can tell a file
/// somebody wrote from a file this PC had and nobody had written.
/// </summary>
public sealed class HeldManifest
{
    public const string FolderName = "access-wipe-held";

    const string Header = "flosync-held 1";

    /// <summary>
    /// Keys are compared ignoring case, as Windows paths are. Two paths differing only in case are
    /// one entry, and the last one wins.
    /// </summary>
    readonly Dictionary<string, (long size, long ticks)> _files;

    /// <summary>How far a file's write time may lie from the server's record and still count as the same file.</summary>
    static readonly TimeSpan SnapshotWindow = TimeSpan.FromSeconds(1);

    public HeldManifest(IEnumerable<(string relInsideFolder, long size, long lastWriteTicks)> files)
    {
        _files = new Dictionary<string, (long, long)>(StringComparer.OrdinalIgnoreCase);
        foreach (var (rel, size, lastWriteTicks) in files)
            _files[Canon(rel)] = (size, lastWriteTicks);
    }

    public int Count => _files.Count;

    /// <summary>A key from a path inside the folder, written as the manifest wrote it.</summary>
    static string Canon(string rel) => rel.Replace('/', '\\').Trim('\\');

    /// <summary>True when the file was recorded with this size and write time</summary>
    public bool IsHeld(string relInsideFolder, long size, DateTime lastWriteUtc) =>
        _files.TryGetValue(Canon(relInsideFolder), out var h) && h.size == size && h.ticks == lastWriteUtc.Ticks;

    /// <summary>
    /// The files under <c>relativePath</c> that match the server's global tree by name, size and write time.
    /// <c>null</c> when the folder could not be looked at completely.
    /// </summary>
    public static HeldManifest Build(string root, string relativePath, JsonArray globalTree)
    {
        try
        {
            var m = InPlaceNames.ParseGlobal(globalTree);
            var sub = Path.GetFullPath(Path.Combine(root.TrimEnd('\\') + "\\", relativePath));
            var held = new List<(string, long, long)>();
            // A folder that is not there has nothing to hold, which differs from the null of a
            // failed look.
            if (!Directory.Exists(sub)) return new HeldManifest(held);

            // Iterative, with the links judged at each level rather than followed in place, and a bounded depth.
            var pending = new Stack<(string path, string rel, int depth)>();
            pending.Push((sub, "", 0));
            while (pending.Count > 0)
            {
                var (folder, rel, depth) = pending.Pop();
                // A tree this deep is not walked further; giving up declares nothing held.
                if (depth > 64) return null;
                var info = new DirectoryInfo(folder);

                foreach (var f in info.EnumerateFiles())
                {
                        // Syncthing's own files are not user content.
                        if (LocalEditFingerprint.IsSyncthingOwn(f.Name)) continue;
                        // A dataless file, or a link other than a Cloud Files placeholder, is not content to hold.
                        var fa = f.Attributes;
                        if (LocalEditFingerprint.IsDataless(fa)) continue;
                        if ((fa & FileAttributes.ReparsePoint) != 0
                            && !AccessWipe.IsCloudFilesTag(AccessWipe.ReparseTagOf(f.FullName))) continue;
                        var subRel = rel.Length == 0 ? f.Name : rel + "\\" + f.Name;
                        // Only files the server also knows can count as held. A file only here is
                        // never held.
                        if (!m.TryGetValue(subRel, out var e)) continue;   // not in the server's tree
                        if (e.IsDirectory || e.Orphan) continue;
                        var size = f.Length;
                        var time = f.LastWriteTimeUtc;
                        if (e.Size != size) continue;
                        // A window of one second each way. Server 12:00:00.4 with local 12:00:01.2
                        // is 0.8 s apart and held. Local 12:00:01.6 is 1.2 s apart and not held.
                        if ((e.ModifiedUtc - time).Duration() > SnapshotWindow) continue;
                        // The local write time is stored, not the server's, so IsHeld later
                        // compares exactly against what the disk showed.
                        held.Add((subRel, size, time.Ticks));
                }

                foreach (var d in info.EnumerateDirectories())
                {
                        if (LocalEditFingerprint.IsSyncthingOwn(d.Name)) continue;
                        // A link inside the folder is not walked, unless it is a Cloud Files placeholder.
                        var da = d.Attributes;
                        if ((da & FileAttributes.ReparsePoint) != 0
                            && !AccessWipe.IsCloudFilesTag(AccessWipe.ReparseTagOf(d.FullName))) continue;
                        // Pushed with depth + 1, so the limit above counts levels below the
                        // folder.
                        pending.Push((d.FullName, rel.Length == 0 ? d.Name : rel + "\\" + d.Name, depth + 1));
                }
            }
            return new HeldManifest(held);
        }
        catch
        {
            // Any failure, even on one sub folder, gives null, never a partial list.
            return null; // not something to declare held from a partial look
        }
    }

    /// <summary>Where this folder's manifest lives, under FloSync's own state folder</summary>
    public static string FileFor(string stateFolder, string folderId)
    {
        // An invalid id gives no path, so an id cannot steer the file outside the manifest folder.
        if (string.IsNullOrEmpty(stateFolder) || FloSyncFolders.ValidateId(folderId) is not null) return null;
        return Path.Combine(stateFolder, FolderName, folderId + ".txt");
    }

    /// <summary>Written through a sibling file and a move, so a crash between the two leaves the previous one whole</summary>
    public void Save(string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        var text = new StringBuilder(Header).Append('\n');
        // Sorted so equal manifests write equal files.
        foreach (var kv in _files.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
            text.Append(kv.Value.size.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(kv.Value.ticks.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(kv.Key).Append('\n');
        var temp = file + ".tmp";
        File.WriteAllText(temp, text.ToString(), new UTF8Encoding(false));
        File.Move(temp, file, overwrite: true);
    }

    /// <summary>Null when there is no manifest, which is the normal state of a folder FloSync never recorded</summary>
    public static HeldManifest Load(string file)
    {
        try
        {
            if (file is null || !File.Exists(file)) return null;
            var lines = File.ReadAllLines(file, Encoding.UTF8);
            // The header line marks the format. Any other first line is not read at all.
            if (lines.Length == 0 || lines[0] != Header) return null;
            var files = new List<(string, long, long)>();
            foreach (var line in lines.Skip(1))
            {
                if (line.Length == 0) continue;
                // Split at most twice, so everything after the second '|' is the path.
                var parts = line.Split('|', 3);
                // One bad line rejects the whole manifest rather than trusting the lines around
                // it.
                if (parts.Length != 3
                    || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var size)
                    || !long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticks))
                    return null; // a file we did not write, so not something to start moving files on
                files.Add((parts[2], size, ticks));
            }
            return new HeldManifest(files);
        }
        catch { return null; }
    }
}
