using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Syderio.Helpers;
using Syderio.Modules.TimeTracker.ProjectSetup.Models;
using Syderio.Services;

namespace Syderio.Modules.TimeTracker.ProjectSetup.Services
{
    /// <summary>
    /// Creates all project infrastructure: OneDrive folder, Outlook subfolders,
    /// and Syderio registration.
    /// </summary>
    public class ProjectCreator : IDisposable
    {
        private readonly TimesheetSync _sync;
        private readonly string _timesheetsFolder;
        private readonly string _projectsDocFolder;
        private dynamic? _outlookApp;

        private static readonly Guid OutlookClsid = new("0006F03A-0000-0000-C000-000000000046");
        private const int olFolderInbox = 6;

        private const string PlaceholderExtension = ".rsls";
        private static readonly string[] SkipDirectoryNames = { "_gsdata_", ".sync" };

        [DllImport("oleaut32.dll", PreserveSig = false)]
        private static extern void GetActiveObject(
            [MarshalAs(UnmanagedType.LPStruct)] Guid clsid,
            nint reserved,
            [MarshalAs(UnmanagedType.IUnknown)] out object obj);

        public ProjectCreator(TimesheetSync sync, string timesheetsFolder)
        {
            _sync = sync;
            _timesheetsFolder = timesheetsFolder;
            // Projects folder on the shared Q: drive.
            _projectsDocFolder = @"Q:\Projects";
        }

        public string ProjectsDocFolder => _projectsDocFolder;

        // ---- OneDrive -------------------------------------------------

        /// <returns>OneDrive folder path created</returns>
        public string CreateOneDriveFolder(NewProjectInfo project, string? parentRootOverride = null)
            => CreateOneDriveFolder(project, FindCompanyTemplatePath(), parentRootOverride);

        /// <param name="templatePath">
        /// The filing template to clone — a company template folder
        /// (<c>Q:\General\01 Templates\zz …</c>), or the legacy project template. Every
        /// <c>.rsls</c> FloDrive placeholder inside it is skipped (the real file isn't on
        /// this PC) and recorded in
        /// <see cref="NewProjectInfo.TemplateFilesNotCopied"/>. Subfolders named
        /// <c>_gsdata_</c> / <c>.sync</c> are FloDrive bookkeeping and aren't copied.
        /// When empty, the first company template is used.
        /// </param>
        /// <param name="parentRootOverride">
        /// Root to create the project under instead of the configured <c>Q:\Projects</c>.
        /// </param>
        public string CreateOneDriveFolder(NewProjectInfo project, string? templatePath,
            string? parentRootOverride)
        {
            // A blank path, including one that is only whitespace, means "use the first company
            // template". In that case the call throws if none is found.
            if (string.IsNullOrWhiteSpace(templatePath))
                templatePath = FindCompanyTemplatePath();

            if (!Directory.Exists(templatePath))
                throw new InvalidOperationException(
                    $"Template folder not found: {templatePath}\n" +
                    $"Please ensure the filing template exists under Q:\\General\\01 Templates.");

            // A whitespace-only override is ignored in favour of the default projects folder.
            var parentRoot = string.IsNullOrWhiteSpace(parentRootOverride)
                ? _projectsDocFolder
                : parentRootOverride!;
            // This creates the parent root if it is missing. It does nothing if the root already
            // exists.
            Directory.CreateDirectory(parentRoot);

            // The project folder must not exist yet. Combined with the check in
            // CloneTemplateFolder, this means a failed clone always deletes the folder.
            var dest = Path.Combine(parentRoot, project.FullProjectName);
            if (Directory.Exists(dest))
                throw new InvalidOperationException($"Folder already exists: {dest}");

            // The path is recorded before cloning so callers have it even when the clone throws.
            project.OneDriveFolderPath = dest;

            // Clone the chosen folder structure — see CloneTemplateFolder for the behaviour
            // on failure and for the recorded skipped FloDrive placeholders.
            project.TemplateFilesNotCopied = CloneTemplateFolder(templatePath, dest);

            // Emails are filed into "00 General\Correspondence\Email" (company filing
            // template). Record the effective target; null when it is the project root itself.
            var emailFolder = FindEmailFolder(dest);
            // SamePath compares full paths, ignoring trailing separators and case. When
            // FindEmailFolder fell back to the root, the stored path is null rather than a
            // duplicate of the project folder.
            project.EmailCorrespondencePath = SamePath(emailFolder, dest) ? null : emailFolder;

            return dest;
        }

