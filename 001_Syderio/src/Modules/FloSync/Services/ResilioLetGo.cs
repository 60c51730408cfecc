/*
 * Hands a share from the other sync client over to this module by replacing its .sync/IgnoreList
 * with a list that ignores everything. It can also hand the share back by restoring the saved
 * original. LetGo saves the original bytes as a backup, or an empty "none" file when there was no
 * list, then writes the catch-all text to a temp file and moves it over the list. GiveBack
 * reverses this and cleans up the marker files. IsOurs and StateOf spot the takeover by the Marker
 * line at the top of the list, while ActiveSharePaths and StillShared read the client's bencoded
 * settings to tell whether a folder is still configured.
 */
using System.Text;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Ok is false only when the step could not be done and should be tried again. State is the share's
/// state after the call.
/// </summary>
public sealed record LetGoResult(bool Ok, LetGoState State, string Message);

public static class ResilioLetGo
{
    public const string SyncFolderName = ".sync";
    public const string ListName = "IgnoreList";
    public const string BackupName = "IgnoreList.flosync-backup";
    public const string PreviousBackupName = "IgnoreList.flosync-backup.prev";
    public const string NoneName = "IgnoreList.flosync-none";
    public const string TempName = "IgnoreList.flosync-new";
    /// <summary>
    /// IsOurs compares against this text, so it must stay identical to the first line of LetGoText.
    /// </summary>
    public const string Marker = "# FloSync took over this share.";
    public const string IdFileName = "ID";

    /// <summary>
    /// The final "*" line is the pattern that makes the client ignore everything; the comment lines
    /// above it are what IsOurs detects.
    /// </summary>
    public static string LetGoText { get; } =
        "# FloSync took over this share.\r\n"
        + "# Resilio ignores everything here, FloSync syncs this folder now.\r\n"
        + "# \"Give back to Resilio\" in FloSync puts the original list back (saved as IgnoreList.flosync-backup).\r\n"
        + "*\r\n";

    private static string SyncDir(string shareFolder) => Path.Combine(shareFolder, SyncFolderName);

    public static bool HasSyncFolder(string shareFolder)
    {
        try
        {
            string dir = SyncDir(shareFolder);
            // A .sync that is a reparse point, such as a symlink or junction, does not count, so
            // nothing is later written through a link.
            return Directory.Exists(dir) && (File.GetAttributes(dir) & FileAttributes.ReparsePoint) == 0;
        }
        catch
        {
            return false;
        }
    }

    public static bool IsResilioShare(string shareFolder)
    {
        if (!HasSyncFolder(shareFolder))
            return false;
        try
        {
            string id = Path.Combine(SyncDir(shareFolder), IdFileName);
            // Being a share also needs an ID file under .sync, and that file must not be a reparse
            // point either.
            return File.Exists(id) && (File.GetAttributes(id) & FileAttributes.ReparsePoint) == 0;
        }
        catch
        {
            return false;
        }
    }

    public static bool IsOurs(string? text)
        => text != null && text.TrimStart('\uFEFF', ' ', '\r', '\n').StartsWith(Marker, StringComparison.Ordinal);

    private static string? ReadText(string file)
    {
        try
        {
            // A missing file and an unreadable one both give null; callers tell them apart by
            // checking File.Exists again.
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }
        catch
        {
            return null;
        }
    }

    public static LetGoState StateOf(string shareFolder)
    {
        if (!HasSyncFolder(shareFolder))
            return LetGoState.NotAShare;
        // The marker is checked before the ID file, so a taken-over share with no ID file still
        // reports LetGo.
        if (IsOurs(ReadText(Path.Combine(SyncDir(shareFolder), ListName))))
            return LetGoState.LetGo;
        return IsResilioShare(shareFolder) ? LetGoState.Syncing : LetGoState.NotAShare;
    }

    public static bool HasBackup(string shareFolder)
    {
        string dir = SyncDir(shareFolder);
        return File.Exists(Path.Combine(dir, BackupName)) || File.Exists(Path.Combine(dir, NoneName));
    }

