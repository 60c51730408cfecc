/*
 * Reads a bounded text sample from a supported document on a worker task with a timeout, and it
 * allows only one read at a time. PDF and .docx go to their readers, .xlsx yields its first sheet,
 * and other supported types are read as plain text. Marker strings returned by the readers for
 * failed or empty documents become null.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Syderio.Helpers;

namespace Syderio.Modules.AiAssistant.Services;

public static class DocumentTextReader
{
    /// <summary>
    /// 1 while a read is in progress and 0 otherwise.
    /// </summary>
    private static int _reading;

    public static string Read(string path)
        => Read(path, DocumentTextEvidencePolicy.ExtractionTimeoutMs);

    internal static string Read(string path, int timeoutMs)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        var full = path.Trim();

        if (!DocumentTextEvidencePolicy.IsSupportedDocument(full))
            return null;

        try
        {
            // A concurrent caller gets null at once instead of waiting for the running read.
            if (Interlocked.CompareExchange(ref _reading, 1, 0) != 0)
                return null;

            // The flag is cleared by the worker itself. After a timeout it stays set until that
            // worker finishes, and further calls return null until then.
            var task = Task.Run(() =>
            {
                try { return ReadCore(full); }
                finally { Volatile.Write(ref _reading, 0); }
            });
            // On timeout null is returned, but the worker keeps running in the background.
            return task.Wait(timeoutMs) ? task.Result : null;
        }
        catch (Exception ex)
        {
            Logger.Warn("[AiAllocate] could not read the open document for evidence: " + ex.Message);
            return null;
        }
    }

    private static string ReadCore(string full)
    {
        try
        {
            var info = new FileInfo(full);
            // Missing, empty and files over 20 MiB are skipped before any parsing.
            if (!info.Exists || info.Length <= 0 || info.Length > DocumentTextEvidencePolicy.MaxFileBytes)
                return null;

            var ext = Path.GetExtension(full).ToLowerInvariant();
            var text = ext switch
            {
                ".pdf" => PdfReader.ReadText(full, 12000),
                ".docx" => DocxReader.ReadText(full, 12000),
                ".xlsx" => ReadFirstSheet(full, 12000),
                _ => ReadPlainText(full, 12000),
            };

            if (string.IsNullOrWhiteSpace(text))
                return null;
            var probe = text.TrimStart();
            // These prefixes match the messages DocxReader returns for failures and empty
            // documents.
            if (probe.StartsWith("(couldn't read", StringComparison.OrdinalIgnoreCase)
                || probe.StartsWith("(PDF has", StringComparison.OrdinalIgnoreCase)
                || probe.StartsWith("(empty document)", StringComparison.OrdinalIgnoreCase))
                return null;
            return text;
        }
        catch
        {
            return null;
        }
    }

    private static string ReadPlainText(string file, int maxChars)
    {
        // ReadBlock reads up to maxChars characters, and the encoding is taken from a byte order
        // mark when there is one.
        using var reader = new StreamReader(file, detectEncodingFromByteOrderMarks: true);
        var chars = new char[maxChars];
        var read = reader.ReadBlock(chars, 0, maxChars);
        return read <= 0 ? "" : new string(chars, 0, read);
    }

    private static string ReadFirstSheet(string file, int maxChars)
    {
        var sb = new System.Text.StringBuilder();
        using var workbook = new ClosedXML.Excel.XLWorkbook(file);
        var sheet = workbook.Worksheets.FirstOrDefault();
        if (sheet == null)
            return "";

        // The sheet name comes first, so a sheet with no used range still returns its name.
        sb.Append(sheet.Name).Append('\n');
        var used = sheet.RangeUsed();
        if (used == null)
            return sb.ToString();

        foreach (var row in used.Rows())
        {
            // The limit is checked before each row, so the last appended row can push the text
            // past maxChars.
            if (sb.Length >= maxChars)
                break;
            var values = row.Cells().Select(c => c.GetString().Trim()).Where(v => v.Length > 0).ToList();
            if (values.Count > 0)
                sb.Append(string.Join(" ", values)).Append('\n');
        }
        return sb.ToString();
    }
}