        public void DeleteOneDriveFolder(string folderPath)
        {
            // A missing folder is ignored, so calling this more than once is harmless.
            if (Directory.Exists(folderPath))
                Directory.Delete(folderPath, recursive: true);
        }

        // ---- Outlook --------------------------------------------------

        public void ConnectOutlook()
        {
            try
            {
                // The call attaches to an Outlook instance that is already running. PreserveSig
                // false turns a failure HRESULT into an exception, which the catch below treats as
                // "not running".
                GetActiveObject(OutlookClsid, IntPtr.Zero, out object obj);
                _outlookApp = obj;
            }
            catch
            {
                // When nothing is running, a new instance is started through the ProgID. A missing
                // registration is reported as "Outlook is not installed".
                var type = Type.GetTypeFromProgID("Outlook.Application")
                    ?? throw new InvalidOperationException("Outlook is not installed.");
                _outlookApp = Activator.CreateInstance(type);
            }
        }

        /// <returns>New Outlook folder's FolderPath string (for use in Restrict filter)</returns>
        public string CreateOutlookFolders(NewProjectInfo project)
        {
            // ConnectOutlook must be called first. Unlike the read and delete helpers, this method
            // throws instead of returning quietly.
            if (_outlookApp is null) throw new InvalidOperationException("Not connected to Outlook.");

            dynamic ns = _outlookApp.GetNamespace("MAPI");
            dynamic inboxObj = ns.GetDefaultFolder(olFolderInbox);

            // Create parent folder if it doesn't exist
            dynamic parentFolder = FindOrCreateSubfolder(inboxObj, project.OutlookParentFolder);

            // Create child folder if it doesn't exist
            dynamic childFolder = FindOrCreateSubfolder(parentFolder, project.OutlookChildFolder);

            // The value is read before the COM objects are released, since the folder objects
            // cannot be used afterwards.
            string folderPath = (string)childFolder.FolderPath;
            project.OutlookFolderPath = folderPath;

            Marshal.ReleaseComObject(childFolder);
            Marshal.ReleaseComObject(parentFolder);
            Marshal.ReleaseComObject(inboxObj);
            Marshal.ReleaseComObject(ns);

            return folderPath;
        }

        public List<string> GetInboxParentFolders()
        {
            // Without a connection this returns an empty list. A COM failure partway through
            // returns the names collected so far.
            if (_outlookApp is null) return new List<string>();
            var result = new List<string>();
            try
            {
                dynamic ns = _outlookApp.GetNamespace("MAPI");
                dynamic inbox = ns.GetDefaultFolder(olFolderInbox);
                dynamic folders = inbox.Folders;
                int count = (int)folders.Count;
                // Outlook collections are 1-based, so the loop runs from 1 to Count inclusive.
                for (int i = 1; i <= count; i++)
                {
                    dynamic f = folders[i];
                    result.Add((string)f.Name);
                    // Each item is released straight after use so Outlook does not keep a
                    // reference to every inbox subfolder.
                    Marshal.ReleaseComObject(f);
                }
                Marshal.ReleaseComObject(folders);
                Marshal.ReleaseComObject(inbox);
                Marshal.ReleaseComObject(ns);
            }
            catch (Exception ex) { Logger.Warn(ex.Message); }
            return result;
        }