    /// <summary>
    /// With keepSavedOriginal, an existing backup or none file is left as it is and only the
    /// catch-all is written. Without it, the current list is saved again.
    /// </summary>
    public static LetGoResult LetGo(string shareFolder, bool keepSavedOriginal = false)
    {
        if (!IsResilioShare(shareFolder))
            return new LetGoResult(true, LetGoState.NotAShare, "Not a Resilio share on this PC.");

        string dir = SyncDir(shareFolder);
        string list = Path.Combine(dir, ListName);
        string backup = Path.Combine(dir, BackupName);
        string none = Path.Combine(dir, NoneName);
        string temp = Path.Combine(dir, TempName);

        try
        {
            string? current = ReadText(list);
            // If the list exists but cannot be read, the method stops before writing anything, so
            // a locked list is never replaced before it has been backed up.
            if (File.Exists(list) && current == null)
                return new LetGoResult(false, LetGoState.Syncing,
                    "The Resilio IgnoreList cannot be read right now.");

            // If the list is already taken over, nothing is written, so repeated calls change
            // nothing.
            if (IsOurs(current))
            {
                if (!File.Exists(backup) && !File.Exists(none))
                    return new LetGoResult(true, LetGoState.LetGo,
                        "Resilio has let go (no saved original list was found).");
                return new LetGoResult(true, LetGoState.LetGo, "Resilio has let go.");
            }

            if (!keepSavedOriginal || (!File.Exists(backup) && !File.Exists(none)))
            {
                if (File.Exists(list))
                {
                    byte[] originalBytes = File.ReadAllBytes(list);
                    // An older backup that differs from the current list moves to
                    // PreviousBackupName, replacing any earlier one. An identical backup is kept
                    // and not rewritten.
                    if (File.Exists(backup))
                    {
                        byte[] oldBackup = File.ReadAllBytes(backup);
                        if (!oldBackup.AsSpan().SequenceEqual(originalBytes))
                            File.Move(backup,
                                Path.Combine(dir, PreviousBackupName), overwrite: true);
                    }
                    if (!File.Exists(backup))
                    {
                        File.WriteAllBytes(backup, originalBytes);
                        // The backup is read back and compared byte for byte. On a mismatch it is
                        // deleted and the list is left untouched.
                        if (!File.ReadAllBytes(backup).AsSpan().SequenceEqual(originalBytes))
                        {
                            TryDelete(backup);
                            return new LetGoResult(false, LetGoState.Syncing,
                                "The original IgnoreList could not be saved safely.");
                        }
                    }
                    // A list exists, so any none marker is out of date and is removed.
                    TryDelete(none);
                }
                else if (!File.Exists(backup))
                {
                    File.WriteAllBytes(none, []);
                }
            }

            // The text is written to a temp file without a BOM and then moved over the list, so
            // the list is replaced in one move rather than written in place.
            File.WriteAllText(temp, LetGoText, new UTF8Encoding(false));
            try
            {
                File.Move(temp, list, overwrite: true);
            }
            catch
            {
                // The temp file is removed and the error rethrown to the outer catch, which
                // reports a retryable failure.
                TryDelete(temp);
                throw;
            }
            return new LetGoResult(true, LetGoState.LetGo,
                "Resilio was told to ignore everything in this share.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            TryDelete(temp);
            return new LetGoResult(false, StateOf(shareFolder),
                $"The Resilio IgnoreList is busy or protected ({ex.Message}). FloSync tries again.");
        }
    }

    /// <summary>
    /// Unlike LetGo, this needs only the .sync folder, not the ID file, so a list can be restored
    /// even if ID has vanished.
    /// </summary>
    public static LetGoResult GiveBack(string shareFolder)
    {
        if (!HasSyncFolder(shareFolder))
            return new LetGoResult(true, LetGoState.NotAShare, "Not a Resilio share on this PC.");

        string dir = SyncDir(shareFolder);
        string list = Path.Combine(dir, ListName);
        string backup = Path.Combine(dir, BackupName);
        string none = Path.Combine(dir, NoneName);
        string temp = Path.Combine(dir, TempName);

        try
        {
            string? current = ReadText(list);
            if (File.Exists(list) && current == null)
                return new LetGoResult(false, LetGoState.LetGo,
                    "The Resilio IgnoreList cannot be read right now.");
            // A list that is not ours is never overwritten; the result reports the current state
            // unchanged.
            if (!IsOurs(current))
                return new LetGoResult(true, StateOf(shareFolder),
                    File.Exists(list)
                        ? "The IgnoreList is not FloSync's, it was left as it is."
                        : "There is no IgnoreList to restore over.");

            string message;
            if (File.Exists(backup))
            {
                // The backup is copied rather than moved, so it survives if replacing the list
                // fails.
                File.Copy(backup, temp, overwrite: true);
                try
                {
                    File.Move(temp, list, overwrite: true);
                }
                catch
                {
                    TryDelete(temp);
                    throw;
                }
                // The backup and the previous backup are deleted only after the restore has
                // succeeded.
                TryDelete(backup);
                TryDelete(Path.Combine(dir, PreviousBackupName));
                message = "The original Resilio IgnoreList is back.";
            }
            else if (File.Exists(none))
            {
                File.Delete(list);
                TryDelete(none);
                message = "FloSync's list was removed (Resilio had no IgnoreList before).";
            }
            else
            {
                File.Delete(list);
                message = "No saved original IgnoreList was found. FloSync's list was removed, "
                          + "Resilio goes on with no ignore rules here.";
            }
            // The none file is removed on every successful path, so a stale one cannot make
            // OriginalText later report that there was no list.
            TryDelete(none);
            return new LetGoResult(true, StateOf(shareFolder), message);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            TryDelete(temp);
            return new LetGoResult(false, StateOf(shareFolder),
                $"The Resilio IgnoreList is busy or protected ({ex.Message}). FloSync tries again.");
        }
    }

    public static bool StillShared(string shareFolder, byte[]? resilioSettings)
    {
        if (!HasSyncFolder(shareFolder))
            return false;
        // Empty settings, or settings in which no top-level dictionary parses, fall back to the
        // on-disk check.
        var paths = resilioSettings is { Length: > 0 } ? ActiveSharePaths(resilioSettings) : null;
        if (paths == null)
            return IsResilioShare(shareFolder) && StateOf(shareFolder) != LetGoState.LetGo;
        // Only the last path segments are compared, case-insensitively, so "D:\Shares\Photos\"
        // matches a settings path of "E:\x\photos".
        string name = Path.GetFileName(shareFolder.TrimEnd('\\', '/'));
        return paths.Any(p => string.Equals(
            Path.GetFileName(p.TrimEnd('\\', '/')), name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Parses the top-level bencoded values one after another, skipping NUL, tab, CR, LF and space
    /// between them. It stops at the first value that fails to parse or is not a dictionary. Null
    /// means no dictionary was found, which tells StillShared to fall back to the on-disk check.
    /// </summary>
    public static List<string>? ActiveSharePaths(byte[] data)
    {
        var paths = new List<string>();
        int i = 0;
        int found = 0;
        while (i < data.Length)
        {
            while (i < data.Length && data[i] is 0 or 9 or 10 or 13 or 32)
                i++;
            if (i >= data.Length)
                break;
            object? value;
            try
            {
                value = Bencode.Read(data, ref i, 0);
            }
            catch
            {
                value = null;
            }
            if (value is not Dictionary<string, object> top)
                break;
            found++;
            if (top.TryGetValue("folders", out object? folders)
                && folders is List<object> list)
            {
                foreach (var entry in list)
                {
                    if (entry is not Dictionary<string, object> folder)
                        continue;
                    // A folder's path is taken from its own "path" key, or else from the "path"
                    // key of its nested "main" dictionary.
                    string? path = Bencode.Text(folder, "path")
                        ?? (folder.TryGetValue("main", out object? main)
                            && main is Dictionary<string, object> m
                            ? Bencode.Text(m, "path") : null);
                    if (string.IsNullOrWhiteSpace(path))
                        continue;
                    // The "\\?\" long-path prefix is cut off, so "\\?\D:\Photos" becomes
                    // "D:\Photos".
                    paths.Add(path!.StartsWith(@"\\?\", StringComparison.Ordinal)
                        ? path[4..] : path);
                }
            }
        }
        return found > 0 ? paths : null;
    }

    /// <summary>
    /// Scans the raw bytes for the marker and the length-prefixed string after it, without a full
    /// parse. For "4:path7:C:\a\bcd", it reads length 7, adds "C:\a\bc" and resumes after those 7
    /// bytes. If no digits and colon follow the marker, the scan resumes just past the marker.
    /// </summary>
    public static List<string> SharePaths(byte[] data)
    {
        var paths = new List<string>();
        var marker = "4:path"u8.ToArray();
        int i = 0;
        while (i < data.Length)
        {
            int hit = data.AsSpan(i).IndexOf(marker);
            if (hit < 0)
                break;
            i += hit;
            int lenPos = i + marker.Length;
            int len = 0;
            int j = lenPos;
            // At most six length digits are read, so a length stays below one million.
            while (j < data.Length && j - lenPos < 6 && data[j] is >= 48 and <= 57)
                len = (len * 10) + (data[j++] - 48);
            if (j != lenPos && j < data.Length && data[j] == (byte)':' && len > 0 && j + 1 + len <= data.Length)
            {
                try
                {
                    paths.Add(Encoding.UTF8.GetString(data, j + 1, len));
                }
                catch
                {
                }
                i = j + 1 + len;
            }
            else
            {
                i = lenPos;
            }
        }
        return paths;
    }

    private static void TryDelete(string file)
    {
        try
        {
            if (File.Exists(file))
                File.Delete(file);
        }
        catch
        {
        }
    }

    private static class Bencode
    {
        /// <summary>
        /// Nesting deeper than this throws, which bounds the recursion of Read.
        /// </summary>
        private const int MaxDepth = 64;

        public static string? Text(Dictionary<string, object> d, string key)
        {
            if (!d.TryGetValue(key, out object? v) || v is not byte[] bytes)
                return null;
            try
            {
                return Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Parses one value at pos and leaves pos just past it. It reads dictionaries as 'd'…'e',
        /// lists as 'l'…'e' and integers as 'i'…'e' returned as long. Anything else is read as a
        /// length-prefixed byte string. Dictionary keys are decoded as UTF-8, and a repeated key
        /// keeps its last value. Malformed or truncated input throws.
        /// </summary>
        public static object Read(byte[] data, ref int pos, int depth)
        {
            if (depth > MaxDepth || pos >= data.Length)
                throw new FormatException("bencode");
            switch (data[pos])
            {
                case (byte)'d':
                {
                    pos++;
                    var dict = new Dictionary<string, object>(StringComparer.Ordinal);
                    while (pos < data.Length && data[pos] != (byte)'e')
                    {
                        string key = Encoding.UTF8.GetString(ReadBytes(data, ref pos));
                        dict[key] = Read(data, ref pos, depth + 1);
                    }
                    if (pos >= data.Length)
                        throw new FormatException("bencode");
                    pos++;
                    return dict;
                }
                case (byte)'l':
                {
                    pos++;
                    var list = new List<object>();
                    while (pos < data.Length && data[pos] != (byte)'e')
                        list.Add(Read(data, ref pos, depth + 1));
                    if (pos >= data.Length)
                        throw new FormatException("bencode");
                    pos++;
                    return list;
                }
                case (byte)'i':
                {
                    // end is the offset of 'e' from pos. For "i42e", end is 3, the text "42" is
                    // parsed and pos advances by 4.
                    int end = data.AsSpan(pos).IndexOf((byte)'e');
                    if (end < 0 || end > 24)
                        throw new FormatException("bencode");
                    if (!long.TryParse(Encoding.ASCII.GetString(data, pos + 1, end - 1), out long n))
                        throw new FormatException("bencode");
                    pos += end + 1;
                    return n;
                }
                default:
                    return ReadBytes(data, ref pos);
            }
        }

        private static byte[] ReadBytes(byte[] data, ref int pos)
        {
            int len = 0;
            int start = pos;
            // Reads at most ten digits, and checked arithmetic throws on lengths above
            // int.MaxValue. For "3:abc", len is 3, "abc" is returned and pos ends after 'c'.
            while (pos < data.Length && data[pos] is >= 48 and <= 57 && pos - start < 10)
                len = checked((len * 10) + (data[pos++] - 48));
            // The end check adds in long arithmetic, so a large len cannot wrap around and pass.
            if (pos == start || pos >= data.Length || data[pos] != (byte)':' || len < 0 || pos + 1L + len > data.Length)
                throw new FormatException("bencode");
            byte[] result = data.AsSpan(pos + 1, len).ToArray();
            pos += 1 + len;
            return result;
        }
    }

    /// <summary>
    /// Returns folder names, not paths, sorted case-insensitively. Names starting with '.' or '$'
    /// and reparse points are skipped. isShare defaults to IsResilioShare. An error while listing
    /// returns the names found so far.
    /// </summary>
    public static List<string> FindShares(string rootFolder, Func<string, bool>? isShare = null)
    {
        var shares = new List<string>();
        try
        {
            // The trailing backslash makes a bare drive such as "D:" mean the drive's root rather
            // than its current directory.
            if (!Directory.Exists(rootFolder + @"\"))
                return shares;
            foreach (string dir in Directory.EnumerateDirectories(rootFolder + @"\"))
            {
                string name = Path.GetFileName(dir);
                if (name.Length == 0 || name[0] is '.' or '$')
                    continue;
                try
                {
                    if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0)
                        continue;
                }
                catch
                {
                    continue;
                }
                if ((isShare ?? IsResilioShare)(dir))
                    shares.Add(name);
            }
        }
        catch
        {
        }
        shares.Sort(StringComparer.OrdinalIgnoreCase);
        return shares;
    }
}
