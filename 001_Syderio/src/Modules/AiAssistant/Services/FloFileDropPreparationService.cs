/*
 * Stages a file dropped into the chat: it copies the file to a per-attachment temp file, registers
 * that copy in the caller's pending-attachment dictionary, and builds a text block describing it
 * for the assistant. The block's attachment_id line is what FloFileConfirmationService later reads
 * back. VisibleMessage cuts a stored message back to the text before the internal-context marker.
 */
using System.Text;

namespace Syderio.Modules.AiAssistant.Services;

public static class FloFileDropPreparationService
{
    public const string InternalContextMarker = "[FLO INTERNAL FILE CONTEXT]";

    public sealed record PreparedFile(string AttachmentId, string Context);

    /// <summary>
    /// Runs synchronously and returns a completed task. A missing source throws, and copy errors
    /// are not caught, while preview failures are only logged.
    /// </summary>
    public static Task<PreparedFile> PrepareAsync(
        string sourcePath, IDictionary<string, AttachmentInfo> pendingAttachments)
    {
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("Dropped file was not found.", sourcePath);

        // Twelve hex characters taken from a GUID; the id also names the temp file, so overwrite
        // only matters when two ids collide.
        var attachmentId = Guid.NewGuid().ToString("N")[..12];
        var directory = Path.Combine(Path.GetTempPath(), "flo-attachments");
        Directory.CreateDirectory(directory);
        var extension = Path.GetExtension(sourcePath);
        var tempPath = Path.Combine(directory, attachmentId + extension);
        File.Copy(sourcePath, tempPath, overwrite: true);

        var originalName = Path.GetFileName(sourcePath);
        var extensionLower = extension.ToLowerInvariant();
        string? preview = null;
        try
        {
            if (extensionLower == ".docx")
                preview = DocxReader.ReadText(tempPath, maxChars: 3000);
            else if (extensionLower == ".pdf")
                preview = PdfReader.ReadText(tempPath, maxChars: 3000);
            else if (extensionLower is ".md" or ".txt" or ".log" or ".csv")
            {
                preview = File.ReadAllText(tempPath);
                // Example: a 5000-character text file keeps its first 3000 characters plus a
                // truncation note.
                if (preview.Length > 3000)
                    preview = preview[..3000] + "\n...(truncated)";
            }
        }
        catch (Exception ex)
        {
            Syderio.Helpers.Logger.Warn(
                $"[Flo file drop] Preview failed for {originalName}: {ex.Message}");
        }

        pendingAttachments[attachmentId] = new AttachmentInfo
        {
            SourcePath = tempPath,
            OriginalFilename = originalName,
            IsTempFile = true
        };

        var context = new StringBuilder()
            .AppendLine($"attachment_id: {attachmentId}")
            .AppendLine($"filename: {originalName}")
            .AppendLine($"type: {extensionLower.TrimStart('.')}")
            .AppendLine($"size_bytes: {new FileInfo(tempPath).Length}");
        if (!string.IsNullOrWhiteSpace(preview))
        {
            context.AppendLine("content_preview:");
            context.AppendLine(preview);
        }
        return Task.FromResult(new PreparedFile(attachmentId, context.ToString().TrimEnd()));
    }

    public static string VisibleMessage(string storedMessage)
    {
        var text = storedMessage ?? "";
        // The marker is only found after a blank line; e.g. "File this\n\n[FLO INTERNAL FILE
        // CONTEXT]\n..." becomes "File this", and a message without the marker is returned whole.
        var marker = text.IndexOf("\n\n" + InternalContextMarker, StringComparison.Ordinal);
        return marker < 0 ? text : text[..marker].TrimEnd();
    }
}