        /// <summary>
        /// The folder returned is owned by the caller, who must release it. The collection is
        /// released here on both paths. Null means not found.
        /// </summary>
        private object FindSubfolder(object parentFolder, string name)
        {
            dynamic folders = ((dynamic)parentFolder).Folders;
            int count = (int)folders.Count;
            for (int i = 1; i <= count; i++)
            {
                dynamic f = folders[i];
                if (string.Equals((string)f.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    Marshal.ReleaseComObject(folders);
                    return f;
                }
                Marshal.ReleaseComObject(f);
            }
            Marshal.ReleaseComObject(folders);
            return null!;
        }

        // ---- Project Book registration ---------------------------------

        public int RegisterProject(NewProjectInfo project)
        {
            // The returned id is stored on the project so that AssignToProjectManager and any
            // rollback can refer to it. This call must therefore come first.
            int projectId = _sync.AddProjectStrict(project.FullProjectName, project.Department,
                project.Company, project.ProjectManager);
            project.AssignedProjectId = projectId;
            return projectId;
        }

        public void AssignToProjectManager(NewProjectInfo project)
        {
            // A blank manager means there is nothing to assign.
            if (string.IsNullOrEmpty(project.ProjectManager)) return;

            // The whole assignment map is read, changed and written back in one save. Since the
            // map is a set, assigning the same id twice has no effect.
            var assignments = _sync.GetAllAssignments();
            if (!assignments.ContainsKey(project.ProjectManager))
                assignments[project.ProjectManager] = new HashSet<int>();
            assignments[project.ProjectManager].Add(project.AssignedProjectId);
            _sync.SaveAssignments(assignments);
        }

        public void UnregisterProject(int projectId)
        {
            // A failed delete is logged, not thrown, so the remaining rollback steps still run.
            if (!_sync.DeleteProject(projectId))
                Logger.Warn($"[ProjectCreator] rollback could not remove project id {projectId} " +
                    $"from the shared list.");
        }

        public void DeleteOutlookFolders(string parentFolderName, string childFolderName)
        {
            if (_outlookApp is null) return;
            try
            {
                dynamic ns = _outlookApp.GetNamespace("MAPI");
                dynamic inbox = ns.GetDefaultFolder(olFolderInbox);
                // The lookups are by name and ignore case, so these should be the same names that
                // were passed to CreateOutlookFolders.
                dynamic? parent = FindSubfolder(inbox, parentFolderName);
                if (parent == null)
                {
                    Marshal.ReleaseComObject(inbox);
                    Marshal.ReleaseComObject(ns);
                    return;
                }

                dynamic? child = FindSubfolder(parent, childFolderName);
                if (child != null)
                {
                    // Only delete if empty
                    if (child.Items.Count == 0 && child.Folders.Count == 0) child.Delete();
                    else Marshal.ReleaseComObject(child);
                }

                // The parent is removed only if it has become empty. A parent that was there
                // before, holding other project folders, is kept.
                if (parent.Items.Count == 0 && parent.Folders.Count == 0) parent.Delete();
                else Marshal.ReleaseComObject(parent);

                Marshal.ReleaseComObject(inbox);
                Marshal.ReleaseComObject(ns);
            }
            catch (Exception ex) { Logger.Warn(ex.Message); }
        }

        private object FindOrCreateSubfolder(object parentFolder, string name)
        {
            dynamic folders = ((dynamic)parentFolder).Folders;
            int count = (int)folders.Count;

            for (int i = 1; i <= count; i++)
            {
                dynamic f = folders[i];
                if (string.Equals((string)f.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    Marshal.ReleaseComObject(folders);
                    return f;
                }
                Marshal.ReleaseComObject(f);
            }

            // Not found — create it
            Marshal.ReleaseComObject(folders);
            // The new folder is returned unreleased, like a found one, and the caller releases it.
            return ((dynamic)parentFolder).Folders.Add(name);
        }

        // ---- Shared helpers ---------------------------------------------------------

