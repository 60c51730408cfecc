using System;
using System.IO;
using System.Text;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Shared end-to-end "file something into a project's folders" flow, so
/// Flo chat and the Outlook filing flow produce the same result.
///
/// What this does, given already-transcribed text and a (project, purpose):
///   1. Resolves the project's working folder and the suggested destination
///      folder for this purpose (FolderTemplateService.ResolvePathForWrite).
///   2. Shows a folder picker pre-navigated to that suggestion, so the user
///      gets the final say, and validates the chosen folder against the
///      project root before anything is written.
///   3. Copies the source file to "YYYY-MM-DD description.ext" in the
///      chosen folder and, if a transcript was supplied, writes a sibling
///      .txt with the same basename alongside it.
///   4. Deletes the source file only when the caller asks for it.
/// </summary>
public sealed class FileFilingService
{
    private readonly Syderio.Services.FolderTemplateService _folderTemplates;

    public FileFilingService(Syderio.Services.FolderTemplateService folderTemplates)
    {
        _folderTemplates = folderTemplates;
    }

    /// <summary>Validated project/root/suggestion set for one chat/file-intake attempt.
    /// A missing company project id or folder is a hard failure; Flo chat must never file
    /// into a folder guessed only from its displayed name.</summary>
    internal sealed record FilingDestinationResolution(
        bool    Success,
        string? ProjectRoot,
        string? SuggestedFolder,
        string? Error);

    /// <summary>Resolve and validate the exact project folder/default folder for this attempt.</summary>
    internal FilingDestinationResolution ResolveDestination(
        string? projectName, Guid projectId, string? purpose)
    {
        // Without a real project id nothing is resolved by display name alone.
        if (projectId == Guid.Empty)
            return new(false, null, null,
                "The project could not be matched to its company project record. Nothing was filed.");

        var projectRoot = _folderTemplates.ResolveProjectRootStrict(projectName, projectId);
        // The root must exist on this machine; every later check is relative to it.
        if (string.IsNullOrWhiteSpace(projectRoot) || !Directory.Exists(projectRoot))
            return new(false, null, null,
                "The project's working folder is not available on this PC. Nothing was filed.");

        var suggested = _folderTemplates.ResolvePathForWrite(projectName, purpose, projectId);
        // A suggestion that is missing, absent on disk or fails validation falls back to the
        // project root, so the picker always opens somewhere inside the project.
        if (string.IsNullOrWhiteSpace(suggested) || !Directory.Exists(suggested)
            || !TryValidatePickerDestination(projectRoot, suggested, out suggested))
            suggested = projectRoot;

        return new(true, projectRoot, suggested, null);
    }

    /// <summary>Validate the final picker selection before any file/transcript copy:
    /// it must resolve inside the project root and must not be a sensitive path.</summary>
    internal static bool TryValidatePickerDestination(string projectRoot, string selectedFolder,
        out string safeFolder)
    {
        safeFolder = "";
        if (string.IsNullOrWhiteSpace(projectRoot) || string.IsNullOrWhiteSpace(selectedFolder))
            return false;

        string relative;
        // GetRelativePath throws on malformed paths; that counts as outside the project.
        try { relative = Path.GetRelativePath(projectRoot, selectedFolder); }
        catch { return false; }

        // The selected folder is re-resolved through the registry against the root, so a relative
        // path climbing out with ".." or pointing elsewhere is rejected rather than trusted as
        // given.
        if (!FloToolRegistry.TryResolveProjectPath(projectRoot, relative, allowProjectRoot: true,
                out safeFolder, out _))
            return false;

        return !FloToolRegistry.IsSensitivePath(safeFolder);
    }

