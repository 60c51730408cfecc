using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Dropping a renamed copy of a file when another copy of the same name in the same folder has
/// exactly the same content, so that nothing is lost. Copies are compared by a full hash of their
/// content; a copy whose data is not on this computer is never compared.
/// </summary>
public static class FloSyncDuplicateCopies
{
    // Placeholder attributes that FileAttributes has no names for.
    private const FileAttributes RecallOnOpen = (FileAttributes)0x00040000;
    /// <summary>
    /// Any of these bits means the content may have to be fetched, and reading it for a hash could
    /// start a download.
    /// </summary>
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;
    private const FileAttributes NoLocalData = FileAttributes.Offline | RecallOnOpen | RecallOnDataAccess;

    /// At most this many same-sized copies are hashed for one candidate.
    public const int MaxCompared = 64;

    // Whether fileName is a renamed copy of originalFileName: the same base name followed by a space
    // or a dot, and the same extension, such as F (1).txt for F.txt.
    public static bool IsCopyNameOf(string fileName, string originalFileName)
    {
        if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(originalFileName)) return false;
        if (string.Equals(fileName, originalFileName, StringComparison.OrdinalIgnoreCase)) return false;
        string ext = Path.GetExtension(originalFileName);
        // A name that is only an extension, such as .gitignore, is treated as having no extension.
        if (ext.Length >= originalFileName.Length) ext = "";
        string rest = originalFileName.Substring(0, originalFileName.Length - ext.Length);
        if (!fileName.StartsWith(rest, StringComparison.OrdinalIgnoreCase)) return false;
        if (ext.Length > 0 && !fileName.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) return false;
        // The copy name must be longer than base plus extension, so F.txt never matches itself
        // through the case-insensitive prefix.
        if (fileName.Length <= rest.Length + ext.Length) return false;
        // For F.txt this reads the character after F: F (1).txt gives a space and F.1.txt gives a
        // dot, while Foo.txt gives o and is rejected.
        char sep = fileName[rest.Length];
        return sep == ' ' || sep == '.';
    }

    /// <summary>The full path of another copy whose content equals <c>candidate</c>'s; null when none is found.</summary>
    public static string? FindIdentical(string candidate, string originalFileName)
    {
        try
        {
            var me = new FileInfo(candidate);
            if (!me.Exists || (me.Attributes & NoLocalData) != 0) return null;
            string dir = me.DirectoryName!;
            long size = me.Length;
            string selfName = me.Name;

            // The original name is tried first, and other copy names follow in enumeration order.
            var names = new List<string> { Path.Combine(dir, originalFileName) };
            foreach (string f in Directory.EnumerateFiles(dir))
            {
                string n = Path.GetFileName(f);
                if (!string.Equals(n, selfName, StringComparison.OrdinalIgnoreCase)
                    && IsCopyNameOf(n, originalFileName))
                    names.Add(f);
            }

            byte[]? my = null;
            int done = 0;
            foreach (string name in names)
            {
                try
                {
                    // The candidate itself is skipped, which also covers an original name that
                    // resolves to it.
                    if (string.Equals(Path.GetFullPath(name), me.FullName, StringComparison.OrdinalIgnoreCase)) continue;
                    var other = new FileInfo(name);
                    if (!other.Exists || other.Length != size) continue;
                    if ((other.Attributes & NoLocalData) != 0) continue;
                    // Only files of the same size that are present on this computer count toward
                    // the limit, so at most 64 are hashed.
                    if (++done > MaxCompared) break;
                    // The candidate is hashed once, and only when a comparable file exists.
                    my ??= Hash(me.FullName);
                    if (CryptographicOperations.FixedTimeEquals(my, Hash(other.FullName)))
                        return other.FullName;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>
    /// Deletes <c>candidate</c> when an identical copy exists beside it and returns that copy's
    /// path; null when nothing was deleted.
    /// </summary>
    public static string? TryDrop(string candidate, string originalFileName, Action<string>? log = null)
    {
        string? keep = FindIdentical(candidate, originalFileName);
        if (keep == null) return null;
        try
        {
            // Read-only candidates are kept rather than deleted.
            if ((File.GetAttributes(candidate) & FileAttributes.ReadOnly) != 0) return null;
            File.Delete(candidate);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        log?.Invoke("[FloSync] identical copy dropped (nothing lost, same content as "
                    + Path.GetFileName(keep) + "): " + candidate);
        return keep;
    }

    // SHA-256 of the whole file, read sequentially while other programs may keep it open.
    private static byte[] Hash(string path)
    {
        // Sharing ReadWrite and Delete lets a file that another program holds open still be
        // hashed, with a 64 KiB buffer.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 << 10,
            FileOptions.SequentialScan);
        return SHA256.HashData(fs);
    }
}