        /// <summary>
        /// Recursively copies a project-template folder into a newly created project
        /// folder, skipping FloDrive folder metadata and recording any placeholder files
        /// it cannot copy. Throws on an I/O failure — the caller rolls back.
        /// </summary>
        internal static IReadOnlyList<string> CopyDirectory(string source, string target)
        {
            var notCopied = new List<string>();
            CopyDirectory(source, target, "", notCopied);
            return notCopied;
        }

        /// <summary>
        /// The relative prefix follows the recursion so that skipped placeholders are recorded
        /// relative to the template root. For example, "Real.rsls" in sub "A\B" is recorded as
        /// "A\B\Real".
        /// </summary>
        private static void CopyDirectory(string source, string target,
            string relativePrefix, List<string> notCopied)
        {
            Directory.CreateDirectory(target);

            foreach (var file in Directory.GetFiles(source))
            {
                var name = Path.GetFileName(file);
                if (name.EndsWith(PlaceholderExtension, StringComparison.OrdinalIgnoreCase))
                {
                    // "Real" rides along with a FloDrive placeholder "Real.rsls" — the only
                    // honest test is whether the real file is on this PC right now.
                    var realName = name[..^PlaceholderExtension.Length];
                    // A file named exactly ".rsls" leaves an empty real name, so it is skipped
                    // without being recorded.
                    if (realName.Length > 0 && !File.Exists(Path.Combine(source, realName)))
                        notCopied.Add(Path.Combine(relativePrefix, realName));
                    continue;
                }
                var destFile = Path.Combine(target, name);
                // With overwrite false, a name clash in the target throws an IOException.
                // CloneTemplateFolder then rolls the whole copy back.
                File.Copy(file, destFile, overwrite: false);
            }

            foreach (var dir in Directory.GetDirectories(source))
            {
                var dirName = Path.GetFileName(dir);
                // These folders are matched by exact name, ignoring case, at every depth. Nothing
                // under them is copied or recorded.
                if (SkipDirectoryNames.Contains(dirName, StringComparer.OrdinalIgnoreCase))
                    continue; // FloDrive bookkeeping belongs to the template's own PC
                var subTarget = Path.Combine(target, dirName);
                CopyDirectory(dir, subTarget, Path.Combine(relativePrefix, dirName), notCopied);
            }
        }

        /// <summary>
        /// Clones a project-template folder into <paramref name="targetPath"/> transactionally:
        /// a failure part-way through removes the half-created folder again (but a pre-existing
        /// target is never touched), and the error message says what was cleaned up.
        /// </summary>
        internal static IReadOnlyList<string> CloneTemplateFolder(string templatePath, string targetPath)
        {
            // This is checked before copying so that a failure never deletes a folder this call
            // did not create. For example, if the target was already there, the cleanup message
            // only reports that it was left alone.
            bool preExisted = Directory.Exists(targetPath);
            try
            {
                var notCopied = CopyDirectory(templatePath, targetPath);
                if (notCopied.Count > 0)
                    Logger.Warn($"[ProjectCreator] {notCopied.Count} template file(s) are not " +
                        $"downloaded on this PC yet (FloDrive placeholders) and were NOT copied " +
                        $"into '{targetPath}': {string.Join(", ", notCopied)}");
                return notCopied;
            }
            catch (Exception ex)
            {
                // The cleanup text goes into both the log and the exception, so the user learns
                // whether a half-created folder still needs deleting by hand.
                var cleanup = preExisted
                    ? $"The folder '{targetPath}' was already there before this attempt and was left alone."
                    : TryDeletePartialClone(targetPath)
                        ? "The half-created project folder was removed."
                        : $"The half-created project folder '{targetPath}' could NOT be removed — " +
                            "delete it yourself before trying again.";
                Logger.Warn($"[ProjectCreator] clone of '{templatePath}' into '{targetPath}' failed: " +
                    $"{ex.Message}. {cleanup}");
                throw new InvalidOperationException(
                    $"The project folder could not be copied from the template '{templatePath}':\n" +
                    $"{ex.Message}\n\n{cleanup}", ex);
            }
        }