    /// <summary>File an already-transcribed document. Returns the final
    /// destination path, or an error — never throws to the caller.</summary>
    public FilingResult File(
        string  sourcePath,
        string? projectName,
        Guid    projectId,
        string? purpose,
        string? description,
        DateTime? date,
        string? transcript,
        bool    letUserPickFolder,
        System.Windows.Window? ownerWindow,
        bool    deleteSource)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(sourcePath) || !System.IO.File.Exists(sourcePath))
                return new() { Success = false, Error = "Source file not found: " + sourcePath };
            if (string.IsNullOrWhiteSpace(projectName))
                return new() { Success = false, Error = "project_name is required." };
            if (string.IsNullOrWhiteSpace(purpose))
                return new() { Success = false, Error = "purpose is required." };

            // Chat/file-intake calls must always have this explicit staff
            // confirmation. The same picker result is validated again below as a
            // final security boundary even if a future call site passes true.
            if (!letUserPickFolder)
                return new() { Success = false, Error = "A folder must be confirmed before filing." };

            // Resolution happens before the dialog so a missing project or root fails without ever
            // showing the picker.
            var resolution = ResolveDestination(projectName, projectId, purpose);
            if (!resolution.Success)
                return new() { Success = false, Error = resolution.Error };
            var projectRoot = resolution.ProjectRoot!;
            var suggested = resolution.SuggestedFolder!;

            // The picker is only a suggestion. Its resolved result must pass
            // the same root/sensitive validation before any document is copied.
            var dlg = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Choose where to file " + Path.GetFileName(sourcePath),
                InitialDirectory = suggested,
                Multiselect = false,
            };
            var picked = dlg.ShowDialog(ownerWindow);
            // Both cancel and a closed dialog (false or null) are reported as a user cancel,
            // leaving the source untouched.
            if (picked != true)
            {
                return new() { Success = false, UserCancelled = true,
                              Error = "Nothing was filed; the attachment is still pending." };
            }
            var destFolder = dlg.FolderName;
            if (string.IsNullOrWhiteSpace(destFolder) || !Directory.Exists(destFolder))
                return new() { Success = false,
                              Error = "The selected folder is not available. Nothing was filed." };
            // The picked folder is replaced by its validated form, so every later write uses the
            // resolved path.
            if (!TryValidatePickerDestination(projectRoot, destFolder, out destFolder))
                return new() { Success = false,
                              Error = "Choose a normal folder inside this project's working folder. " +
                                      "Sensitive/Personnel and linked locations are not available through Flo chat." };

            // An explicit date from the caller wins; otherwise the source
            // file's own timestamp (or now) is used.
            var when = date ?? PickReasonableDate(sourcePath);

            var ext = Path.GetExtension(sourcePath);
            // A file with no extension gets a dated name with no extension.
            if (string.IsNullOrEmpty(ext)) ext = "";

            var slug = SanitiseDescription(description);
            if (string.IsNullOrWhiteSpace(slug))
                slug = Path.GetFileNameWithoutExtension(sourcePath);   // last-resort fallback
            // With date 2024-03-05 and description "Site visit notes", the name becomes
            // "2024-03-05 Site visit notes" plus the source extension.
            var datedName = $"{when:yyyy-MM-dd} {slug}".Trim();
            var safeName  = datedName + ext;
            var destPath  = Path.Combine(destFolder, safeName);
            // Uniqueness is settled before the copy and the copy refuses to overwrite, so an
            // existing file is never replaced.
            destPath = MakeUnique(destPath);

            try
            {
                System.IO.File.Copy(sourcePath, destPath, overwrite: false);
            }
            catch (Exception ex) when (ex is DirectoryNotFoundException or FileNotFoundException
                                       or IOException or UnauthorizedAccessException)
            {
                // The folder deleted/renamed between validation and copy.
                // Do not retry into an implicit fallback in the same operation.
                Syderio.Helpers.Logger.Warn($"[FileFiling] {projectName}/{purpose} copy failed ({destPath}): {ex.Message}");
                // A failed copy fails the whole filing; no other folder is tried.
                return new() { Success = false,
                               Error = "The file could not be written to the selected folder. Nothing was filed." };
            }

            // Sibling .txt carrying the verbatim transcription, using the
            // same basename as the filed copy so they sort together.
            string? transcriptPath = null;
            if (!string.IsNullOrWhiteSpace(transcript))
            {
                try
                {
                    // The transcript shares the copy's final basename, including any " (2)"
                    // suffix, so "report (2).pdf" pairs with "report (2).txt".
                    transcriptPath = Path.ChangeExtension(destPath, ".txt");
                    transcriptPath = MakeUnique(transcriptPath);
                    System.IO.File.WriteAllText(transcriptPath, transcript, Encoding.UTF8);
                }
                catch (Exception ex) when (ex is DirectoryNotFoundException or IOException or UnauthorizedAccessException)
                {
                    // The transcript is part of a validated filing operation. If
                    // it cannot be written, remove the partial destination copy
                    // and leave the original attachment pending instead of
                    // reporting a misleading partial success.
                    try { System.IO.File.Delete(destPath); }
                    catch (Exception cleanupEx) { Syderio.Helpers.Logger.Warn($"[FileFiling] rollback failed for '{destPath}': {cleanupEx.Message}"); }
                    Syderio.Helpers.Logger.Warn($"[FileFiling] transcript write failed ({destPath}): {ex.Message}");
                    // Any transcript failure undoes the copied document first, so success always
                    // means both files were written.
                    return new() { Success = false,
                                   Error = "The transcript could not be written, so the filing was cancelled. The original attachment is still pending." };
                }
            }

            // Deleting the source comes only after both writes succeed, so a failed filing never
            // loses the original.
            if (deleteSource)
            {
                // Removing the source is best-effort; a failure is only logged.
                try { System.IO.File.Delete(sourcePath); }
                catch (Exception ex) { Syderio.Helpers.Logger.Warn(
                    $"[FileFiling] temp source cleanup failed for '{sourcePath}': {ex.Message}"); }
            }

            Syderio.Helpers.Logger.Info(
                $"[FileFiling] {projectName}/{purpose}: '{Path.GetFileName(sourcePath)}' → '{destPath}'" +
                (transcriptPath != null ? " (+ transcript)" : ""));

            return new()
            {
                Success         = true,
                FinalPath       = destPath,
                TranscriptPath  = transcriptPath,
                DestinationFolder = destFolder,
            };
        }
        catch (Exception ex)
        {
            // The outer catch keeps the no-throw contract for anything not handled above; the raw
            // message becomes the error.
            Syderio.Helpers.Logger.Warn($"[FileFiling] failed: {ex.Message}");
            return new() { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Best-effort "when did this work actually happen" when the caller
    /// gave no date: the source file's last-write time if it lies within
    /// the last year and not more than a day ahead. Falls back to "now".
    /// </summary>
    private static DateTime PickReasonableDate(string sourcePath)
    {
        try
        {
            var fi = new FileInfo(sourcePath);
            // LastWriteTime is local time, compared here against local now.
            var lw = fi.LastWriteTime;
            // Guard against a nonsense zero/epoch stamp or a "modified in
            // the future" value — in either case just use now.
            if (lw > DateTime.Now.AddYears(-1) && lw <= DateTime.Now.AddDays(1))
                return lw;
        }
        catch { /* fall through to now */ }
        // Reached when the stamp is older than a year, more than a day ahead, or unreadable.
        return DateTime.Now;
    }

    /// <summary>
    /// Collapse a caller-supplied description into a single filename-
    /// safe slug: strips path/filesystem-reserved characters and then
    /// any repeated whitespace those removals leave behind. Capped at
    /// a sane length so a long caller sentence doesn't produce an
    /// unwieldy name.
    /// </summary>
    private static string SanitiseDescription(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";

        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(raw.Length);
        foreach (var ch in raw)
        {
            // The platform's invalid-name set varies by OS, hence the explicit separator check
            // below.
            if (Array.IndexOf(invalid, ch) >= 0) continue;
            if (ch == '\\' || ch == '/') continue; // hard guard — never allow a path separator
            sb.Append(ch);
        }
        var s = sb.ToString().Trim();
        while (s.Contains("  ")) s = s.Replace("  ", " ");
        // Truncation comes after trimming and collapsing, then trims again so the name never ends
        // in a space.
        if (s.Length > 80) s = s[..80].TrimEnd();
        return s;
    }

    /// <summary>Collision handling: if the name is already taken, append " (2)", " (3)" ... .</summary>
    private static string MakeUnique(string path)
    {
        if (!System.IO.File.Exists(path)) return path;
        var dir  = Path.GetDirectoryName(path) ?? "";
        var name = Path.GetFileNameWithoutExtension(path);
        var ext  = Path.GetExtension(path);
        // Tries " (2)" up to " (999)"; "plan.pdf" taken becomes "plan (2).pdf".
        for (int i = 2; i < 1000; i++)
        {
            var candidate = Path.Combine(dir, $"{name} ({i}){ext}");
            if (!System.IO.File.Exists(candidate)) return candidate;
        }
        // Pathological — give up and timestamp it.
        return Path.Combine(dir, $"{name} ({DateTime.UtcNow:HHmmss}){ext}");
    }

    public sealed class FilingResult
    {
        public bool    Success            { get; init; }
        public string? FinalPath          { get; init; }
        public string? TranscriptPath     { get; init; }
        public string? Error              { get; init; }
        public string? DestinationFolder  { get; init; }
        /// <summary>True when the picker was closed without filing — the
        /// source file is untouched and still pending, not an error.</summary>
        public bool    UserCancelled      { get; init; }
    }
}
