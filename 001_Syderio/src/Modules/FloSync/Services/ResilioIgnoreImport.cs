/*
 * Recovers a share's ignore list from before it was replaced with the catch-all list, and turns
 * its lines into patterns for this module's own filter. OriginalText returns the saved backup if
 * there is one. It returns null when a "none" marker shows there was no list. Otherwise it reads
 * the live list, unless that list carries the takeover marker. Convert splits the text into lines,
 * runs each through ConvertLine, drops case-insensitive duplicates and stops at MaxLines.
 */
using System.Text;

namespace Syderio.Modules.FloSync.Services;

public static class ResilioIgnoreImport
{
    /// <summary>
    /// Convert stops once this many distinct patterns are kept.
    /// </summary>
    public const int MaxLines = 500;

    /// <summary>
    /// A missing .sync folder, a missing list and any I/O failure all give null, so callers treat
    /// "unreadable" like "no original list".
    /// </summary>
    public static string? OriginalText(string shareFolder)
    {
        try
        {
            string syncDir = Path.Combine(shareFolder, ".sync");
            if (!Directory.Exists(syncDir))
                return null;
            string backup = Path.Combine(syncDir, "IgnoreList.flosync-backup");
            // The backup is checked first because, after a takeover, the live list holds only the
            // catch-all text.
            if (File.Exists(backup))
                return ReadShared(backup);
            if (File.Exists(Path.Combine(syncDir, "IgnoreList.flosync-none")))
                return null;
            string ignoreList = Path.Combine(syncDir, "IgnoreList");
            if (!File.Exists(ignoreList))
                return null;
            string? text = ReadShared(ignoreList);
            // A live list carrying the marker is the catch-all itself, so importing it would make
            // the filter ignore everything.
            return ResilioLetGo.IsOurs(text) ? null : text;
        }
        catch
        {
            return null;
        }
    }

    public static IReadOnlyList<string> LinesFor(string shareFolder) => Convert(OriginalText(shareFolder));

    public static IReadOnlyList<string> Convert(string? resilioText)
    {
        var keep = new List<string>();
        if (string.IsNullOrEmpty(resilioText) || ResilioLetGo.IsOurs(resilioText))
            return keep;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Splitting on '\n' leaves a trailing '\r' on CRLF lines, which ConvertLine's Trim
        // removes.
        foreach (string rawLine in resilioText!.TrimStart('\uFEFF').Split('\n'))
        {
            string? line = ConvertLine(rawLine);
            if (line != null && seen.Add(line))
                keep.Add(line);
            // Checked after adding, so at most exactly MaxLines patterns come back.
            if (keep.Count >= MaxLines)
                break;
        }
        return keep;
    }

    public static string? ConvertLine(string? raw)
    {
        if (raw == null)
            return null;
        string t = raw.Trim();
        if (t.Length == 0)
            return null;
        // A lone '#' or "# text" is a comment, but "#foo" is kept as a pattern.
        if (t[0] == '#' && (t.Length == 1 || char.IsWhiteSpace(t[1])))
            return null;
        if (t.StartsWith("#include", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("#escape", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("//", StringComparison.Ordinal))
            return null;
        // '|' is rejected because the loop below uses it as a prefix.
        if (t.Contains('|') || t.Any(char.IsControl))
            return null;
        if (string.Equals(t, "Icon", StringComparison.Ordinal))
            return null;

        t = t.Replace('\\', '/');
        // A single Replace pass turns "///" into "//", so it repeats until no double slash is
        // left.
        while (t.Contains("//", StringComparison.Ordinal))
            t = t.Replace("//", "/", StringComparison.Ordinal);
        bool anchored = t.StartsWith('/');
        string core = t.Trim('/');
        if (core.Length == 0)
            return null;
        // Lines made only of wildcards, dots and slashes, such as "*" or "./", are dropped.
        if (core.All(c => c is '*' or '.' or '/' or '?'))
            return null;
        if (core.Split('/').Any(p => p == ".."))
            return null;

        var sb = new StringBuilder();
        if (anchored)
            sb.Append('/');
        for (int i = 0; i < core.Length; i++)
        {
            char c = core[i];
            bool first = i == 0;
            // Brackets, braces, a leading '!' and a leading "(?" get a '|' in front, so "/!a[1]"
            // becomes "/|!a|[1|]".
            if (c is '[' or ']' or '{' or '}'
                || (first && c == '!') || (first && c == '(' && core.Length > 1 && core[1] == '?'))
                sb.Append('|');
            sb.Append(c);
        }
        return sb.ToString();
    }

    private static string? ReadShared(string file)
    {
        // Files over 256 KiB give null without being read.
        if (new FileInfo(file).Length > 256 * 1024)
            return null;
        // ReadWrite and Delete sharing let the file be read while another process has it open for
        // writing or deletion.
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var reader = new StreamReader(stream, Encoding.UTF8, true);
        return reader.ReadToEnd();
    }
}