        private static bool TryDeletePartialClone(string targetPath)
        {
            try
            {
                if (Directory.Exists(targetPath))
                    Directory.Delete(targetPath, recursive: true);
                // Success is judged by whether the folder is gone afterwards, not by whether
                // Delete returned. Any exception during cleanup counts as not removed.
                return !Directory.Exists(targetPath);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The folder inside a new project that the wizard points email filing at. Prefers
        /// the company filing system's correspondence tree ("00 General\Correspondence\Email");
        /// falls back to any folder whose name mentions email; then the project root (so the
        /// result is always real and usable).
        /// </summary>
        internal static string FindEmailFolder(string projectPath)
        {
            // Any exception while searching, such as an unreadable subfolder in the recursive
            // listing, falls through to the project-root fallback. The method therefore never
            // throws.
            try
            {
                // The fixed layouts are tried in order and win over any name search. Only a folder
                // that exists is returned.
                foreach (var relative in new[]
                {
                    @"00 General\Correspondence\Email",   // company filing template
                    @"02 Correspondence\01 Emails",       // legacy Dummy Project
                })
                {
                    var candidate = Path.Combine(projectPath, relative);
                    if (Directory.Exists(candidate))
                        return candidate;
                }
                // Prefer the shallowest match — tie-break alphabetically so the choice is
                // deterministic.
                var emailFolder = Directory
                    .GetDirectories(projectPath, "*", SearchOption.AllDirectories)
                    .Where(dir => Path.GetFileName(dir).Contains("email",
                        StringComparison.OrdinalIgnoreCase))
                    .OrderBy(dir => Path.GetRelativePath(projectPath, dir).Count(c => c == '/' || c == '\\'))
                    .ThenBy(dir => dir, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(emailFolder))
                    return emailFolder;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex.Message);
            }

            Logger.Warn($"[ProjectCreator] no email folder found in '{projectPath}'; falling back to the project root. " +
                        $"Expected '00 General\\Correspondence\\Email' or a folder whose name contains \"email\".");
            return projectPath;
        }

        /// <summary>
        /// Every company filing system found in <paramref name="templatesRoot"/>, as display
        /// name → template folder, sorted A–Z. A filing system is a folder whose name starts
        /// with <c>zz </c>; it is offered without that prefix. Folders starting with an
        /// underscore or a dot are never offered. An unreadable library degrades to an empty
        /// list. When <paramref name="includeLegacy"/> is set and the legacy Dummy Project
        /// template still exists (Q: copy, then the local copy) it is appended as a final
        /// "Dummy Project (legacy)" entry.
        /// </summary>
        internal static IReadOnlyList<(string Name, string Path)> ListCompanyFilingTemplates(
            string templatesRoot, bool includeLegacy = false, Action<string>? warn = null)
        {
            // When no callback is given, warnings go to the logger. Passing a callback lets
            // callers capture the warnings instead.
            warn ??= Logger.Warn;
            var templates = new List<(string Name, string Path)>();
            const string activePrefix = "zz ";
            try
            {
                if (Directory.Exists(templatesRoot))
                {
                    foreach (var dir in Directory.GetDirectories(templatesRoot))
                    {
                        var folderName = Path.GetFileName(dir);
                        // Underscore- and dot-prefixed folders are never a filing system.
                        if (string.IsNullOrEmpty(folderName)
                            || folderName[0] == '_' || folderName[0] == '.')
                            continue;
                        if (!folderName.StartsWith(activePrefix, StringComparison.OrdinalIgnoreCase))
                            continue;

                        var display = folderName[activePrefix.Length..].Trim();
                        // A folder named only "zz " with nothing after it would give an empty
                        // display name, so the raw folder name is shown instead.
                        templates.Add((display.Length == 0 ? folderName : display, dir));
                    }
                }
                else
                {
                    warn($"[ProjectCreator] the company template library '{templatesRoot}' does not " +
                        $"exist on this PC (not synced yet, or the drive is unavailable); no company " +
                        $"filing systems can be offered.");
                }
            }
            catch (Exception ex)
            {
                warn($"[ProjectCreator] could not read the template library '{templatesRoot}': {ex.Message}");
            }

            // Only the company templates are sorted. The legacy entry is appended afterwards so it
            // always stays last.
            templates.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

            if (includeLegacy)
            {
                // Paths are tried in order, and only the first one that exists is added, so at
                // most one legacy entry appears. An exception from Directory.Exists is treated as
                // absent.
                foreach (var legacyPath in LegacyTemplatePaths())
                {
                    bool legacyExists;
                    try { legacyExists = Directory.Exists(legacyPath); }
                    catch { legacyExists = false; }
                    if (legacyExists)
                    {
                        templates.Add((LegacyTemplateDisplayName, legacyPath));
                        break;
                    }
                }
            }
            return templates;
        }

        /// <summary>
        /// Best-effort lookup of the company filing template, never throws — the first
        /// entry of <see cref="ListCompanyFilingTemplates()"/>.
        /// Null when none is found (library not synced yet on this PC).
        /// </summary>
        public static string? TryFindCompanyTemplatePath()
        {
            // The list is rebuilt from disk on every call. The first entry is the alphabetically
            // first company template. The legacy template is returned only when no company
            // template exists.
            var templates = ListCompanyFilingTemplates();
            return templates.Count > 0 ? templates[0].Path : null;
        }

        /// <summary>
        /// Display name of that suggestion — and "Company standard" when no template is
        /// reachable on this PC.
        /// </summary>
        public static string CompanyTemplateDisplayName =>
            ListCompanyFilingTemplates() is { Count: > 0 } templates
                ? templates[0].Name
                : "Company standard";

        /// <summary>
        /// This is the throwing variant, used when no template path was supplied. The message tells
        /// the user to pick another structure in the wizard.
        /// </summary>
        private static string FindCompanyTemplatePath() =>
            TryFindCompanyTemplatePath() ?? throw new InvalidOperationException(
                "No company filing template was found in Q:\\General\\01 Templates " +
                "(a filing template is a folder named \"zz …\", for example \"zz CYVENIX Folder Structure\"). " +
                "Choose another folder structure in the wizard.");

        private static bool SamePath(string a, string b)
        {
            try
            {
                return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'),
                    Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }
        }

        // Folder name of the legacy project template and how the wizard shows it.
        private const string LegacyTemplateFolderName = "zz Dummy Project";
        private const string LegacyTemplateDisplayName = "Dummy Project (legacy)";

        /// <summary>
        /// Display name → path pairs of the company filing templates the new-project wizard
        /// offers: every folder in Q:\General\01 Templates whose name starts with <c>zz </c>,
        /// sorted A–Z, followed by the legacy Dummy Project template when it exists. May be
        /// empty when the library isn't reachable/populated on this PC.
        /// </summary>
        public static IReadOnlyList<(string Name, string Path)> ListCompanyFilingTemplates() =>
            ListCompanyFilingTemplates(@"Q:\General\01 Templates", includeLegacy: true, warn: null);

        private static IEnumerable<string> LegacyTemplatePaths()
        {
            // Preferred: the Q: copy under Q:\Projects, then the local-profile copy
            yield return Path.Combine(@"Q:\Projects", LegacyTemplateFolderName);
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Prilebex Consulting", "Projects - Documents", LegacyTemplateFolderName);
        }

        public void Dispose()
        {
            // A failure to release is swallowed. The field is cleared either way so the object
            // cannot be released twice.
            if (_outlookApp != null)
            {
                try
                {
                    Marshal.ReleaseComObject(_outlookApp);
                }
                catch
                {
                }
                _outlookApp = null;
            }
        }
    }
}
