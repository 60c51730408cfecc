using UglyToad.PdfPig;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Extracts text from a PDF file for the AI assistant.
///
/// Only page text is pulled out — no rendering, no OCR. Scanned/image-only PDFs
/// just return the user a friendly "this PDF has no text" message.
/// </summary>
public static class PdfReader
{
    /// <summary>
    /// Returns the PDF's per-page text, up to roughly <paramref name="maxChars"/>
    /// characters, or a friendly message if it's unreadable / empty.
    /// </summary>
    public static string ReadText(string path, int maxChars)
    {
        var sb = new System.Text.StringBuilder();
        int page = 0;
        try
        {
            using var doc = PdfDocument.Open(path);
            foreach (var p in doc.GetPages())
            {
                page++;
                // The limit is checked before each page, so the page that crosses it is added
                // whole and the result can run past maxChars until it is cut below.
                if (sb.Length >= maxChars) break;
                var t = p.Text ?? "";
                // Pages with no text are skipped but still counted, so page headers keep the real
                // page numbers.
                if (string.IsNullOrWhiteSpace(t)) continue;
                sb.AppendLine($"--- Page {page} ---");
                sb.AppendLine(t);
                sb.AppendLine();
            }
        }
        catch (Exception ex)
        {
            // Open and read errors are returned as text instead of thrown, so the caller always
            // gets a string.
            return "(couldn't read .pdf: " + ex.Message + ")";
        }

        // An empty builder means no page had text, including a PDF with zero pages, where the
        // message reports 0 page(s).
        if (sb.Length == 0)
            return $"(PDF has {page} page(s) but no readable text — it's probably a scanned / image-only PDF. " +
                   "Open it manually to view.)";
        var text = sb.ToString();
        if (text.Length > maxChars)
            text = text.Substring(0, maxChars) +
                   "\n\n*[file truncated — only the first " + (maxChars / 1024) + " KB shown]*";
        return text;
    }
}
