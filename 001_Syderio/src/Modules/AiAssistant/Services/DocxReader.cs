/*
 * Walks the top-level body elements in order, appending paragraph lines and tab-separated table
 * rows until maxChars is reached. The text is then cut at maxChars with a truncation note
 * appended. Errors and a missing body come back as parenthesized messages rather than exceptions,
 * which DocumentTextReader recognizes and discards.
 */
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Extracts plain text from .docx via OpenXml. Keeps paragraph text and
/// basic tables (cells joined with tabs), truncated to a maximum length.
/// </summary>
public static class DocxReader
{
    public static string ReadText(string path, int maxChars)
    {
        var sb = new StringBuilder();
        try
        {
            // FileShare.ReadWrite lets the file open while another process has it open for reading
            // or writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // The document is opened read-only.
            using var doc = WordprocessingDocument.Open(stream, false);
            var body = doc.MainDocumentPart?.Document?.Body;
            if (body == null) return "(empty document)";

            foreach (var element in body.Elements())
            {
                // The length is checked only between elements, so the text can overshoot before
                // the final cut.
                if (sb.Length >= maxChars) break;
                if (element is Paragraph para)
                {
                    var paraText = ExtractParagraphText(para);
                    if (!string.IsNullOrWhiteSpace(paraText))
                        sb.AppendLine(paraText);
                    else
                        sb.AppendLine();
                }
                else if (element is Table table)
                {
                    foreach (var row in table.Elements<TableRow>())
                    {
                        if (sb.Length >= maxChars) break;
                        var cells = row.Elements<TableCell>()
                            .Select(c => ExtractCellText(c).Replace("\n", " ").Trim())
                            .ToArray();
                        sb.AppendLine(string.Join("\t", cells));
                    }
                    sb.AppendLine();
                }
            }
        }
        catch (Exception ex) { return $"(couldn't read .docx: {ex.Message})"; }

        var t = sb.ToString();
        // The KB figure uses integer division, so a 12000 limit reports 11 KB.
        if (t.Length > maxChars) t = t[..maxChars] + $"\n\n*[file truncated — only the first {maxChars/1024} KB shown]*";
        return t;
    }

    private static string ExtractParagraphText(Paragraph para)
    {
        var sb = new StringBuilder();
        // Descendants also finds runs nested inside other elements of the paragraph, not only its
        // direct children.
        foreach (var run in para.Descendants<Run>())
        {
            // Within each run, all text is appended first, then the tabs, then the breaks, so
            // their original interleaving is not kept.
            foreach (var t in run.Elements<Text>()) sb.Append(t.Text);
            foreach (var _ in run.Elements<TabChar>()) sb.Append('\t');
            foreach (var _ in run.Elements<Break>()) sb.AppendLine();
        }
        return sb.ToString();
    }

    private static string ExtractCellText(TableCell cell)
    {
        var sb = new StringBuilder();
        foreach (var para in cell.Elements<Paragraph>())
        {
            sb.Append(ExtractParagraphText(para));
            // Paragraphs in one cell are joined by single spaces, and the trailing space is
            // trimmed below.
            sb.Append(' ');
        }
        return sb.ToString().Trim();
    }
}
