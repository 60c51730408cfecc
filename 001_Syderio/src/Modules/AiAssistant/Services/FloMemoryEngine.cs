using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Syderio.Helpers;

namespace Syderio.Modules.AiAssistant.Services;

// FloMemory — the mechanical indexing ENGINE (no AI in here at all).
//   path rules decide what a file IS · email headers are parsed as DATA (never
//   interpreted) · the index files are RENDERED deterministically from that data.
public static class FloMemoryEngine
{
    public enum FileKind { Email, Meeting, Report, Other }

    public sealed record ClassifiedFile(
        string AbsolutePath, string RelativePath, FileKind Kind, DateTime ModifiedUtc, long SizeBytes);

    // Folder language the user's projects actually use. A matching folder NAME is
    // what makes a .txt a correspondence record and a .docx a meeting/report —
    // extension alone proves nothing (meeting-minutes .docx sit NEXT-TO their
    // email .txts and must NEVER be swallowed as email).
    private static readonly string[] EmailFolderHints = { "email", "correspondence", "mail" };
    private static readonly string[] MeetingFolderHints = { "meeting", "minutes" };
    private static readonly string[] ReportFolderHints = { "report", "design", "investigation", "documents", "certificate", "invoice" };
    private static readonly HashSet<string> EmailExt = new(StringComparer.OrdinalIgnoreCase) { ".txt", ".eml" };
    private static readonly HashSet<string> DocExt = new(StringComparer.OrdinalIgnoreCase) { ".docx", ".pdf", ".txt" };

    public static List<ClassifiedFile> Classify(IEnumerable<(string Abs, string Rel, DateTime Mtime, long Size)> files)
    {
        var list = new List<ClassifiedFile>();
        foreach (var f in files)
        {
            var seg = f.Rel.Replace('\\', '/').ToLowerInvariant();
            var ext = Path.GetExtension(f.Rel);
            FileKind kind;
            // Order matters: email is tested first, so a .txt under a folder such as
            // "meeting-emails" becomes Email, not Meeting. Hints match any substring of the whole
            // relative path, so "mail" also hits "email" and any file name containing it.
            if (EmailExt.Contains(ext) && PathHasAny(seg, EmailFolderHints)) kind = FileKind.Email;
            else if (DocExt.Contains(ext) && PathHasAny(seg, MeetingFolderHints)) kind = FileKind.Meeting;
            else if (DocExt.Contains(ext) && PathHasAny(seg, ReportFolderHints)) kind = FileKind.Report;
            else kind = FileKind.Other;
            list.Add(new ClassifiedFile(f.Abs, f.Rel, kind, f.Mtime, f.Size));
        }
        return list;
    }

    private static bool PathHasAny(string lowerPath, string[] hints)
    {
        foreach (var h in hints) if (lowerPath.Contains(h)) return true;
        return false;
    }

    public sealed class EmailRow
    {
        public string File = "", Date = "", From = "", To = "", Cc = "", Subject = "",
                      Direction = "", Importance = "", Snippet = "";
        public DateTime ModifiedUtc;
    }

