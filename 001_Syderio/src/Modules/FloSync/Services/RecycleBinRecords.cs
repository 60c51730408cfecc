using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Text;

namespace Syderio.Modules.FloSync.Services;

// The original names of files sitting in the current user's Recycle Bin. For
// each deleted file the bin keeps an $I record holding the old path; the $R
// half holds the contents and is Windows' to manage.
public static class RecycleBinRecords
{
    // Filenames recorded on one drive's Recycle Bin, in whatever form the OS
    // keeps them. Empty when there is nothing to read.
    public static IReadOnlyList<string> Read(string driveRoot)
    {
        var names = new List<string>();
        try
        {
            string sid = WindowsIdentity.GetCurrent().User?.Value ?? "";
            // Without a user SID there is no per-user bin folder to look in.
            if (sid.Length == 0) return names;
            string dir = Path.Combine(driveRoot, "$Recycle.Bin", sid);
            if (!Directory.Exists(dir)) return names;
            foreach (string meta in Directory.EnumerateFiles(dir, "$I*"))
            {
                try
                {
                    string? name = Parse(File.ReadAllBytes(meta));
                    if (name != null) names.Add(name);
                }
                catch { }
            }
        }
        catch { }
        return names;
    }

    // Version 1 is a fixed 544-byte record: eight bytes of version, eight of
    // size, eight of deletion time, then the old path as UTF-16 in a field of
    // MAX_PATH characters. Version 2 has those twenty-four bytes, a length in
    // characters, then the path.
    public static string? Parse(byte[] b)
    {
        // Twenty-eight bytes covers the header plus the version 2 length, so every read below
        // stays in bounds.
        if (b.Length < 28) return null;
        long version = BitConverter.ToInt64(b, 0);

        if (version == 2)
        {
            int chars = BitConverter.ToInt32(b, 24);
            // A length of zero or below, or one running past the end of the buffer, is rejected;
            // e.g. 30 characters need 28 + 60 = 88 bytes.
            if (chars <= 0 || 28 + chars * 2 > b.Length) return null;
            return Encoding.Unicode.GetString(b, 28, chars * 2).TrimEnd('\0');
        }

        if (version == 1 && b.Length >= 544)
        {
            // 520 bytes is MAX_PATH (260) UTF-16 characters; trailing NULs padding the fixed field
            // are trimmed.
            return Encoding.Unicode.GetString(b, 24, 520).TrimEnd('\0');
        }
        return null;
    }
}