    // Parse the header block: either a delimited block
    //   "====\nSubject: ...\nFrom: ...\n====" followed by the body,
    // or leading "Name: value" header lines followed by the body.
    // Never interprets content — only reads the declared fields.
    public static EmailRow? ParseEmail(string absolutePath, string relativePath, DateTime mtimeUtc, IReadOnlyList<string> ownDomains)
    {
        string text;
        try { text = File.ReadAllText(absolutePath); }
        catch (Exception ex) { Logger.Warn("[FloMemory] email read failed " + relativePath + ": " + ex.Message); return null; }
        if (string.IsNullOrWhiteSpace(text)) return null;

        // ====...====\n<header lines>\n====...====\n<body>
        string header, body;
        var m = Regex.Match(text, @"^[=\-]{4,}\s*\n(.*?)\n[=\-]{4,}\s*\n", RegexOptions.Singleline);
        if (m.Success) { header = m.Groups[1].Value; body = text.Substring(m.Index + m.Length); }
        else
        {
            // No delimited header block: scan leading header-like lines, body = rest.
            var lines = text.Replace("\r\n", "\n").Split('\n');
            int i = 0; var hb = new StringBuilder();
            // Header lines run only while each looks like "Name: value" with a name of at most 21
            // characters; the first line that doesn't match ends the header and starts the body. A
            // file with no such line gets an empty header and every field empty.
            for (; i < lines.Length && Regex.IsMatch(lines[i], @"^[A-Za-z][\w\- ]{0,20}:\s"); i++) hb.AppendLine(lines[i]);
            header = hb.ToString();
            body = string.Join("\n", lines.Skip(i)).TrimStart();
        }

        string H(string name)
        {
            // The field name is inserted into the pattern unescaped, so only plain word names
            // belong here. Multiline anchors each name to the start of a header line, and the
            // first match wins.
            var mm = Regex.Match(header, @"^" + name + @":\s*(.+)$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            return mm.Success ? mm.Groups[1].Value.Trim() : "";
        }

        var row = new EmailRow
        {
            File = relativePath,
            From = H("From"),
            To = H("To"),
            Cc = H("CC") is { Length: > 0 } cc ? cc : H("Cc"),
            Date = H("Date") is { Length: > 0 } d ? d : H("Sent"),
            Subject = H("Subject"),
            ModifiedUtc = mtimeUtc,
        };

        // Direction vs the project's own domains — MECHANICAL fact, not AI opinion.
        bool fromOurs = ownDomains.Any(dom => row.From.Contains(dom, StringComparison.OrdinalIgnoreCase));
        // Direction only checks whether a domain occurs anywhere in the text, so a domain that is
        // part of a longer one also matches. With no own domains, every mail reads as Inbound.
        bool toOurs = ownDomains.Any(dom => (row.To + " " + row.Cc).Contains(dom, StringComparison.OrdinalIgnoreCase));
        // When our domain is the sender and no recipient shares it, the mail is Outbound. When the
        // sender is not ours, it is Inbound whatever the recipients are.
        row.Direction = fromOurs && toOurs ? "Internal" : fromOurs ? "Outbound" : "Inbound";

        // Importance from keywords in the subject and the start of the body;
        // it also sets how long the snippet may be.
        var kwText = (row.Subject ?? "") + " " + (body.Length > 600 ? body[..600] : body);
        int snippetMax;
        // HIGH is tested first, so text with both kinds of keyword rates HIGH. The keywords are
        // bare substrings, so "approv" matches "approved" and "disapproval" alike.
        if (HighKw.IsMatch(kwText)) { row.Importance = "HIGH"; snippetMax = 320; }
        else if (MedKw.IsMatch(kwText)) { row.Importance = "MEDIUM"; snippetMax = 200; }
        else { row.Importance = "LOW"; snippetMax = 110; }

        row.Snippet = Collapse(body, snippetMax);
        if (string.IsNullOrWhiteSpace(row.Date))
        {
            // fall back to a date embedded in the filename (e.g. OrderResponse_2018-06-11.0001.0001.txt)
            var dm = Regex.Match(Path.GetFileName(relativePath), @"(\d{4})[-_]?(\d{2})[-_]?(\d{2})");
            // Only a filename date is normalised to yyyy-MM-dd. Header dates are kept as written,
            // so the ordinal sort later sorts them as text.
            if (dm.Success) row.Date = $"{dm.Groups[1].Value}-{dm.Groups[2].Value}-{dm.Groups[3].Value}";
        }
        return row;
    }

    private static readonly Regex HighKw = new(@"payment|invoice|claim|notice|instruction|dispute|approv|reject|variation|deadline|penalty|terminat|demand|outstanding|overdue|certificate", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex MedKw = new(@"design|meeting|progress|request|review|report|submission|tender|programme|schedule|survey|geotech|environmental|wayleave", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static string Collapse(string s, int max)
    {
        if (string.IsNullOrEmpty(s)) return "";
        s = Regex.Replace(s, @"\s+", " ").Trim();
        // The snippet is cut after whitespace has been collapsed. For example, a 500-character
        // body with max 110 gives 110 characters plus the ellipsis.
        return s.Length > max ? s[..max] + "…" : s;
    }

    // Deterministic render of the EMAILINDEX entry block.
    public static string RenderEmailIndexEntries(IEnumerable<EmailRow> rows, int startId)
    {
        var sb = new StringBuilder();
        int id = startId;
        // The sort is ordinal on the raw Date string, so "2018-06-11" and "11 Jun 2018" do not
        // order by time. Rows with an empty date come first. IDs follow this sorted order, so the
        // same row set with the same startId always renders the same IDs.
        foreach (var r in rows.OrderBy(x => x.Date, StringComparer.Ordinal))
        {
            sb.AppendLine("---");
            // D4 pads to four digits, e.g. 7 becomes "0007". From 10000 on, the ID simply grows
            // wider.
            sb.AppendLine($"ID: {id:D4}");
            sb.AppendLine($"Date: {r.Date}");
            sb.AppendLine($"Dir: {r.Direction} | Importance: {r.Importance}");
            sb.AppendLine($"From: {r.From}");
            sb.AppendLine($"To: {r.To}");
            if (!string.IsNullOrWhiteSpace(r.Cc)) sb.AppendLine($"CC: {r.Cc}");
            sb.AppendLine($"Subject: {r.Subject}");
            sb.AppendLine($"File: {r.File}");
            sb.AppendLine($"Snippet: {r.Snippet}");
            sb.AppendLine();
            id++;
        }
        return sb.ToString().TrimEnd();
    }

    // Cheap first-slice read of report/meeting docs.
    public static string ReadDocText(string absolutePath, int maxChars = 8000)
    {
        try
        {
            var ext = (Path.GetExtension(absolutePath) ?? "").ToLowerInvariant();
            if (ext == ".docx") return DocxReader.ReadText(absolutePath, maxChars);
            if (ext == ".pdf") return PdfReader.ReadText(absolutePath, maxChars);
            if (ext == ".txt") return Cap(File.ReadAllText(absolutePath), maxChars);
        }
        catch (Exception ex) { Logger.Warn("[FloMemory] doc read failed " + Path.GetFileName(absolutePath) + ": " + ex.Message); }
        // An unknown extension or a failed read both give an empty string, so callers cannot tell
        // the two apart.
        return "";
    }

    private static string Cap(string s, int max)
    {
        // The marker is added after the cap, so the returned text can be longer than max.
        return s.Length > max ? s[..max] + "\n…(truncated)" : s;
    }
}
